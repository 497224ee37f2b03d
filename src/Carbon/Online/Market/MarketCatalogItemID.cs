using System;

namespace Carbon.Online.Market
{
    /// <summary>
    /// Identifies an item of the market catalog by the platform's item definition id.
    /// </summary>
    public record struct MarketCatalogItemID : IComparable<MarketCatalogItemID>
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

        public override string ToString()
        {
            return ID.ToString();
        }
    }
}
