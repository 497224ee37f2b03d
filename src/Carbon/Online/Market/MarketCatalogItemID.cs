using System;

namespace Carbon.Online.Market
{
    /// <summary>
    /// Identifies an item of the market catalog by the platform's item definition id.
    /// </summary>
    public struct MarketCatalogItemID : IEquatable<MarketCatalogItemID>, IComparable<MarketCatalogItemID>
    {
        public int ID { get; private set; }

        public MarketCatalogItemID(int id)
        {
            ID = id;
        }

        public int CompareTo(MarketCatalogItemID other)
        {
            return ID.CompareTo(other.ID);
        }

        public bool Equals(MarketCatalogItemID other)
        {
            return ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            return obj is MarketCatalogItemID other && Equals(other);
        }

        public override int GetHashCode()
        {
            return ID;
        }

        public override string ToString()
        {
            return ID.ToString();
        }

        public static bool operator ==(MarketCatalogItemID a, MarketCatalogItemID b)
        {
            return a.ID == b.ID;
        }

        public static bool operator !=(MarketCatalogItemID a, MarketCatalogItemID b)
        {
            return a.ID != b.ID;
        }
    }
}
