/*
 * Inserts a signature block into a ZIP archive stream, between the entries and the central
 * directory. The constructor hashes the archive with the central-directory offset field zeroed.
 * CreateForArchive must then run before CreateHashForSignature and WriteToArchive, because it
 * builds the signed-data stream of chunks that both of them read. WriteToArchive writes the block
 * at the old central-directory position, moves the directory and end record behind it, and updates
 * the stored offset. The shared SignatureBlock keeps the positions that this shifting changes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PELTELOR.ElreVia.Utilities.SignedZipArchive
{
    class SignatureBlockCreator
    {
        private readonly SignatureBlock _signatureBlock;
        private Stream Archive { get; }
        private X509Certificate2 Certificate { get; set; }
        internal X509Certificate TSACertificate { get; private set; }
        private byte[] Digest { get; set; }
        private byte[] PublicKey { get; set; }
        private Stream SignedData { get; set; }
        /// <summary>
        /// Defaults to empty so that the one-argument CreateForArchive produces signed data without
        /// the timestamp chunks.
        /// </summary>
        private byte[] TimeStampAsn1Encoded { get; set; } = Array.Empty<byte>();

        internal SignatureBlockCreator(Stream stream)
        {
            Archive = stream;
            _signatureBlock = new SignatureBlock(stream);
            // A block size of 0 at the central-directory position means nothing is skipped, so the
            // digest covers the whole archive except the zeroed offset bytes.
            Digest = _signatureBlock.ComputeHashForArchive(_signatureBlock.PositionCentralDirectory, 0);
        }

        internal byte[] CalculateHashForTimeStamping()
        {
            using (SHA256Managed hasher = new SHA256Managed())
            {
                // Hashes the 32-byte digest again; it depends only on the constructor's work, so
                // it can be called before any CreateForArchive.
                return hasher.ComputeHash(Digest);
            }
        }

        internal void CreateForArchive(X509Certificate2 signingCertificate, byte[] timeStampAsn1Encoded, X509Certificate tsaCertificate)
        {
            if ((timeStampAsn1Encoded == null) || (timeStampAsn1Encoded.Length == 0))
                throw new ArgumentException("A valid TimeStampToken must be provided", "timeStampAsn1Encoded");
            if (tsaCertificate == null)
                throw new ArgumentNullException(nameof(tsaCertificate));

            TimeStampAsn1Encoded = timeStampAsn1Encoded;
            TSACertificate = tsaCertificate;

            // The timestamp fields are set first because CreateSignedData reads them.
            CreateForArchive(signingCertificate);

        }

        internal void CreateForArchive(X509Certificate2 signingCertificate)
        {
            Certificate = signingCertificate;
            PublicKey = SignatureBlock.ToPublicKeyBlob(Certificate.GetRSAPublicKey());
            // The signed data is fixed at this point; the certificate and timestamp become part of
            // what CreateHashForSignature hashes.
            SignedData = CreateSignedData();
        }

        internal void WriteToArchive(byte[] signatureOverSignedData)
        {
            // Change the central directory: Copy to the end of the FILE:
            // Save file contents to secure against E/A exceptions :)
            int sizeToMove = (int)(Archive.Length - _signatureBlock.PositionCentralDirectory);
            // The central directory and end record are read into memory first because writing the
            // block overwrites those same bytes.
            Archive.Seek(_signatureBlock.PositionCentralDirectory, SeekOrigin.Begin);
            byte[] buffer = new byte[sizeToMove];
            Archive.Read(buffer, 0, sizeToMove);
            // Write pad.length, signer.length, signer, signature
            WriteSignatureBlock(SignedData, signatureOverSignedData, _signatureBlock.PositionCentralDirectory);
            // adapt the positions
            _signatureBlock.PositionCentralDirectory += _signatureBlock.SigningBlockSizeWithMetaData;
            // The positions move by exactly the bytes written. For example, signed data of 1000
            // bytes, a 256-byte signature and a 268-byte key blob give a size of
            // 1000+260+272=1532, and with metadata 1532+8+16=1556.
            _signatureBlock.PositionEndOfCentralDirectory += _signatureBlock.SigningBlockSizeWithMetaData;
            // write the rest
            Archive.Write(buffer, 0, sizeToMove);
            // Change the Offset of Central Directory in the EndOfCentralDirectory record
            ChangeOffsetOfCentralDirectory(_signatureBlock.PositionCentralDirectory);
        }

        private void WriteSignatureBlock(Stream signedData, byte[] signatureOverSignedData, long offsetOfSignBlockInStream)
        {
            // Counts the signed data plus the two length-prefixed fields. It excludes the two size
            // words and the magic, which SigningBlockSizeWithMetaData adds back.
            _signatureBlock.SigningBlockSize = (uint)(signedData.Length +
                SignatureBlock.SizeOfLengthPrefixedData(PublicKey) +
                SignatureBlock.SizeOfLengthPrefixedData(signatureOverSignedData));
            Archive.Seek(offsetOfSignBlockInStream, SeekOrigin.Begin);
            //  UINT32       : uSigningBlockSizeInBytes (not including this integer)
            Archive.Write(BitConverter.GetBytes(_signatureBlock.SigningBlockSize), 0, SignatureBlock.SIZEOF_LENGTH);
            //signedData
            signedData.Position = 0;
            // The archive position is now just past the leading size word, so the signed data
            // follows it directly.
            signedData.CopyTo(Archive);

            //  UINT32       : uLengthOfSignature
            //  BYTE[]       : SIGNATURE
            WriteLengthPrefixedData(Archive, signatureOverSignedData);
            //  UINT32       : uLengthOfPublicKey
            //  BYTE[]       : PUBLICKEYBLOB
            WriteLengthPrefixedData(Archive, PublicKey);
            //  UINT32       : uSigningBlockSize (including this integer)
            Archive.Write(BitConverter.GetBytes(_signatureBlock.SigningBlockSize), 0, SignatureBlock.SIZEOF_LENGTH);
            //  byte[16]     : 'CCL SigBlock 859'
            Archive.Write(SignatureBlock.c_SigningBlockMagic, 0, SignatureBlock.c_SigningBlockMagic.Length);
        }

        private Stream CreateSignedData()
        {
            // TimeStampToken, Signature
            MemoryStream stream = new MemoryStream();
            // Version chunk
            WriteChunk(stream, SignatureBlock.CHUNK_TYPE_VERSION, BitConverter.GetBytes(SignatureBlock.SIGNING_BLOCK_VERSION));
            // File Digest chunk
            WriteChunk(stream, SignatureBlock.CHUNK_TYPE_DIGEST, Digest);
            // Signing certificate chunk
            byte[] encodedCert = Certificate.Export(X509ContentType.Cert);
            WriteChunk(stream, SignatureBlock.CHUNK_TYPE_CERTIFICATE, encodedCert);
            // Timestamp chunks are written only when both a token and a timestamp-authority
            // certificate are present.
            if (TimeStampAsn1Encoded != null && TimeStampAsn1Encoded.Length > 0 && TSACertificate != null)
            {
                // TSA timestamp token chunk
                WriteChunk(stream, SignatureBlock.CHUNK_TYPE_TSA_TIMESTAMP, TimeStampAsn1Encoded);
                // TSA signing certificate chunk
                encodedCert = TSACertificate.Export(X509ContentType.Cert);
                WriteChunk(stream, SignatureBlock.CHUNK_TYPE_TSA_CERTIFICATE, encodedCert);
            }
            // End-of-chunks-marker
            WriteChunk(stream, SignatureBlock.CHUNK_TYPE_END_MARKER, new byte[0]);
            // The stream is returned with its position at the end; readers reset it to the start
            // themselves.
            return stream;
        }

        internal byte[] CreateHashForSignature()
        {
            using (SHA256Managed hasher = new SHA256Managed())
            {
                // Rewinding is needed because the stream was left at its end after the chunks were
                // written.
                SignedData.Seek(0, SeekOrigin.Begin);
                // hash for signature 
                return hasher.ComputeHash(SignedData);
            }
        }

        private void ChangeOffsetOfCentralDirectory(long newOffsetCentralDir)
        {
            // Targets the same four bytes after the end-record position that ComputeHashForArchive
            // zeroes, so changing them leaves the digest unchanged. Only the low 32 bits of the
            // offset are written, in BitConverter's byte order.
            Archive.Seek(_signatureBlock.PositionEndOfCentralDirectory + 12, SeekOrigin.Begin);
            Archive.Write(BitConverter.GetBytes((uint)newOffsetCentralDir), 0, SignatureBlock.SIZEOF_LENGTH);
        }

        private static void WriteLengthPrefixedData(Stream stream, byte[] data)
        {
            stream.Write(BitConverter.GetBytes(data.Length), 0, SignatureBlock.SIZEOF_LENGTH);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Each chunk is a 4-byte length, a 4-byte type and the data, so the end marker with no
        /// data takes 8 bytes.
        /// </summary>
        private static void WriteChunk(Stream stream, uint chunkType, byte[] data)
        {
            // write the size of content, not including the length or type fields
            stream.Write(BitConverter.GetBytes(data.Length), 0, SignatureBlock.SIZEOF_LENGTH);
            // write the type
            stream.Write(BitConverter.GetBytes(chunkType), 0, SignatureBlock.SIZEOF_LENGTH);
            // write the content
            stream.Write(data, 0, data.Length);
        }
    }
}
