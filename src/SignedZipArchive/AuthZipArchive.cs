using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace PELTELOR.ElreVia.Utilities.SignedZipArchive
{
    public static class AuthZipArchive
    {
        /// <summary>
        /// Signs the archive in place with the certificate's RSA key: the signing block goes
        /// between the entries and the central directory. With a timestamp server URL, the
        /// block also holds an RFC 3161 timestamp and the TSA's certificate.
        /// </summary>
        public static void Sign(Stream archive, X509Certificate2 signingCertificate, string stTsaTimestampServiceUrl)
        {
            var creator = new SignatureBlockCreator(archive);
            var strategy = new LocalSigningStrategy();
            byte[] timeStamp = strategy.RetrieveTimeStampUsingServer(creator.CalculateHashForTimeStamping(), stTsaTimestampServiceUrl, out X509Certificate2 tsaCertificate);
            if (tsaCertificate != null)
                creator.CreateForArchive(signingCertificate, timeStamp, tsaCertificate);
            else
                creator.CreateForArchive(signingCertificate);
            creator.WriteToArchive(strategy.CreateSignature(creator.CreateHashForSignature(), signingCertificate));
        }

        private const uint EndOfCentralDirectorySignature = 0x06054b50;
        private const int EndOfCentralDirectorySize = 22;

        /// <summary>
        /// Searches the end-of-central-directory record back from the end of the stream, past a
        /// comment of up to 65535 bytes. centralDirectoryPosition is the central directory offset
        /// the record names; endOfCentralDirectoryPosition is the position right after the
        /// record's 4-byte signature.
        /// </summary>
        internal static bool FindCentralDirectory(Stream stream, out long centralDirectoryPosition, out long endOfCentralDirectoryPosition)
        {
            centralDirectoryPosition = endOfCentralDirectoryPosition = -1;
            int tailLength = (int)Math.Min(stream.Length, EndOfCentralDirectorySize + ushort.MaxValue);
            long tailStart = stream.Length - tailLength;
            byte[] tail = new byte[tailLength];
            stream.Seek(tailStart, SeekOrigin.Begin);
            int read = 0;
            while (read < tailLength)
            {
                int n = stream.Read(tail, read, tailLength - read);
                if (n <= 0)
                    return false;
                read += n;
            }

            for (int i = tailLength - EndOfCentralDirectorySize; i >= 0; i--)
            {
                // The comment length must reach exactly to the end, so that signature bytes inside
                // a comment are not taken for the record.
                if (BitConverter.ToUInt32(tail, i) == EndOfCentralDirectorySignature &&
                    i + EndOfCentralDirectorySize + BitConverter.ToUInt16(tail, i + 20) == tailLength)
                {
                    centralDirectoryPosition = BitConverter.ToUInt32(tail, i + 16);
                    endOfCentralDirectoryPosition = tailStart + i + 4;
                    return true;
                }
            }
            return false;
        }
    }
}
