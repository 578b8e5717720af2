using System;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace TwoWaySync.ChoPGP
{
    public static class ChoPGPUtility
    {
        public static void WriteStreamToLiteralData(Stream output, char fileType, Stream input, string name)
        {
            var ld = new PgpLiteralDataGenerator();
            // The literal packet header records input.Length up front, so input must be seekable
            // and must yield exactly that many bytes.
            Stream pOut = ld.Open(output, fileType, name, input.Length, DateTime.Now);
            PipeStreamContents(input, pOut, 4096);
        }
        public static void WriteStreamToLiteralData(Stream output, char fileType, Stream input, byte[] buffer, string name)
        {
            var ld = new PgpLiteralDataGenerator();
            // This overload takes no length, so input of unknown size can be written. The buffer
            // size also sets the chunk size of each read.
            // Closing pOut writes the last partial packet; output itself stays open.
            using (Stream pOut = ld.Open(output, fileType, name, DateTime.Now, buffer))
            {
                PipeStreamContents(input, pOut, buffer.Length);
            }
        }

        private static void PipeFileContents(FileInfo file, Stream pOut, int bufSize)
        {
            using (var inputStream = file.OpenRead())
            {
                var buf = new byte[bufSize];

                int len;
                while ((len = inputStream.Read(buf, 0, buf.Length)) > 0)
                {
                    pOut.Write(buf, 0, len);
                }
            }
        }

        /// <summary>
        /// Copies until Read returns 0. A short read is not treated as the end. pOut is left open
        /// for the caller.
        /// </summary>
        private static void PipeStreamContents(Stream input, Stream pOut, int bufSize)
        {
            var buf = new byte[bufSize];

            int len;
            while ((len = input.Read(buf, 0, buf.Length)) > 0)
            {
                pOut.Write(buf, 0, len);
            }
        }
    }
}
