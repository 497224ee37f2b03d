namespace Carbon.Core
{
    /// <summary>
    /// A named integer setting (section.name) with a default and a range; Value is the default
    /// until it is set.
    /// </summary>
    public class ConfigIntVar
    {
        private readonly int mMinValue;
        private readonly int mMaxValue;
        private int mValue;

        /// <summary>
        /// Section, name, description and the last two arguments identify and describe the setting;
        /// only the default and the range take part in its value.
        /// </summary>
        public ConfigIntVar(string section, string name, string description, int defaultValue,
            int minValue = int.MinValue, int maxValue = int.MaxValue, object arg7 = null, object arg8 = null)
        {
            mMinValue = minValue;
            mMaxValue = maxValue;
            mValue = defaultValue;
        }

        /// <summary>
        /// The current value; a value set outside [min, max] is clamped into it.
        /// </summary>
        public int Value
        {
            get { return mValue; }
            set { mValue = System.Math.Clamp(value, mMinValue, mMaxValue); }
        }
    }
}
