/*
 * Runs FolderSync between a local folder on the left and the stub WebDAV server serving the right
 * folder. Results are checked on disk on both sides. Each test gets fresh temporary folders and a
 * fresh server from the constructor. Every run builds a new FolderSync without encryption but
 * shares one snapshot folder, so a second run compares against the first.
 */
using System;
using System.IO;
using System.Linq;
using Stubs;
using TwoWaySync.Dav;
using TwoWaySync.Local;
using Xunit;

namespace TwoWaySync.Tests
{
    /// <summary>
    /// A local folder on the left, the stand-in WebDAV server over the right folder.
    /// </summary>
    public class DavSyncTests : IDisposable
    {
        private readonly TempFolders _folders = new TempFolders();
        private readonly DavServer _server;

        public DavSyncTests()
        {
            // The server serves the Right folder, so R paths show what arrived or stayed on the
            // server side.
            _server = DavServer.Start(_folders.Right);
        }

        public void Dispose()
        {
            // The server is stopped before the folders it serves are deleted.
            _server.Dispose();
            _folders.Dispose();
        }

        private string L(string name) { return Path.Combine(_folders.Left, name); }

        private string R(string name) { return Path.Combine(_folders.Right, name); }

        private FolderSync Create(string url)
        {
            return SyncRunner.Create(new LocalManager(_folders.Left, SyncRunner.Logger),
                new DavManager(url, "user", "password", SyncRunner.Logger, null, null, null), _folders.Snapshots);
        }

        [Fact]
        public void ALocalAndAWebDavFolderSyncBothWays()
        {
            TempFolders.Write(L("a.txt"), "left");
            // A subfolder and a name with a space exercise the per-segment escaping of hrefs and
            // folder creation through MKCOL.
            TempFolders.Write(L(Path.Combine("sub", "n b.txt")), "nested");
            TempFolders.Write(R("s.txt"), "server");

            FolderSync first = SyncRunner.Run(Create(_server.Url));

            Assert.True(first.ActionResultList.ContainsNoErrors());
            Assert.Equal("left", File.ReadAllText(R("a.txt")));
            Assert.Equal("nested", File.ReadAllText(R(Path.Combine("sub", "n b.txt"))));
            Assert.Equal("server", File.ReadAllText(L("s.txt")));

            TempFolders.Write(L("a.txt"), "edited", 0);
            // The second run reads the snapshot of the first from the same folder, so s.txt,
            // deleted on the left, must be deleted on the server rather than copied back.
            File.Delete(L("s.txt"));
            FolderSync second = SyncRunner.Run(Create(_server.Url));

            Assert.True(second.ActionResultList.ContainsNoErrors());
            Assert.Equal("edited", File.ReadAllText(R("a.txt")));
            Assert.False(File.Exists(R("s.txt")));
            Assert.True(File.Exists(R(Path.Combine("sub", "n b.txt"))));
        }

        [Fact]
        public void AFailedListingCarriesTheServersBodyToErrorOccurred()
        {
            DavStorageException error = null;
            // The "missing" folder does not exist, so the listing gets a 404 whose body is "Not
            // found: missing", the request path with its slashes trimmed. The test checks that
            // this body reaches ExtraDetails.
            FolderSync sync = Create(_server.Url + "missing/");
            sync.ErrorOccurred = (resultList, state) =>
            {
                error = (DavStorageException)resultList.Last().ErrorReason;
                return true;
            };

            SyncRunner.Run(sync);

            Assert.False(sync.CanContinue);
            Assert.Equal("Not found: missing", error.ExtraDetails);
        }
    }
}
