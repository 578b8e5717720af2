/*
 * Gives each test its own temporary folder tree and runs FolderSync in a fixed order. TempFolders
 * creates a unique root under the temp path with left and right subfolders, and sets a snapshot
 * path without creating it. SyncRunner builds a FolderSync on a LocalSnapshotManager named "sync",
 * with callbacks that accept every match, name no updated side and answer true to errors. It then
 * calls PreSync, ReadSnapshot, SyncRootFolder, WriteSnapshot only while CanContinue holds, and
 * finally PostSync.
 */
using System;
using System.IO;
using log4net;
using TwoWaySync.Local;
using TwoWaySync.Snapshots.Local;

namespace TwoWaySync.Tests
{
    /// <summary>
    /// A left, a right and a snapshot folder of one test's own, deleted afterwards.
    /// </summary>
    public sealed class TempFolders : IDisposable
    {
        public TempFolders()
        {
            // A new GUID per instance keeps tests that run in parallel out of each other's
            // folders.
            Root = Path.Combine(Path.GetTempPath(), "TwoWaySync.Tests", Guid.NewGuid().ToString("N"));
            Left = Make("left");
            Right = Make("right");
            // Only the path is set and nothing creates it here, so a test can place a file at that
            // path instead.
            Snapshots = Path.Combine(Root, "snapshots");
        }

        public string Root { get; }
        public string Left { get; }
        public string Right { get; }
        public string Snapshots { get; }

        public string Make(string name)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes a file whose change time lies the given minutes in the past (negative: future).
        /// </summary>
        public static string Write(string path, string text, int minutesAgo = 10)
        {
            // Missing parent folders are created so that nested names can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The time is set after writing, since the write itself updates it.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
            return path;
        }

        public void Dispose()
        {
            // The recursive delete also removes extra folders made with Make and the snapshot
            // folder.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Joins FolderSync the way the example does, and runs it the same way.
    /// </summary>
    public static class SyncRunner
    {
        public static readonly IndentLogger Logger = new IndentLogger(LogManager.GetLogger(typeof(SyncRunner)));

        public static FolderSync Create(IStorageManager left, IStorageManager right, string snapshotFolder)
        {
            // Tests replace these defaults by assigning the properties after Create or inside a
            // configure action.
            return new FolderSync(new LocalSnapshotManager(snapshotFolder, "sync"), left, right, Logger)
            {
                PreprocessMatches = (matches, leftFolder, rightFolder, folderSnapshotItem, state) => true,
                MustTreatItemAsUpdated = (left, right, pair, state) => null,
                ErrorOccurred = (resultList, state) => true
            };
        }

        public static FolderSync Create(TempFolders folders)
        {
            return Create(new LocalManager(folders.Left, Logger), new LocalManager(folders.Right, Logger), folders.Snapshots);
        }

        public static FolderSync Run(FolderSync sync, bool forceReset = false)
        {
            sync.PreSync();
            sync.ReadSnapshot(forceReset);
            sync.SyncRootFolder();
            // A stopped or cancelled run leaves the previous snapshot in place.
            if (sync.CanContinue)
            {
                sync.WriteSnapshot();
            }
            sync.PostSync();
            return sync;
        }

        public static FolderSync Run(TempFolders folders, Action<FolderSync> configure = null)
        {
            FolderSync sync = Create(folders);
            if (configure != null)
            {
                // configure runs before the sync starts, so callbacks it sets replace the defaults
                // for the whole run.
                configure(sync);
            }
            return Run(sync);
        }
    }
}
