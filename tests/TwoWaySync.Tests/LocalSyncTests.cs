/*
 * Exercises FolderSync end to end over two local folders. Each test fills a fresh TempFolders
 * pair, runs one or more syncs through SyncRunner, and then checks the files on both sides, the
 * snapshot file and the callbacks FolderSync raised. A later run reads the snapshot the earlier
 * run left in the shared snapshot folder, and that is how these tests set up edits, deletions and
 * replacements. Some tests call PreSync, ReadSnapshot and SyncRootFolder by hand so the run stops
 * before WriteSnapshot. The last few tests check exception wrapping, the snapshot's JSON round
 * trip and name matching on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwoWaySync.Dav;
using TwoWaySync.Local;
using TwoWaySync.Snapshots;
using TwoWaySync.Snapshots.Local;
using Xunit;

namespace TwoWaySync.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so every test gets
    /// its own empty folders.
    /// </summary>
    public class LocalSyncTests : IDisposable
    {
        private readonly TempFolders _folders = new TempFolders();

        /// <summary>
        /// L and R turn a relative name into a path under the left or the right folder.
        /// </summary>
        private string L(string name) { return Path.Combine(_folders.Left, name); }

        private string R(string name) { return Path.Combine(_folders.Right, name); }

        public void Dispose()
        {
            _folders.Dispose();
        }

        [Fact]
        public void FirstSyncCopiesOneSidedItemsBothWaysAndWritesSnapshot()
        {
            // With the default minutesAgo of 10, every file here has a change time ten minutes in
            // the past.
            TempFolders.Write(L("a.txt"), "left");
            TempFolders.Write(L(Path.Combine("sub", "deeper", "n.txt")), "nested");
            TempFolders.Write(R("b.txt"), "right");

            FolderSync sync = SyncRunner.Run(_folders);

            Assert.True(sync.CanContinue);
            Assert.Equal("left", File.ReadAllText(R("a.txt")));
            Assert.Equal("nested", File.ReadAllText(R(Path.Combine("sub", "deeper", "n.txt"))));
            Assert.Equal("right", File.ReadAllText(L("b.txt")));
            // The snapshot file is named after the "sync" name that SyncRunner.Create gives its
            // LocalSnapshotManager.
            Assert.True(File.Exists(Path.Combine(_folders.Snapshots, "sync.snapshot")));
        }

        [Fact]
        public void LaterSyncCarriesEditsDeletionsAndReplacementsAndLeavesTheRestAlone()
        {
            TempFolders.Write(L("keep.txt"), "keep");
            TempFolders.Write(L("edit.txt"), "v1");
            TempFolders.Write(L("gone.txt"), "gone");
            TempFolders.Write(L("swap"), "a file");
            SyncRunner.Run(_folders);

            // A minutesAgo of 0 stamps edit.txt with the current time, so its change time no
            // longer matches what the first run saw.
            TempFolders.Write(L("edit.txt"), "v2", 0);
            // The snapshot records that gone.txt existed, so a missing right copy counts as a
            // deletion to carry over rather than a left-only file to copy back.
            File.Delete(R("gone.txt"));
            File.Delete(L("swap"));
            // swap turns from a file into a folder on the left, and the right side must follow.
            TempFolders.Write(L(Path.Combine("swap", "inner.txt")), "inner", 0);
            FolderSync sync = SyncRunner.Run(_folders);

            Assert.Equal("v2", File.ReadAllText(R("edit.txt")));
            Assert.False(File.Exists(L("gone.txt")));
            Assert.Equal("inner", File.ReadAllText(R(Path.Combine("swap", "inner.txt"))));
            // keep.txt was not touched after the first run, so no action result may mention it.
            Assert.DoesNotContain(sync.ActionResultList, r => r.Left.FileName == "keep.txt");
            Assert.True(sync.ActionResultList.ContainsNoErrors());
        }

        [Fact]
        public void WhenBothSidesChangedTheNewerCopyWins()
        {
            TempFolders.Write(L("a.txt"), "first");
            SyncRunner.Run(_folders);

            // The left copy is stamped 5 minutes ago and the right one 1 minute in the future, so
            // the right copy is newer.
            TempFolders.Write(L("a.txt"), "older", 5);
            TempFolders.Write(R("a.txt"), "newer", -1);
            SyncRunner.Run(_folders);

            Assert.Equal("newer", File.ReadAllText(L("a.txt")));
        }

        [Fact]
        public void WithNoTimeChangeTheCallerPicksTheUpdatedSide()
        {
            TempFolders.Write(L("a.txt"), "first");
            SyncRunner.Run(_folders);
            DateTime rightTime = File.GetLastWriteTimeUtc(R("a.txt"));
            File.WriteAllText(R("a.txt"), "picked");
            // Restoring the old write time leaves the content changed with no time change, so the
            // timestamps alone cannot choose a side.
            File.SetLastWriteTimeUtc(R("a.txt"), rightTime);

            var asked = new List<string>();
            SyncRunner.Run(_folders, sync => sync.MustTreatItemAsUpdated = (left, right, pair, state) =>
            {
                asked.Add(pair.FileName);
                // Returning the right item picks that side. The default from SyncRunner.Create
                // returns null.
                return right;
            });

            Assert.Equal(new[] { "a.txt" }, asked);
            Assert.Equal("picked", File.ReadAllText(L("a.txt")));
        }

        [Fact]
        public void AVetoOfTheDeletionsLeavesTheFolderUntouched()
        {
            TempFolders.Write(L("a.txt"), "a");
            SyncRunner.Run(_folders);
            File.Delete(R("a.txt"));
            // This run holds both a deletion and a new file, so the test can show that the veto
            // also blocks the unrelated copy of new.txt.
            TempFolders.Write(L("new.txt"), "new");

            var vetoed = new List<string>();
            SyncRunner.Run(_folders, sync => sync.MatchListDeleting = (matches, leftFolder, rightFolder, pair, state) =>
            {
                vetoed.AddRange(matches.Select(m => m.Left.FileName));
                return false;
            });

            Assert.Equal(new[] { "a.txt" }, vetoed);
            Assert.True(File.Exists(L("a.txt")));
            Assert.False(File.Exists(R("new.txt")));
        }

        [Fact]
        public void AFalseAnswerFromPreprocessMatchesStopsTheRun()
        {
            TempFolders.Write(L("a.txt"), "a");

            // A false answer stops the run: CanContinue becomes false, so Run skips WriteSnapshot
            // and nothing is copied.
            FolderSync sync = SyncRunner.Run(_folders, s => s.PreprocessMatches = (matches, leftFolder, rightFolder, pair, state) => false);

            Assert.False(sync.CanContinue);
            Assert.False(File.Exists(R("a.txt")));
            Assert.False(File.Exists(Path.Combine(_folders.Snapshots, "sync.snapshot")));
        }

        [Fact]
        public void RequestCancellationStopsAfterTheCurrentCopy()
        {
            TempFolders.Write(L("a.txt"), "a");
            TempFolders.Write(L("b.txt"), "b");

            FolderSync sync = SyncRunner.Create(_folders);
            // The first chunk written asks for cancellation. The copy in progress still finishes,
            // but no second file starts, so exactly one file reaches the right folder.
            sync.DataChunkWritten = (src, dest, entryHash, chunkLength, written, total, state) => sync.RequestCancellation();
            SyncRunner.Run(sync);

            Assert.False(sync.CanContinue);
            Assert.Single(Directory.GetFiles(_folders.Right));
        }

        [Fact]
        public void ASnapshotMadeForAnotherPairIsIgnoredAndForceResetStartsAfresh()
        {
            TempFolders.Write(L("a.txt"), "a");
            SyncRunner.Run(_folders);

            // The same snapshot name over another right folder: its snapshot would delete a.txt.
            string other = _folders.Make("other");
            // This uses the same snapshot folder and name but a different right folder. The test
            // expects the stored snapshot to be ignored, so a.txt is copied to other instead of
            // deleted on the left.
            SyncRunner.Run(SyncRunner.Create(new LocalManager(_folders.Left, SyncRunner.Logger),
                new LocalManager(other, SyncRunner.Logger), _folders.Snapshots));
            Assert.True(File.Exists(L("a.txt")));
            Assert.True(File.Exists(Path.Combine(other, "a.txt")));

            // Back to the first pair: forgetting its snapshot copies a.txt back instead of deleting it.
            SyncRunner.Run(SyncRunner.Create(_folders));
            File.Delete(R("a.txt"));
            // forceReset discards the stored snapshot, so a.txt looks left-only and is copied back
            // to the right instead of its deletion being carried to the left.
            SyncRunner.Run(SyncRunner.Create(_folders), true);
            Assert.True(File.Exists(L("a.txt")));
            Assert.True(File.Exists(R("a.txt")));
        }

        [Fact]
        public void AFailedCopyKeepsItsInstantEntryAndReachesErrorOccurred()
        {
            string source = TempFolders.Write(L("a.txt"), "a");
            FolderSync sync = SyncRunner.Create(_folders);
            Exception error = null;
            sync.PreprocessMatches = (matches, leftFolder, rightFolder, pair, state) =>
            {
                // Deleting the source after matching but before copying makes the copy fail.
                File.Delete(source);
                return true;
            };
            sync.ErrorOccurred = (resultList, state) =>
            {
                error = resultList.Last().ErrorReason;
                return true;
            };

            sync.PreSync();
            sync.ReadSnapshot(false);
            // These steps run by hand so that no WriteSnapshot or PostSync follows the failed
            // copy.
            sync.SyncRootFolder();

            Assert.IsType<LocalStorageException>(error);
            // A new manager with the same folder and name reads back the instant snapshot. Its
            // only entry still holds the source path of the failed copy.
            var instant = new LocalSnapshotManager(_folders.Snapshots, "sync");
            instant.ReadInstantSnapshotDict();
            Assert.Equal(source, instant.GetInstantSnapshotDict().Values.Single().SrcFullPath);
        }

        [Fact]
        public void APartialCopyFromAnInterruptedRunIsOverwrittenFromTheFullSide()
        {
            // 2621440 bytes span three chunks. A fixed seed gives the same data on every run.
            byte[] data = new byte[2621440];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(L("big.bin"), data);
            File.SetLastWriteTimeUtc(L("big.bin"), DateTime.UtcNow.AddMinutes(-10));

            // The process dies after the first chunk: the snapshot is not written.
            FolderSync crashing = SyncRunner.Create(_folders);
            // Throwing from the first chunk callback stands in for a process dying mid-copy. It
            // leaves a 1048576-byte partial file on the right and no snapshot.
            crashing.DataChunkWritten = (src, dest, entryHash, chunkLength, written, total, state) => throw new InvalidOperationException("crash");
            crashing.PreSync();
            crashing.ReadSnapshot(false);
            Assert.Throws<InvalidOperationException>(() => crashing.SyncRootFolder());
            Assert.Equal(1048576, new FileInfo(R("big.bin")).Length);
            // The partial copy is stamped newer than the full left file. Even so, the test expects
            // the full left content on both sides.
            File.SetLastWriteTimeUtc(R("big.bin"), DateTime.UtcNow.AddMinutes(1));

            SyncRunner.Run(_folders);

            Assert.Equal(data, File.ReadAllBytes(L("big.bin")));
            Assert.Equal(data, File.ReadAllBytes(R("big.bin")));
        }

        [Fact]
        public void ProgressIsReportedOncePerMebibyteWithRunningTotals()
        {
            File.WriteAllBytes(L("big.bin"), new byte[2621440]);
            var calls = new List<string>();

            SyncRunner.Run(_folders, sync => sync.DataChunkWritten = (src, dest, entryHash, chunkLength, written, total, state) =>
                calls.Add(string.Format("{0} {1} {2}", chunkLength, written, total)));

            // 2621440 bytes arrive as chunks of 1048576, 1048576 and 524288. The running totals
            // are 1048576, 2097152 and 2621440, and the total stays 2621440 throughout.
            Assert.Equal(new[] { "1048576 1048576 2621440", "1048576 2097152 2621440", "524288 2621440 2621440" }, calls);
        }

        [Fact]
        public void AFailedListingReachesErrorOccurredAndStopsTheRun()
        {
            ItemSyncActionResultList errors = null;
            // The left root does not exist, so listing its folders fails.
            FolderSync sync = SyncRunner.Create(new LocalManager(Path.Combine(_folders.Root, "missing"), SyncRunner.Logger),
                new LocalManager(_folders.Right, SyncRunner.Logger), _folders.Snapshots);
            sync.ErrorOccurred = (resultList, state) =>
            {
                errors = resultList;
                return true;
            };

            SyncRunner.Run(sync);

            Assert.False(sync.CanContinue);
            Assert.Equal(SyncActionKind.GetFoldersData, errors.Single().ActionKind);
            Assert.IsType<DirectoryNotFoundException>(errors.Single().ErrorReason.InnerException);
            // FolderSync reports one GetFoldersData result whose LocalStorageException wraps the
            // DirectoryNotFoundException.
            Assert.IsType<LocalStorageException>(errors.Single().ErrorReason);
        }

        [Fact]
        public void AnUnusableSnapshotFolderFailsWithSnapshotException()
        {
            // A file at the snapshot path makes the folder unusable. PreSync still succeeds, and
            // only ReadSnapshot fails.
            File.WriteAllText(_folders.Snapshots, "not a folder");
            FolderSync sync = SyncRunner.Create(_folders);
            sync.PreSync();

            Assert.IsType<IOException>(Assert.Throws<SnapshotException>(() => sync.ReadSnapshot(false)).InnerException);
        }

        [Fact]
        public void ExtraMessageAndDetailsReachThroughTwoWrappers()
        {
            var dav = new DavStorageException(null, null, "message", "details");
            var outer = new LocalStorageException(new LocalStorageException(dav, null), null);

            // ExtraMessage and ExtraDetails come from the DavStorageException even though two
            // LocalStorageException layers wrap it.
            Assert.Equal("message", outer.ExtraMessage);
            Assert.Equal("details", outer.ExtraDetails);
            // When the inner exception carries no extra message, ExtraMessage is null.
            Assert.Null(new LocalStorageException(new IOException(), null).ExtraMessage);
        }

        [Fact]
        public void SnapshotSurvivesItsJsonFile()
        {
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var child = new SnapshotItemPair("n.txt", "H2", "key", time, time.AddSeconds(1), null);
            var folder = new SnapshotItemPair("sub", "H1", null, time, time, new List<SnapshotItemPair> { child });
            // Reading before any snapshot exists must not throw, because any exception fails the
            // test.
            new LocalSnapshotManager(_folders.Snapshots, "s").ReadStorageSnapshot();
            new LocalSnapshotManager(_folders.Snapshots, "s").WriteStorageSnapshot(new StorageSnapshot("PAIR", new List<SnapshotItemPair> { folder }));

            // A fresh manager makes sure the values come from the file on disk.
            StorageSnapshot read = new LocalSnapshotManager(_folders.Snapshots, "s").ReadStorageSnapshot();

            Assert.Equal("PAIR", read.Hash);
            SnapshotItemPair readChild = read.Items.Single().Children.Single();
            Assert.Equal("n.txt", readChild.FileName);
            Assert.Equal("key", readChild.PgpEncryptedParanoidKey);
            Assert.Equal(time.AddSeconds(1), readChild.Right.LastModifiedUtc);
            // A pair created with null children reads back as null, not as an empty list.
            Assert.Null(readChild.Children);
        }

        [Fact]
        public void ANameWithAThirtyTwoCharacterVectorMatchesItsCleanTwin()
        {
            var manager = new LocalManager(_folders.Left, SyncRunner.Logger);
            SyncableItem root = manager.GetRootFolder();
            SyncableItem clean = manager.GetMissingItem(root, "report.pdf");

            // A ".iv." segment followed by exactly 32 characters is taken as the paranoid vector
            // and ignored when matching. With 31 characters the names no longer match.
            SyncableItem encrypted = manager.GetMissingItem(root, "report.iv.0123456789ABCDEF0123456789ABCDEF.pdf");
            SyncableItem shortVector = manager.GetMissingItem(root, "report.iv.0123456789ABCDEF0123456789ABCDE.pdf");

            Assert.True(encrypted.Match(clean));
            Assert.Equal("0123456789ABCDEF0123456789ABCDEF", encrypted.ParanoidVector);
            Assert.False(shortVector.Match(clean));
        }
    }
}
