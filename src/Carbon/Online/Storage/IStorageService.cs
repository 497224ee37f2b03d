using System.IO;

namespace Carbon.Online.Storage
{
    /// <summary>
    /// A file held in the player's cloud storage.
    /// </summary>
    public interface IStorageObject
    {
        string Id { get; }
        string Filename { get; }
        Stream Data { get; }
    }

    /// <summary>
    /// Reads and writes the player's cloud files.
    /// </summary>
    public interface IStorageService
    {
        IRequest<IStorageObject> GetStorageObject(string playerId, string filename);
        IRequest<EmptyResponse> DownloadStorageObject(string playerId, string filename, string fileDir);
        IRequest<string> UploadStorageObject(string playerId, string filename, Stream data);
    }
}
