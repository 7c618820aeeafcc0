/*
 * Signs an in-memory zip with AuthZipArchive and then parses the result by hand to check the
 * signature block it inserts. CreateSigningCertificate builds a throwaway signer certificate with
 * BouncyCastle through the TimestampServer helper and loads it with its private key into an
 * X509Certificate2. VerifySignedZip checks that the entries still read back unchanged and finds
 * the block through the end-of-central-directory record. It then splits the block into typed
 * chunks and checks the signature, the certificate and the digest. Tests cover signing with and
 * without a local timestamp server, and refusal of streams that hold no zip archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using PELTELOR.ElreVia.Utilities.SignedZipArchive;
using Xunit;

namespace PELTELOR.ElreVia.Utilities.Tests
{
    public class SignedZipArchiveTests
    {
        /// <summary>
        /// Chunk type tags as they appear in the block; ChunkEnd marks the last chunk before the
        /// signature.
        /// </summary>
        private const uint ChunkDigest = 0xAB77D4A7, ChunkCertificate = 0x246234BD, ChunkTimestamp = 0xF36DF940, ChunkTsaCertificate = 0x42F302AB, ChunkEnd = 0xDE2BE4B4;

        private static readonly Dictionary<string, string> Entries = new Dictionary<string, string>
        {
            { "readme.txt", "hello" },
            { "folder/data.bin", new string('x', 5000) },
        };

        private static X509Certificate2 CreateSigningCertificate()
        {
            AsymmetricCipherKeyPair keys = TimestampServer.TimestampServer.CreateKeyPair();
            // A signer certificate, not one for timestamping.
            var certificate = TimestampServer.TimestampServer.CreateCertificate("CN=Test Signer", keys, timeStamping: false);
            // Mono reads PKCS#12 files protected with 3DES and SHA-1.
            Pkcs12Store store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            store.SetKeyEntry("signer", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            var pfx = new MemoryStream();
            store.Save(pfx, "secret".ToCharArray(), new SecureRandom());
            return new X509Certificate2(pfx.ToArray(), "secret", X509KeyStorageFlags.Exportable);
        }

        private static MemoryStream CreateZip()
        {
            var stream = new MemoryStream();
            // leaveOpen is true: disposing the archive writes its central directory but keeps the
            // stream open for Sign.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var entry in Entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open()))
                        writer.Write(entry.Value);
            }
            return stream;
        }

        /// <summary>
        /// Checks what a user of the signed file relies on and returns the chunks of its signed data.
        /// </summary>
        private static Dictionary<uint, byte[]> VerifySignedZip(byte[] original, byte[] signed, X509Certificate2 certificate)
        {
            using (var zip = new ZipArchive(new MemoryStream(signed), ZipArchiveMode.Read))
            {
                // Signing must leave the entry names and contents intact for an ordinary zip
                // reader.
                Assert.Equal(Entries.Keys.OrderBy(k => k), zip.Entries.Select(e => e.FullName).OrderBy(k => k));
                foreach (var entry in zip.Entries)
                    using (var reader = new StreamReader(entry.Open()))
                        Assert.Equal(Entries[entry.FullName], reader.ReadToEnd());
            }

            // The block sits where the central directory was, framed by its size and the magic.
            int endRecord = signed.Length - 22;
            // 22 is the size of an end-of-central-directory record without a comment, and its
            // offset 16 holds where the central directory starts; in the unsigned zip that is
            // where the block gets inserted.
            int blockStart = BitConverter.ToInt32(original, original.Length - 22 + 16);
            int centralDirectory = BitConverter.ToInt32(signed, endRecord + 16);
            // The 16 bytes just before the new central directory are the magic, and the 4 bytes
            // before them repeat the block size.
            Assert.Equal("CCL SigBlock 859", Encoding.ASCII.GetString(signed, centralDirectory - 16, 16));
            int size = BitConverter.ToInt32(signed, centralDirectory - 20);
            // Layout is size S, S bytes of chunks and signature, S again, then the 16-byte magic:
            // the block takes S + 24 bytes, so it starts S + 24 bytes before the central
            // directory.
            Assert.Equal(blockStart, centralDirectory - 24 - size);
            Assert.Equal(size, BitConverter.ToInt32(signed, blockStart));

            var chunks = new Dictionary<uint, byte[]>();
            // Chunks start after the leading size; each is a 4-byte length, a 4-byte type and then
            // its data.
            int position = blockStart + 4;
            uint type;
            do
            {
                int length = BitConverter.ToInt32(signed, position);
                type = BitConverter.ToUInt32(signed, position + 4);
                chunks[type] = signed.Skip(position + 8).Take(length).ToArray();
                position += 8 + length;
            } while (type != ChunkEnd);
            // The signed data runs from just after the leading size through the end chunk's
            // header.
            byte[] signedData = signed.Skip(blockStart + 4).Take(position - blockStart - 4).ToArray();
            // The signature follows the end chunk as a 4-byte length and its bytes.
            byte[] signature = signed.Skip(position + 4).Take(BitConverter.ToInt32(signed, position)).ToArray();

            using (var sha = SHA256.Create())
            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                // PKCS#1 v1.5 signature over the SHA-256 of the chunk bytes.
                Assert.True(rsa.VerifyHash(sha.ComputeHash(signedData), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Assert.Equal(certificate.RawData, chunks[ChunkCertificate]);

                // The digest covers the zip with the block cut out and the central directory
                // offset zeroed, since inserting the block changes that offset.
                byte[] withoutBlock = signed.Take(blockStart).Concat(signed.Skip(centralDirectory)).ToArray();
                Array.Clear(withoutBlock, withoutBlock.Length - 22 + 16, 4);
                Assert.Equal(sha.ComputeHash(withoutBlock), chunks[ChunkDigest]);
            }
            return chunks;
        }

        [Fact]
        public void SignWithoutTimestampServer()
        {
            X509Certificate2 certificate = CreateSigningCertificate();
            MemoryStream zip = CreateZip();
            byte[] original = zip.ToArray();

            AuthZipArchive.Sign(zip, certificate, null);

            var chunks = VerifySignedZip(original, zip.ToArray(), certificate);
            // Without a server URL no timestamp or timestamp-server certificate chunk is written.
            Assert.False(chunks.ContainsKey(ChunkTimestamp));
            Assert.False(chunks.ContainsKey(ChunkTsaCertificate));
        }

        [Fact]
        public void SignWithTimestampServer()
        {
            X509Certificate2 certificate = CreateSigningCertificate();
            MemoryStream zip = CreateZip();
            byte[] original = zip.ToArray();

            using (var server = new TimestampServer.TimestampServer())
            {
                // The local server's URL makes Sign fetch a timestamp for the signature.
                AuthZipArchive.Sign(zip, certificate, server.Url);

                var chunks = VerifySignedZip(original, zip.ToArray(), certificate);
                Assert.Equal(server.Certificate.GetEncoded(), chunks[ChunkTsaCertificate]);
                // The timestamp chunk holds a whole timestamp response, from which the token is
                // taken.
                TimeStampToken token = new TimeStampResponse(chunks[ChunkTimestamp]).TimeStampToken;
                token.Validate(server.Certificate);
                // The timestamp covers the SHA-256 of the digest chunk's bytes.
                using (var sha = SHA256.Create())
                    Assert.Equal(sha.ComputeHash(chunks[ChunkDigest]), token.TimeStampInfo.GetMessageImprintDigest());
            }
        }

        [Fact]
        public void StreamThatIsNoZipArchiveIsRefused()
        {
            var notZip = new MemoryStream(Encoding.ASCII.GetBytes(new string('z', 100)));

            // Both a stream of non-zip bytes and an empty stream are refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => AuthZipArchive.Sign(notZip, CreateSigningCertificate(), null));
            Assert.Throws<ArgumentException>(() => AuthZipArchive.Sign(new MemoryStream(), CreateSigningCertificate(), null));
        }
    }
}
