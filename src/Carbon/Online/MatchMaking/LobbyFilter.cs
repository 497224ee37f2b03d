namespace Carbon.Online.MatchMaking
{
    /// <summary>
    /// One condition of a lobby search.
    /// </summary>
    public class LobbyFilter
    {
        /// <summary>
        /// Kind of condition; Numerical is an alias of Numeric.
        /// </summary>
        public enum eFilterType
        {
            HasKey,
            String,
            Numeric,
            NearValue,

            Numerical = Numeric
        }

        public eFilterType FilterType { get; set; }
        public string Key { get; set; }
        public int NumericValue { get; set; }
        public string StringValue { get; set; }
    }
}
