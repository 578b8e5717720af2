/*
 * Protects small byte arrays with one OpenPGP secret key ring that serves both ends, through
 * BouncyCastle. EncryptAndSign encrypts to the ring's own encryption key and signs with its master
 * key; DecryptAndVerify takes such a message apart with the same ring and password. Both load the
 * ring through ReadSecretKeyRing, so armoured and binary rings work alike. The layers run, from
 * outside in: ASCII armour, AES-256 public-key encrypted data with an integrity packet, ZIP
 * compression, then a one-pass signature header, the literal data and the signature.
 * DecryptAndVerify reads exactly this order back. Failures are sorted into ArgumentException,
 * IOException and PgpException, so callers can tell a key or password problem from bad data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace TwoWaySync.ChoPGP
{
    /// <summary>
    /// Encrypts and signs small messages with one OpenPGP secret key ring, armoured or binary, as
    /// exported by gpg --export-secret-keys.
    /// </summary>
    public static class PgpUtils
    {
        /// <summary>
        /// Returns the ASCII-armoured message with CRLF line ends, encrypted to the ring's
        /// encryption key and signed with its master key.
        /// </summary>
        public static byte[] EncryptAndSign(byte[] data, byte[] pgpPrivateKey, string password)
        {
            // The password is needed as a char array below, so null is rejected before the ring is
            // parsed.
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }
            PgpSecretKeyRing ring = ReadSecretKeyRing(pgpPrivateKey);
            // A subkey that can encrypt is preferred. Only when there is none does the master key
            // serve, as with a ring holding just one RsaGeneral master key.
            PgpPublicKey encryptionKey = ring.GetPublicKeys().FirstOrDefault(k => k.IsEncryptionKey && !k.IsMasterKey)
                                         ?? ring.GetPublicKeys().FirstOrDefault(k => k.IsEncryptionKey);
            if (encryptionKey == null)
            {
                throw new ArgumentException("The PGP key ring has no encryption key.");
            }
            // With no key id, the ring gives its master secret key, and that key signs.
            PgpSecretKey signingKey = ring.GetSecretKey();
            PgpPrivateKey privateKey;
            try
            {
                privateKey = signingKey.ExtractPrivateKey(password.ToCharArray());
            }
            catch (PgpException e)
            {
                // DavManager takes an ArgumentException as the failure of a bad key or password.
                throw new ArgumentException("The PGP secret key can't be unlocked with this password.", e);
            }

            // The usings close innermost first, and each close writes its trailer. The signature
            // goes inside the compressed data, the compression ends before the encrypted data adds
            // its integrity packet, and the armour adds its checksum and end line last. The output
            // is read only after all of them are closed.
            using (var output = new MemoryStream())
            {
                using (var armoredOut = new ArmoredOutputStream(output))
                {
                    // The true argument adds an integrity packet. A fresh SecureRandom gives a new
                    // session key per call, so the same data encrypts differently each time.
                    var encryptedDataGenerator = new PgpEncryptedDataGenerator((SymmetricKeyAlgorithmTag)ChoSymmetricKeyAlgorithm.Aes256, true, new SecureRandom());
                    encryptedDataGenerator.AddMethod(encryptionKey);
                    // Opening with a buffer rather than a length writes the encrypted data as
                    // partial-length packets, so the total size need not be known in advance.
                    using (Stream encryptedOut = encryptedDataGenerator.Open(armoredOut, new byte[4096]))
                    {
                        var compressedDataGenerator = new PgpCompressedDataGenerator((CompressionAlgorithmTag)ChoCompressionAlgorithm.Zip);
                        using (Stream compressedOut = compressedDataGenerator.Open(encryptedOut))
                        {
                            var signatureGenerator = new PgpSignatureGenerator(signingKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
                            signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateKey);
                            // The one-pass header precedes the literal data so a reader can hash
                            // the data while reading it; false marks it as not nested.
                            signatureGenerator.GenerateOnePassVersion(false).Encode(compressedOut);
                            using (var input = new MemoryStream(data))
                            {
                                ChoPGPUtility.WriteStreamToLiteralData(compressedOut, PgpLiteralData.Binary, input, PgpLiteralData.Console);
                            }
                            // The generator hashes only what Update receives, so the same bytes
                            // written as literal data are fed here before the signature is made.
                            signatureGenerator.Update(data);
                            signatureGenerator.Generate().Encode(compressedOut);
                        }
                    }
                }
                // The armour ends lines with Environment.NewLine; a request header takes only CRLF.
                string armored = Encoding.ASCII.GetString(output.ToArray()).Replace("\r\n", "\n").Replace("\n", "\r\n");
                // Armoured text is pure ASCII, so this encoding loses nothing.
                return Encoding.ASCII.GetBytes(armored);
            }
        }

        /// <summary>
        /// Returns the literal data of a message made by EncryptAndSign. ArgumentException: the
        /// message is for none of the ring's keys; IOException: the data is no OpenPGP message;
        /// PgpException: wrong password, failed integrity check or signature.
        /// </summary>
        public static byte[] DecryptAndVerify(byte[] data, byte[] pgpPrivateKey, string password)
        {
            PgpSecretKeyRing ring = ReadSecretKeyRing(pgpPrivateKey);
            PgpEncryptedDataList encryptedDataList;
            // The decoder stream detects whether the input is armoured or binary.
            using (Stream input = PgpUtilities.GetDecoderStream(new MemoryStream(data)))
            {
                try
                {
                    // The first object must be the encrypted data list. A literal, signature or
                    // unknown packet version ends in IOException rather than a PgpException.
                    encryptedDataList = new PgpObjectFactory(input).NextPgpObject() as PgpEncryptedDataList;
                }
                catch (UnsupportedPacketVersionException e)
                {
                    throw new IOException("The data is no OpenPGP message.", e);
                }
                if (encryptedDataList == null)
                {
                    throw new IOException("The data is no OpenPGP encrypted message.");
                }
            }

            // OfType skips password-based entries. The first entry whose key id is in the ring is
            // taken.
            PgpPublicKeyEncryptedData encryptedData = encryptedDataList.GetEncryptedDataObjects()
                .OfType<PgpPublicKeyEncryptedData>()
                .FirstOrDefault(d => ring.GetSecretKey(d.KeyId) != null);
            if (encryptedData == null)
            {
                throw new ArgumentException("The message is encrypted for none of the PGP key ring's keys.");
            }
            // A wrong password makes ExtractPrivateKey throw PgpException here.
            PgpPrivateKey privateKey = ring.GetSecretKey(encryptedData.KeyId).ExtractPrivateKey(password.ToCharArray());

            using (Stream clear = encryptedData.GetDataStream(privateKey))
            {
                var factory = new PgpObjectFactory(clear);
                PgpObject pgpObject = factory.NextPgpObject();
                // The compression layer is optional; it is unwrapped only when present.
                if (pgpObject is PgpCompressedData)
                {
                    factory = new PgpObjectFactory(((PgpCompressedData)pgpObject).GetDataStream());
                    pgpObject = factory.NextPgpObject();
                }
                var onePassSignatureList = pgpObject as PgpOnePassSignatureList;
                if (onePassSignatureList == null)
                {
                    throw new PgpException("The message is not signed.");
                }
                // Only the first one-pass signature is checked, and its key must be in the same
                // ring.
                PgpOnePassSignature onePassSignature = onePassSignatureList[0];
                PgpPublicKey signerKey = ring.GetPublicKey(onePassSignature.KeyId);
                if (signerKey == null)
                {
                    throw new PgpException("The message is signed by none of the PGP key ring's keys.");
                }
                onePassSignature.InitVerify(signerKey);

                var literalData = factory.NextPgpObject() as PgpLiteralData;
                if (literalData == null)
                {
                    throw new IOException("The message holds no literal data.");
                }
                byte[] result;
                using (var literalOut = new MemoryStream())
                {
                    literalData.GetInputStream().CopyTo(literalOut);
                    result = literalOut.ToArray();
                }
                // The literal bytes must be read whole before the signature packet behind them can
                // be read, so the hash is updated with the complete result at once.
                onePassSignature.Update(result);

                var signatureList = factory.NextPgpObject() as PgpSignatureList;
                if (signatureList == null || !onePassSignature.Verify(signatureList[0]))
                {
                    throw new PgpException("The message signature does not verify.");
                }
                // The integrity check can run only after the decrypted stream has been read
                // through, so it comes last. Data without an integrity packet skips it.
                if (encryptedData.IsIntegrityProtected() && !encryptedData.Verify())
                {
                    throw new PgpException("The message failed its integrity check.");
                }
                return result;
            }
        }

        /// <summary>
        /// Only the first key ring in the input is read.
        /// </summary>
        private static PgpSecretKeyRing ReadSecretKeyRing(byte[] pgpPrivateKey)
        {
            using (Stream input = PgpUtilities.GetDecoderStream(new MemoryStream(pgpPrivateKey)))
            {
                return new PgpSecretKeyRing(input);
            }
        }
    }
}
