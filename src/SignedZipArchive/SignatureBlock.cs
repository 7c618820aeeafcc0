using System;
using System.IO;

namespace PELTELOR.ElreVia.Utilities.SignedZipArchive
{
    class SignatureBlock
    {
        private Stream Archive { get; }
        // SigningBlock could be there, so with this property we can import signed archives (where signature block is written to archive)
        internal long PositionCentralDirectory { get; set; }
        // Position for our insertion of signing block
        internal long PositionEndOfCentralDirectory { get; set; }
        internal uint SigningBlockSize { get; set; }
        /// <summary>
        /// The size field counts the body only; metadata adds the leading and trailing 4-byte size
        /// copies and the 16-byte magic, so a 1000-byte body takes 1024 bytes.
        /// </summary>
        internal uint SigningBlockSizeWithMetaData
        {
            get { return SigningBlockSize + 8 + (uint)c_SigningBlockMagic.Length; }
        }

        // TimeStampToken, Signature

        internal const uint CHUNK_TYPE_END_MARKER = 0xDE2BE4B4;
        internal const uint CHUNK_TYPE_VERSION = 0xF43E1A4A;
        internal const uint CHUNK_TYPE_DIGEST = 0xAB77D4A7;
        internal const uint CHUNK_TYPE_CERTIFICATE = 0x246234BD;
        internal const uint CHUNK_TYPE_TSA_TIMESTAMP = 0xF36DF940;
        internal const uint CHUNK_TYPE_TSA_CERTIFICATE = 0x42F302AB;
        internal const ushort SIGNING_BLOCK_VERSION = 1;
        internal static readonly byte[] c_SigningBlockMagic = System.Text.Encoding.ASCII.GetBytes("CCL SigBlock 859"); // UNICODE is evil ;)
        internal const byte BLOBFORMAT_RSAPUBLIC = 0x1;
        internal const int SIZEOF_LENGTH = 4; // 4 bytes = 32bit

        /// <summary>
        /// The digest covers the archive without the signing block: data before it, the central
        /// directory behind it, and the end record with its central-directory offset zeroed, so it
        /// stays the same after insertion.
        /// </summary>
        internal byte[] ComputeHashForArchive(long signingBlockPosition, uint sizeOfSigningBlock)
        {
            System.Security.Cryptography.SHA256Managed hasher = new System.Security.Cryptography.SHA256Managed();
            byte[] buffer = new byte[1024 * 1024];
            // Seek to the beginning
            Archive.Seek(0, SeekOrigin.Begin);
            // Hash all blocks until SigningBlock
            TransformBlocks(signingBlockPosition, 1024 * 1024, buffer, hasher);
            // Seek to the position behind the Signing Block, i. e. the start of the Central Directory
            Archive.Seek(signingBlockPosition + sizeOfSigningBlock, SeekOrigin.Begin);
            // Hash all blocks until the End-of-Central-Directory
            TransformBlocks(PositionEndOfCentralDirectory, 1024 * 1024, buffer, hasher);
            // Hash the End-of-Central-Directory
            int sizeOfEZD = (int)(Archive.Length - PositionEndOfCentralDirectory);
            byte[] dataEZD = new byte[sizeOfEZD];
            // A short read means the stream ended before the recorded end record, so the archive
            // does not match its headers.
            if (Archive.Read(dataEZD, 0, sizeOfEZD) < sizeOfEZD)
                throw new ArchiveSignatureVerificationException();
            // Zero out the bytes at offset CDOffsetInWhenSigned
            for (int i = 0; i < 4; i++)
                dataEZD[12 + i] = 0;
            // Hash the end-of-central-directory with 0 in the bytes the hash is about to be inserted
            hasher.TransformFinalBlock(dataEZD, 0, sizeOfEZD);
            return hasher.Hash;
        }

        /// <summary>
        /// Hashes from the current position up to the given offset, in pieces no larger than the
        /// buffer.
        /// </summary>
        private void TransformBlocks(long endPosition, int BLOCK_SIZE, byte[] input, System.Security.Cryptography.ICryptoTransform sha)
        {
            while (Archive.Position < endPosition)
            {
                int bytesToRead = (int)Math.Min(BLOCK_SIZE, endPosition - Archive.Position);
                if (Archive.Read(input, 0, bytesToRead) < bytesToRead)
                    throw new ArchiveSignatureVerificationException();
                sha.TransformBlock(input, 0, bytesToRead, input, 0);
            }
        }

        internal static int SizeOfLengthPrefixedData(byte[] data)
        {
            return SIZEOF_LENGTH + data.Length;
        }

        /// <summary>
        /// Layout: format byte, then a 4-byte length and the bytes for the exponent, then the same
        /// for the modulus, in the byte order of BitConverter.
        /// </summary>
        internal static byte[] ToPublicKeyBlob(System.Security.Cryptography.RSA rsa)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    System.Security.Cryptography.RSAParameters rsaParameters = rsa.ExportParameters(false);
                    writer.Write(BLOBFORMAT_RSAPUBLIC);
                    writer.Write(rsaParameters.Exponent.Length);
                    writer.Write(rsaParameters.Exponent);
                    writer.Write(rsaParameters.Modulus.Length);
                    writer.Write(rsaParameters.Modulus);
                    writer.Flush();
                    return stream.ToArray();
                }
            }
        }

        internal SignatureBlock(Stream archive)
        {
            // Find out where the central directory is
            if (!AuthZipArchive.FindCentralDirectory(archive, out long centdirPosition, out long eozdPosition))
                throw new System.ArgumentException("Invalid zip archive");
            Archive = archive;
            PositionCentralDirectory = centdirPosition;
            PositionEndOfCentralDirectory = eozdPosition;
        }
    }
}
