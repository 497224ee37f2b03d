using Carbon.Online.UGC;

namespace Carbon.Online.Tool
{
    /// <summary>
    /// The online services available to tools: the workshop only.
    /// </summary>
    public interface IOnlineToolServices
    {
        string Name { get; }
        IUGCService UGC { get; }

        void Shutdown();
    }
}
