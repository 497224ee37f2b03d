using System;

namespace Carbon.Attributes
{
    /// <summary>
    /// Id of a game data record; written and parsed as a decimal number. Empty is zero.
    /// </summary>
    public struct Suid : IEquatable<Suid>
    {
        public static readonly Suid Empty = new Suid(0);

        public ulong Value { get; private set; }

        public Suid(ulong value)
        {
            Value = value;
        }

        public static Suid Parse(string text)
        {
            return new Suid(ulong.Parse(text));
        }

        public bool Equals(Suid other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is Suid other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static bool operator ==(Suid a, Suid b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(Suid a, Suid b)
        {
            return a.Value != b.Value;
        }
    }
}
