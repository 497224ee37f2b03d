/*
 * Runs the host provider's Storage service against cloud files seeded through SteamStandIn. Each
 * test resets TestWorld, builds a Host, runs its requests through Run and shuts the provider down
 * at the end. The tests cover three cases: an upload taken from the stream's current position, a
 * read that returns the data or an error with an empty stream, and a download written into a
 * folder.
 */
using System.IO;

using Carbon.Online;

using Example;

using Steamworks;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Cloud storage jobs from SteamServiceProvider: upload, read and download of the user's files.
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// Execute runs before pumping so that the request has started before its completion is
        /// polled. The Assert fails the test if PumpUntil gives up without seeing completion.
        /// </summary>
        static IRequest<T> Run<T>(Host host, IRequest<T> request)
        {
            request.Execute();
            Assert.True(host.PumpUntil(() => request.IsComplete()));
            return request;
        }

        /// <summary>
        /// CopyTo reads from the stream's current position to its end, so a stream that was already
        /// partly read yields only the rest.
        /// </summary>
        static byte[] ReadAll(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public void UploadStoresTheBytesFromTheStreamsPosition()
        {
            TestWorld.Reset();
            var host = new Host();
            var stream = new MemoryStream(new byte[] { 1, 2, 3, 4, 5, 6 });
            // With the position at 2, only the last four bytes are left (3, 4, 5, 6), and the read
            // below expects exactly those back.
            stream.Position = 2;

            var upload = Run(host, host.Provider.Storage.UploadStorageObject("ignored", "save.dat", stream));
            Assert.Equal(RequestStatus.Success, upload.Status);
            Assert.Equal("save.dat", upload.Result);

            var read = Run(host, host.Provider.Storage.GetStorageObject(string.Empty, "save.dat"));
            Assert.Equal(RequestStatus.Success, read.Status);
            Assert.Equal(new byte[] { 3, 4, 5, 6 }, ReadAll(read.Result.Data));
            host.Provider.Shutdown();
        }

        [Theory]
        [InlineData(new byte[] { 7, 8, 9 }, true)]
        [InlineData(null, false)]
        public void ReadGivesTheFileElseDoesNotExistAndAnEmptyStream(byte[] stored, bool found)
        {
            TestWorld.Reset();
            if (stored != null)
                SteamStandIn.SetCloudFile(TestWorld.Ada, "notes.txt", stored);
            // Grace also has a notes.txt, so a read for Ada that returned Grace's single byte
            // would fail the content check.
            SteamStandIn.SetCloudFile(TestWorld.Grace, "notes.txt", new byte[] { 1 });
            var host = new Host();

            var read = Run(host, host.Provider.Storage.GetStorageObject(TestWorld.Ada.ToString(), "notes.txt"));
            Assert.Equal(found ? RequestStatus.Success : RequestStatus.Error, read.Status);
            Assert.Equal("notes.txt", read.Result.Filename);
            // A missing file still gives a result with the filename set and a zero-length stream,
            // alongside the error.
            Assert.Equal(found ? stored : new byte[0], ReadAll(read.Result.Data));
            if (!found)
                Assert.Contains("does not exist", read.Error.Message);
            host.Provider.Shutdown();
        }

        [Fact]
        public void DownloadWritesTheFileUnderTheFolderElseErrors()
        {
            TestWorld.Reset();
            SteamStandIn.SetCloudFile(TestWorld.Ada, "replay.bin", new byte[] { 4, 2 });
            var dir = Directory.CreateTempSubdirectory().FullName;
            var host = new Host();

            var download = Run(host, host.Provider.Storage.DownloadStorageObject(null, "replay.bin", dir));
            Assert.Equal(RequestStatus.Success, download.Status);
            Assert.Equal(new byte[] { 4, 2 }, File.ReadAllBytes(Path.Combine(dir, "replay.bin")));

            var missing = Run(host, host.Provider.Storage.DownloadStorageObject(null, "gone.bin", dir));
            Assert.Equal(RequestStatus.Error, missing.Status);
            Assert.Contains("does not exist", missing.Error.Message);
            // A failed download must leave no file in the folder.
            Assert.False(File.Exists(Path.Combine(dir, "gone.bin")));
            host.Provider.Shutdown();
            Directory.Delete(dir, true);
        }
    }
}
