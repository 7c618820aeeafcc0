// Stand-in for a public RFC 3161 timestamp authority: an HTTP server on 127.0.0.1 that answers a
// POSTed application/timestamp-query with a timestamp response for that request, signed with a key
// and certificate (critical timeStamping extended key usage) made when it starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TimestampServer
{
    public sealed class TimestampServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TimeStampTokenGenerator _tokenGenerator;
        private long _serialNumber;

        public string Url { get; }
        public X509Certificate Certificate { get; }

        /// <summary>
        /// Starts answering on http://127.0.0.1:port/; port 0 takes a free one.
        /// </summary>
        public TimestampServer(int port = 0)
        {
            AsymmetricCipherKeyPair keys = CreateKeyPair();
            Certificate = CreateCertificate("CN=Test Timestamp Authority", keys, timeStamping: true);
            _tokenGenerator = new TimeStampTokenGenerator(keys.Private, Certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            _tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { Certificate }));

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static AsymmetricCipherKeyPair CreateKeyPair()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// A self-signed certificate for the keys, valid from a day ago for a year.
        /// </summary>
        public static X509Certificate CreateCertificate(string subject, AsymmetricCipherKeyPair keys, bool timeStamping)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(new X509Name(subject));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(keys.Public);
            if (timeStamping)
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }

                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.ContentType != "application/timestamp-query")
            {
                context.Response.StatusCode = 400;
                return;
            }

            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var request = new TimeStampRequest(body.ToArray());
            // A response generator keeps its status text between replies, so each request gets its own.
            var responseGenerator = new TimeStampResponseGenerator(_tokenGenerator, TspAlgorithms.Allowed);
            TimeStampResponse response = responseGenerator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _serialNumber)), DateTime.UtcNow);
            byte[] reply = response.GetEncoded();
            context.Response.ContentType = "application/timestamp-reply";
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// TimestampServer [port]: serves until Enter is pressed or the input ends.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var server = new TimestampServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("Timestamp server listening on " + server.Url);
                Console.ReadLine();
            }
        }
    }
}
