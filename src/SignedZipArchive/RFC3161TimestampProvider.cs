using System;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace PELTELOR.ElreVia.Utilities.SignedZipArchive
{
    /// <summary>
    /// Gets RFC 3161 timestamps from a timestamp authority over HTTP.
    /// </summary>
    class RFC3161TimestampProvider
    {
        private readonly string _url;

        internal RFC3161TimestampProvider(string url)
        {
            _url = url;
        }

        /// <summary>
        /// Requests a timestamp for the hash, with the TSA's certificate and a nonce; a response
        /// that does not match the request, or that holds no token, throws.
        /// </summary>
        internal TimeStampResponse GetTimestampForHash(byte[] hash, string hashAlgorithm, out Org.BouncyCastle.X509.X509Certificate tsaCertificate)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            BigInteger nonce = new BigInteger(64, new SecureRandom());
            TimeStampRequest request = generator.Generate(DigestUtilities.GetObjectIdentifier(hashAlgorithm), hash, nonce);
            byte[] requestBytes = request.GetEncoded();

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(_url);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/timestamp-query";
            httpRequest.ContentLength = requestBytes.Length;
            using (Stream requestStream = httpRequest.GetRequestStream())
                requestStream.Write(requestBytes, 0, requestBytes.Length);

            TimeStampResponse response;
            using (WebResponse httpResponse = httpRequest.GetResponse())
            using (Stream responseStream = httpResponse.GetResponseStream())
                response = new TimeStampResponse(responseStream);

            response.Validate(request);
            TimeStampToken token = response.TimeStampToken;
            if (token == null)
                throw new TspException("The timestamp server refused the request: " + response.GetStatusString());

            tsaCertificate = token.GetCertificates().EnumerateMatches(token.SignerID).FirstOrDefault();
            if (tsaCertificate == null)
                throw new TspException("The timestamp token holds no certificate of its signer");
            token.Validate(tsaCertificate);
            return response;
        }
    }
}
