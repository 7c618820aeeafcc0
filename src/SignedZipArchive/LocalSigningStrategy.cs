/*
 * Signs a precomputed SHA-256 hash with the certificate's RSA private key using PKCS#1 v1.5
 * padding, and fetches a timestamp response for a hash from a timestamp server.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Tsp;

namespace PELTELOR.ElreVia.Utilities.SignedZipArchive
{
    class LocalSigningStrategy
    {
        internal byte[] CreateSignature(byte[] hash, X509Certificate2 certificate)
        {
            using (RSA rsa = certificate.GetRSAPrivateKey())
            {
                return rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        internal byte[] RetrieveTimeStampUsingServer(byte[] hash, string stTsaTimestampServiceUrl, out X509Certificate2 tsaCert)
        {
            tsaCert = null;

            // A null or empty URL skips the server entirely, returning an empty array and leaving
            // tsaCert null.
            if (!string.IsNullOrEmpty(stTsaTimestampServiceUrl))
            {
                Org.BouncyCastle.X509.X509Certificate tsaCertificate = null;
                RFC3161TimestampProvider tsTimestampProvider = new RFC3161TimestampProvider(stTsaTimestampServiceUrl);
                TimeStampResponse timestampResponse = tsTimestampProvider.GetTimestampForHash(hash, "SHA256", out tsaCertificate);
                // Converts the provider's BouncyCastle certificate into an X509Certificate2
                // through its encoded bytes.
                tsaCert = new X509Certificate2(tsaCertificate.GetEncoded());
                return timestampResponse.GetEncoded();
            }
            else
            {
                return new byte[] { };
            }
        }
    }
}
