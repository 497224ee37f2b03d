namespace Carbon.Attributes
{
    /// <summary>
    /// Id of a game data record; written and parsed as a decimal number. Empty is zero.
    /// </summary>
    public record struct Suid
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

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
