using System.Collections.Generic;

namespace Carbon.Online.UGC
{
    /// <summary>
    /// Raised when a workshop item is installed or updated (true) or unsubscribed (false).
    /// </summary>
    public delegate void OnItemStatusChange(UGCItemInfo item, bool installedOrUpdated);

    /// <summary>
    /// User-generated content: creating, editing, querying and viewing workshop items.
    /// </summary>
    public interface IUGCService
    {
        event OnItemStatusChange OnItemStatusChange;

        bool IsConnected { get; }
        string PlatformName { get; }
        string PlatformAgreementText { get; }

        IRequest<ulong> CreateItem();
        IRequest<EmptyResponse> EditItem(UGCItemInfo itemInfo, string changeInfo);
        IRequest<EmptyResponse> DeleteItem(ulong itemID);
        IRequest<IEnumerable<UGCItemInfo>> RetrieveInstalledItems();
        IRequest<IEnumerable<UGCItemInfo>> QueryUserPublishedItemsByKeyValueTag(string key, string value);
        IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByKeyValueTag(string key, string value);
        IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByText(string text);
        void ViewItem(ulong itemID);
        void ViewPlatformTerms();
    }
}
