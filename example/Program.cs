/*
 * Runs one two-way sync from the command line. It builds a FolderSync from a snapshot manager on
 * the third argument and from one storage manager per side, and hooks callbacks that print each
 * action and error. It then calls PreSync, ReadSnapshot, SyncRootFolder, WriteSnapshot and
 * PostSync in that order, skipping WriteSnapshot when the sync can no longer continue. The exit
 * code is 2 for a usage error, 1 when the sync stopped and 0 otherwise.
 */
using System;
using System.IO;
using log4net;
using TwoWaySync;
using TwoWaySync.Dav;
using TwoWaySync.Local;
using TwoWaySync.Snapshots.Local;

namespace TwoWaySync.Example
{
    /// <summary>
    /// Syncs LEFT and RIGHT, each a local folder or an http:// WebDAV folder URL, keeping the
    /// snapshot in SNAPSHOT_FOLDER, and prints what it did.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Anything but exactly three arguments ends here with code 2, before any manager or
            // folder is touched.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- LEFT RIGHT SNAPSHOT_FOLDER");
                return 2;
            }

            // One logger is shared by both storage managers and the FolderSync, so their output
            // lands in the same log.
            var logger = new IndentLogger(LogManager.GetLogger(typeof(Program)));
            var folderSync = new FolderSync(new LocalSnapshotManager(args[2], "sync"),
                CreateManager(args[0], logger), CreateManager(args[1], logger), logger);
            // These two hooks change nothing: every match list is accepted as it is, and no pair
            // gets an answer on whether it counts as updated.
            folderSync.PreprocessMatches = (matches, leftFolder, rightFolder, folderSnapshotItem, state) => true;
            folderSync.MustTreatItemAsUpdated = (left, right, pair, state) => null;
            folderSync.ErrorOccurred = (resultList, state) =>
            {
                // Only the newest entry of the list belongs to the error being reported; earlier
                // entries were reported when they occurred.
                Console.WriteLine("Error: " + resultList[resultList.Count - 1].ErrorReason.Message);
                return true;
            };
            folderSync.ItemSynced = (resultList, state) =>
            {
                ItemSyncResult result = resultList[resultList.Count - 1];
                // Results with no action are skipped, so only items that were acted on are
                // printed.
                if (result.LastAction != null)
                {
                    // The source is the side the data came from: Left for Ltr, Right for any other
                    // direction.
                    SyncableItem src = result.Direction == SyncDirection.Ltr ? result.Left : result.Right;
                    // The tests run in order. An error wins, then a missing source means the other
                    // copy was deleted, then a folder means it was created, else a file was
                    // copied. For example, Ltr with Left missing prints "Deleted Ltr path".
                    string action = result.HasErrors ? "Failed" : src.IsMissing ? "Deleted" : src.IsFolder ? "Created" : "Copied";
                    string error = result.HasErrors ? ": " + result.LastAction.ErrorReason.Message : string.Empty;
                    Console.WriteLine("{0} {1} {2}{3}", action, result.Direction, src.RelativePath, error);
                }
                return true;
            };

            folderSync.PreSync();
            folderSync.ReadSnapshot(false);
            folderSync.SyncRootFolder();
            if (folderSync.CanContinue)
            {
                folderSync.WriteSnapshot();
            }
            folderSync.PostSync();
            return folderSync.CanContinue ? 0 : 1;
        }

        private static IStorageManager CreateManager(string location, IndentLogger logger)
        {
            if (!location.StartsWith("http://"))
            {
                return new LocalManager(location, logger);
            }
            // Unset variables give null, and null is passed on as no AES key or no PGP key. The
            // AES key is read as hex, so an odd length or a non-hex character throws
            // FormatException before any sync starts.
            string aesKey = Environment.GetEnvironmentVariable("TWOWAYSYNC_AES_KEY");
            string pgpKeyFile = Environment.GetEnvironmentVariable("TWOWAYSYNC_PGP_KEY");
            return new DavManager(location,
                Environment.GetEnvironmentVariable("TWOWAYSYNC_USER"),
                Environment.GetEnvironmentVariable("TWOWAYSYNC_PASSWORD"),
                logger,
                aesKey == null ? null : Convert.FromHexString(aesKey),
                pgpKeyFile == null ? null : File.ReadAllBytes(pgpKeyFile),
                Environment.GetEnvironmentVariable("TWOWAYSYNC_PGP_PASSWORD"));
        }
    }
}
