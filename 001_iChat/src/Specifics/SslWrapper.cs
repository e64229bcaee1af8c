/*
 * Wraps a TLS client socket in a .NET Stream so callers can read and write through it. GetSocket
 * connects with the shared SSLSocketFactory, and the private constructor runs the handshake and
 * takes the socket's streams. The host is then checked against the session before the wrapper is
 * returned. RecreateFactory builds the factory in the static constructor, so it is ready before
 * any GetSocket call. The static key manager hands out the static key and certificate, and the
 * trust manager defers to the platform's default one.
 */
using System;
using System.IO;
using Java.Net;
using Java.Security;
using Java.Security.Cert;
using Javax.Net;
using Javax.Net.Ssl;
using Android.Runtime;
using iChat;

namespace iChat.Specifics
{
    public partial class SslWrapper : Stream
    {
        static SSLSocketFactory factory;
        static CustomX509Manager keyManager = new CustomX509Manager();
        static TrustAll trustManager = new TrustAll();
        SSLSocket _socket = null;
        private readonly Stream input;
        private readonly Stream output;

        static IPrivateKey key;
        static Certificate certificate;


        static SslWrapper()
        {
            RecreateFactory();
        }

        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return true; } }

        /// <summary>
        /// The stream is a network pipe with no length, position or seeking, so these members
        /// return 0 or do nothing.
        /// </summary>
        public override long Length { get { return 0; } }

        public override long Position { get { return 0; } set { } }

        /// <summary>
        /// The connect timeout is 10 s and each blocking read gives up after 30 s. Only TLSv1.2 is
        /// enabled, so a server without it fails the handshake. A raw SSLSocket checks only the
        /// chain, so the certificate must also be issued for the host.
        /// </summary>
        public static SslWrapper GetSocket(string host, int port)
        {
            var socket = (SSLSocket)factory.CreateSocket();
            socket.SoTimeout = 30000;
            socket.SetEnabledProtocols(new[] { "TLSv1.2" });

            socket.Connect(new InetSocketAddress(host, port), 10000);
            // The handshake already ran in the constructor, so socket.Session holds the peer
            // certificate that the hostname check reads.
            var wrapper = new SslWrapper(socket);
            if (!HttpsURLConnection.DefaultHostnameVerifier.Verify(host, socket.Session))
            {
                // Disposing closes the socket so that a rejected connection is not left open.
                wrapper.Dispose();
                throw new SSLPeerUnverifiedException("The server certificate is not issued for " + host);
            }
            return wrapper;
        }


        SslWrapper(SSLSocket socket)
        {
            _socket = socket;
            // The handshake runs first so that a failed negotiation throws here, before the
            // streams are taken.
            _socket.StartHandshake();
            input = socket.InputStream;
            output = socket.OutputStream;
        }

        protected override void Dispose(bool disposing)
        {
            // Closing the socket also closes its input and output streams, which are not closed
            // separately.
            base.Dispose(disposing);
            if (disposing)
            {
                _socket?.Close();
                _socket?.Dispose();
                _socket = null;
            }
        }

        /// <summary>
        /// Writes go directly to the socket's output stream, and this class holds nothing of its
        /// own to flush.
        /// </summary>
        public override void Flush()
        {

        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return input.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return 0;
        }

        public override void SetLength(long value)
        {
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
        }
        private class TrustAll : Java.Lang.Object, IX509TrustManager
        {
            /// <summary>
            /// Despite the name, each check is delegated to the platform's default X509 trust
            /// manager, which is loaded once per instance.
            /// </summary>
            readonly IX509TrustManager platformManager = GetPlatformTrustManager();

            private static IX509TrustManager GetPlatformTrustManager()
            {
                var tmf = TrustManagerFactory.GetInstance(TrustManagerFactory.DefaultAlgorithm);
                // A null KeyStore makes the factory use the system's default trusted certificates.
                tmf.Init((KeyStore)null);
                foreach (var tm in tmf.GetTrustManagers())
                {
                    if (tm is IX509TrustManager direct)
                        return direct;
                    try
                    {
                        // A manager that is a Java object not seen as the interface in .NET is
                        // cast through JNI; if the cast fails, the loop moves on to the next
                        // manager.
                        return tm.JavaCast<IX509TrustManager>();
                    }
                    catch (InvalidCastException)
                    {
                    }
                }
                throw new KeyStoreException("No X509TrustManager available");
            }

            public void CheckClientTrusted(X509Certificate[] chain, string authType)
            {
                platformManager.CheckClientTrusted(chain, authType);
            }

            public void CheckServerTrusted(X509Certificate[] chain, string authType)
            {
                platformManager.CheckServerTrusted(chain, authType);
            }
            

            public X509Certificate[] GetAcceptedIssuers()
            {
                return platformManager.GetAcceptedIssuers();
            }
        }
        private class CustomX509Manager : Java.Lang.Object, IX509KeyManager
        {
            private static void DebugPrint([System.Runtime.CompilerServices.CallerMemberName] string method = null)
            {
            }

            public string ChooseClientAlias(string[] keyType, IPrincipal[] issuers, Java.Net.Socket socket)
            {
                DebugPrint();
                // Every alias request answers "localhost"; GetCertificateChain and GetPrivateKey
                // ignore the alias.
                return "localhost";
            }

            public string ChooseServerAlias(string keyType, IPrincipal[] issuers, Java.Net.Socket socket)
            {
                DebugPrint();
                return "localhost";
            }

            public X509Certificate[] GetCertificateChain(string alias)
            {
                DebugPrint();
                // Returns the static certificate as a one-element chain when it is an
                // X509Certificate, and an empty chain otherwise.
                if (SslWrapper.certificate is X509Certificate cert)
                {
                    return new[] { cert };
                }
                return new X509Certificate[] { };
            }

            public string[] GetClientAliases(string keyType, IPrincipal[] issuers)
            {
                DebugPrint();
                return new string[] { };
            }

            public IPrivateKey GetPrivateKey(string alias)
            {
                DebugPrint();
                return SslWrapper.key;
            }

            public string[] GetServerAliases(string keyType, IPrincipal[] issuers)
            {
                DebugPrint();
                return new string[] { };
            }
        }

    }
}
