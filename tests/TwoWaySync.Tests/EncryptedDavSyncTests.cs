/*
 * Exercises DavManager's encryption of a file under ".encrypted" against the stub WebDAV server.
 * It covers a shared AES key, a per-file key wrapped with PGP, keeping ciphertext locally, and
 * failures with a missing or wrong key or password, plus direct checks of PgpUtils and
 * ChoPGPUtility. Upload syncs the left folder to the server's folder; Download syncs the server
 * into the empty "download" folder. Each sync gets a new snapshot folder unless one is passed, so
 * the download sees the server's files as new. Sync sets KeepEncrypted on every right-side item
 * and captures the last error that reached ErrorOccurred.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Stubs;
using TwoWaySync.ChoPGP;
using TwoWaySync.Dav;
using TwoWaySync.Local;
using Xunit;

namespace TwoWaySync.Tests
{
    /// <summary>
    /// Uploads ".encrypted/a.txt" from the left folder to the stand-in server, then downloads it
    /// into another, empty local folder.
    /// </summary>
    public class EncryptedDavSyncTests : IDisposable
    {
        /// <summary>
        /// These are 32 bytes, valued 1 to 32, as an AES-256 key needs.
        /// </summary>
        private static readonly byte[] AesKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        /// <summary>
        /// The ring is static, so all tests share one ring, locked with the password "secret".
        /// </summary>
        private static readonly byte[] PgpKey = MakeSecretKeyRing("secret");

        private readonly TempFolders _folders = new TempFolders();
        private readonly DavServer _server;
        /// <summary>
        /// The plain file is 100 bytes, valued 0 to 99.
        /// </summary>
        private readonly byte[] _plain = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        private readonly string _download;

        public EncryptedDavSyncTests()
        {
            _server = DavServer.Start(_folders.Right);
            _download = _folders.Make("download");
            Directory.CreateDirectory(Path.Combine(_folders.Left, ".encrypted"));
            File.WriteAllBytes(Path.Combine(_folders.Left, ".encrypted", "a.txt"), _plain);
        }

        public void Dispose()
        {
            _server.Dispose();
            _folders.Dispose();
        }

        private static byte[] MakeSecretKeyRing(string password)
        {
            var generator = new RsaKeyPairGenerator();
            // RSA with public exponent 65537 and a 1024-bit modulus.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 1024, 12));
            // RsaGeneral lets the single master key both sign and encrypt. With no subkey,
            // EncryptAndSign falls back to encrypting to this master key.
            var keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);
            // The secret key is locked with AES-256 under the password, and GetEncoded gives the
            // binary form, which ReadSecretKeyRing accepts.
            return new PgpKeyRingGenerator(PgpSignature.PositiveCertification, keyPair, "test", SymmetricKeyAlgorithmTag.Aes256,
                password.ToCharArray(), true, null, null, new SecureRandom()).GenerateSecretKeyRing().GetEncoded();
        }

        private DavManager Dav(byte[] aesKey, byte[] pgpKey = null, string pgpPassword = null)
        {
            // No user or password is given, and the stub server accepts any.
            return new DavManager(_server.Url, null, null, SyncRunner.Logger, aesKey, pgpKey, pgpPassword);
        }

        /// <summary>
        /// Syncs a local folder with the server as the example does; returns the error that
        /// reached ErrorOccurred, or null.
        /// </summary>
        private Exception Sync(string local, DavManager dav, bool keepEncrypted = false, string snapshots = null)
        {
            Exception error = null;
            // Without a snapshots argument, each call gets a uniquely named new snapshot folder,
            // so the sync starts with no history.
            FolderSync sync = SyncRunner.Create(new LocalManager(local, SyncRunner.Logger), dav, snapshots ?? _folders.Make(Guid.NewGuid().ToString("N")));
            sync.PreprocessMatches = (matches, leftFolder, rightFolder, pair, state) =>
            {
                // Every matched right-side item gets the same KeepEncrypted value.
                matches.ForEach(m => m.Right.KeepEncrypted = keepEncrypted);
                return true;
            };
            sync.ErrorOccurred = (resultList, state) =>
            {
                error = resultList.Last().ErrorReason;
                return true;
            };
            SyncRunner.Run(sync);
            return error;
        }

        private void Upload(DavManager dav)
        {
            Assert.Null(Sync(_folders.Left, dav));
        }

        private Exception Download(DavManager dav, bool keepEncrypted = false)
        {
            return Sync(_download, dav, keepEncrypted);
        }

        private string Downloaded(string name)
        {
            return Path.Combine(_download, ".encrypted", name);
        }

        [Fact]
        public void ASharedAesKeyStoresCiphertextWithItsVectorAndDecryptsOnDownload()
        {
            Upload(Dav(AesKey));

            byte[] stored = File.ReadAllBytes(Path.Combine(_folders.Right, ".encrypted", "a.txt"));
            // 112 bytes are seven 16-byte AES blocks holding the 100 plain bytes, and the first
            // 100 stored bytes must differ from the plain data.
            Assert.Equal(112, stored.Length);
            Assert.NotEqual(_plain, stored.Take(100));
            DavManager dav = Dav(AesKey);
            // The root holds only the ".encrypted" folder, whose only item is a.txt. Its vector
            // comes back from the extended properties that the server took from the PUT header.
            SyncableItem folder = dav.GetContents(dav.GetRootFolder()).Single();
            Assert.Equal(32, dav.GetContents(folder).Single().ParanoidVector.Length);

            Assert.Null(Download(dav));
            Assert.Equal(_plain, File.ReadAllBytes(Downloaded("a.txt")));
        }

        [Fact]
        public void ADownloadWithNoKeyFailsClearly()
        {
            Upload(Dav(AesKey));

            // With no key, the download fails with the DavManager error wrapped in a
            // LocalStorageException, and no plain file is written.
            var error = Assert.IsType<LocalStorageException>(Download(Dav(null)));

            Assert.IsType<DavStorageException>(error.InnerException);
            Assert.StartsWith("Can't decrypt the file as no AES-256 key is available.", error.ExtraMessage);
            Assert.False(File.Exists(Downloaded("a.txt")));
        }

        [Fact]
        public void KeepEncryptedSavesTheCiphertextUnderANameWithTheVector()
        {
            Upload(Dav(AesKey));

            Assert.Null(Download(Dav(AesKey), true));

            string saved = Directory.GetFiles(Path.Combine(_download, ".encrypted")).Single();
            // The saved name is the stem, ".iv.", 32 uppercase hex digits and the extension, and
            // its bytes equal the server's ciphertext exactly.
            Assert.Matches(@"^a\.iv\.[0-9A-F]{32}\.txt$", Path.GetFileName(saved));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_folders.Right, ".encrypted", "a.txt")), File.ReadAllBytes(saved));
        }

        [Fact]
        public void APgpWrappedPerFileKeyTravelsWithTheFileAndDecryptsOnDownload()
        {
            Upload(Dav(null, PgpKey, "secret"));

            DavManager dav = Dav(null, PgpKey, "secret");
            SyncableItem stored = dav.GetContents(dav.GetContents(dav.GetRootFolder()).Single()).Single();
            // The wrapped per-file key is stored as armoured PGP text next to the vector.
            Assert.Contains("BEGIN PGP MESSAGE", stored.PgpEncryptedParanoidKey);
            Assert.NotNull(stored.ParanoidVector);

            Assert.Null(Download(dav));
            Assert.Equal(_plain, File.ReadAllBytes(Downloaded("a.txt")));
        }

        [Fact]
        public void AFileKeptEncryptedGoesBackWithItsPgpWrappedKey()
        {
            Upload(Dav(null, PgpKey, "secret"));
            string snapshots = _folders.Make("kept");
            Assert.Null(Sync(_download, Dav(null, PgpKey, "secret"), true, snapshots));
            // Moving the write time a minute ahead makes the second sync, which shares the
            // snapshot folder, see the kept ciphertext as changed and send it back.
            File.SetLastWriteTimeUtc(Directory.GetFiles(Path.Combine(_download, ".encrypted")).Single(), DateTime.UtcNow.AddMinutes(1));

            Assert.Null(Sync(_download, Dav(null, PgpKey, "secret"), true, snapshots));

            string again = _folders.Make("again");
            // A third sync into a fresh folder, without KeepEncrypted, must decrypt what came
            // back, proving the wrapped key travelled with it.
            Assert.Null(Sync(again, Dav(null, PgpKey, "secret")));
            Assert.Equal(_plain, File.ReadAllBytes(Path.Combine(again, ".encrypted", "a.txt")));
        }

        [Fact]
        public void AWrongOrMissingPgpPasswordFailsTheUploadAndTheDownload()
        {
            // With the wrong password, the ArgumentException from PgpUtils comes back two levels
            // deep inside the reported error.
            Assert.IsType<ArgumentException>(Sync(_folders.Left, Dav(null, PgpKey, "wrong")).InnerException.InnerException);
            Upload(Dav(null, PgpKey, "secret"));

            var error = Assert.IsType<LocalStorageException>(Download(Dav(null, PgpKey, "wrong")));

            // On download, the wrong password surfaces as the PgpException from ExtractPrivateKey,
            // two levels deep.
            Assert.IsType<PgpException>(error.InnerException.InnerException);
            Assert.Contains("wrong password", error.ExtraMessage);
            // A null password is reported as no PGP private key being available, and no plain file
            // is left behind.
            error = Assert.IsType<LocalStorageException>(Download(Dav(null, PgpKey, null)));
            Assert.StartsWith("Can't decrypt the file as no PGP private key is available.", error.ExtraMessage);
            Assert.False(File.Exists(Downloaded("a.txt")));
        }

        [Fact]
        public void PgpUtilsRejectsAMessageForAnotherKeyAndDataThatIsNoMessage()
        {
            byte[] message = PgpUtils.EncryptAndSign(new byte[] { 1, 2, 3 }, PgpKey, "secret");
            Assert.Equal(new byte[] { 1, 2, 3 }, PgpUtils.DecryptAndVerify(message, PgpKey, "secret"));

            // A ring holding none of the message's key ids fails at the recipient lookup with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => PgpUtils.DecryptAndVerify(message, MakeSecretKeyRing("other"), "other"));
            // ThrowsAny is used because the ArgumentNullException for a null password derives from
            // ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => PgpUtils.EncryptAndSign(new byte[] { 1 }, PgpKey, null));
            // Plain text is no OpenPGP message, so decryption fails with IOException.
            Assert.Throws<IOException>(() => PgpUtils.DecryptAndVerify(Encoding.ASCII.GetBytes("no message"), PgpKey, "secret"));
            Assert.Throws<IOException>(() => PgpUtils.DecryptAndVerify(new byte[] { 0x8c, 1, 2, 3 }, PgpKey, "secret"));
        }

        [Fact]
        public void LiteralDataOfUnknownLengthIsWrittenWhole()
        {
            using (var output = new MemoryStream())
            {
                // The 64-byte buffer is shorter than the 100 bytes of data. Reading the literal
                // data back must still give all 100 bytes.
                ChoPGPUtility.WriteStreamToLiteralData(output, PgpLiteralData.Binary, new MemoryStream(_plain), new byte[64], "a.txt");

                var literalData = (PgpLiteralData)new PgpObjectFactory(output.ToArray()).NextPgpObject();
                using (var read = new MemoryStream())
                {
                    literalData.GetInputStream().CopyTo(read);
                    Assert.Equal(_plain, read.ToArray());
                }
            }
        }
    }
}
