namespace Carbon.Core.Numerics
{
    /// <summary>
    /// Deterministic 64-bit fixed-point arithmetic (32 integer bits, 32 fraction bits).
    /// </summary>
    public static class Q64
    {
        private const int kFractionBits = 32;

        /// <summary>
        /// A fixed-point number held as its raw 64-bit value.
        /// </summary>
        public struct Real
        {
            internal long mRaw;

            /// <summary>
            /// The integer part, rounded towards negative infinity.
            /// </summary>
            public static int IntValue(Real value)
            {
                return (int)(value.mRaw >> kFractionBits);
            }

            /// <summary>
            /// Converts without range checks: a value outside the int range gives no meaningful result.
            /// </summary>
            public static Real UnsafeFromFloat(float value)
            {
                return new Real { mRaw = (long)((double)value * (1L << kFractionBits)) };
            }
        }

        /// <summary>
        /// Math on fixed-point and integer values.
        /// </summary>
        public static class Math
        {
            /// <summary>
            /// The nearest integer; halves round up (2.5 gives 3, -2.5 gives -2).
            /// </summary>
            public static Real Round(Real value)
            {
                const long kHalf = 1L << (kFractionBits - 1);
                const long kFractionMask = (1L << kFractionBits) - 1;
                return new Real { mRaw = (value.mRaw + kHalf) & ~kFractionMask };
            }

            public static int Max(int a, int b)
            {
                return a > b ? a : b;
            }
        }
    }
}
