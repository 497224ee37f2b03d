using System.Collections.Generic;

using Carbon.Attributes;

namespace Carbon.Online.Inventory
{
    /// <summary>
    /// Game data for an item the player can hold; MarketItemID links it to the platform's item
    /// definition.
    /// </summary>
    public class ProfileItemAttributes
    {
        public Suid ID { get; set; }
        public int MarketItemID { get; set; }
        public List<PurchaseTransaction> PurchaseTransactions { get; set; } = new List<PurchaseTransaction>();
    }

    /// <summary>
    /// Game data for a virtual currency.
    /// </summary>
    public class ProfileCurrencyItemAttributes : ProfileItemAttributes
    {
    }

    /// <summary>
    /// Game data for a roster item; AlwaysOwned items are held without being bought.
    /// </summary>
    public class ProfileRosterItemAttributes
    {
        public Suid ID { get; set; }
        public bool AlwaysOwned { get; set; }
    }

    /// <summary>
    /// One way to buy an item: the costs to be paid together.
    /// </summary>
    public class PurchaseTransaction
    {
        public List<TransactionCost> Costs { get; set; } = new List<TransactionCost>();
    }

    /// <summary>
    /// An amount of one currency.
    /// </summary>
    public class TransactionCost
    {
        public AttributeReference Currency { get; set; } = new AttributeReference();
        public int Value { get; set; }
    }

    /// <summary>
    /// A reference from one game data record to another; empty when it points nowhere.
    /// </summary>
    public class AttributeReference
    {
        public object ReferenceObject { get; set; }

        public bool IsEmpty()
        {
            return ReferenceObject == null;
        }
    }
}
