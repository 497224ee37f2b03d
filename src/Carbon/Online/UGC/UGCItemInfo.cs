using System.Collections.Generic;

namespace Carbon.Online.UGC
{
    /// <summary>
    /// Who can see a workshop item.
    /// </summary>
    public enum UGCItemVisibility
    {
        Public,
        FriendsOnly,
        Private
    }

    /// <summary>
    /// A workshop item's description, as read from or written to the platform.
    /// </summary>
    public struct UGCItemInfo
    {
        public ulong ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public UGCItemVisibility Visibility { get; set; }
        public string ContentLocation { get; set; }
        public string PreviewImageLocation { get; set; }
        public ulong AuthorID { get; set; }
        public string AuthorName { get; set; }
        public Dictionary<string, string> KeyValueTags { get; set; }
    }
}
