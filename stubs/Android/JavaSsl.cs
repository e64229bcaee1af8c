// Stand-in for Mono.Android's Java.Security, Java.Security.Cert, Java.Security.Spec, Java.Net and Javax.Net.Ssl: TLS over .NET SslStream.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Java.Security;
using Java.Security.Cert;
using Java.Security.Spec;
using X509Certificate = Java.Security.Cert.X509Certificate;

namespace Java.Security
{
    /// <summary>
    /// Runs TLS over .NET's SslStream: SSLContext keeps the first X509 key and trust managers, its
    /// sockets share them, and a socket must Connect before StartHandshake, whose callbacks ask
    /// those managers to judge the server chain and supply a client certificate.
    /// </summary>
    public interface IKey
    {
        string Algorithm { get; }

        byte[] GetEncoded();
    }

    public interface IPrivateKey : IKey
    {
    }

    public interface IPublicKey : IKey
    {
    }

    public interface IPrincipal
    {
    }

    public class KeyStoreException : Exception
    {
        public KeyStoreException(string message) : base(message)
        {
        }
    }

    public class SecureRandom : Java.Lang.Object
    {
    }

    internal sealed class RsaKey : Java.Lang.Object, IPrivateKey, IPublicKey
    {
        internal readonly RSA Rsa;
        readonly bool isPrivate;

        internal RsaKey(RSA rsa, bool isPrivate)
        {
            Rsa = rsa;
            this.isPrivate = isPrivate;
        }

        public string Algorithm => "RSA";

        public byte[] GetEncoded() => isPrivate ? Rsa.ExportPkcs8PrivateKey() : Rsa.ExportSubjectPublicKeyInfo();
    }

    public class KeyFactory : Java.Lang.Object
    {
        public static KeyFactory GetInstance(string algorithm) => new KeyFactory();

        public IPrivateKey GeneratePrivate(IKeySpec spec)
        {
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(((EncodedKeySpec)spec).GetEncoded(), out _);
            return new RsaKey(rsa, true);
        }

        public IPublicKey GeneratePublic(IKeySpec spec)
        {
            var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(((EncodedKeySpec)spec).GetEncoded(), out _);
            return new RsaKey(rsa, false);
        }
    }

    /// <summary>
    /// The device has no hardware key store, so no store and no generator can be had.
    /// </summary>
    public class KeyStore : Java.Lang.Object
    {
        public static KeyStore GetInstance(string type) => throw new KeyStoreException(type + " is not available");

        public void Load(object param)
        {
        }

        public IKey GetKey(string alias, char[] password) => null;

        public Certificate GetCertificate(string alias) => null;

        public bool ContainsAlias(string alias) => false;

        public void DeleteEntry(string alias)
        {
        }
    }

    public class KeyPairGenerator : Java.Lang.Object
    {
        public static KeyPairGenerator GetInstance(string algorithm, string provider) => throw new KeyStoreException(provider + " is not available");

        public void Initialize(IAlgorithmParameterSpec spec)
        {
        }

        public void GenerateKeyPair()
        {
        }
    }
}

namespace Java.Security.Spec
{
    public interface IKeySpec
    {
    }

    public interface IAlgorithmParameterSpec
    {
    }

    public class MGF1ParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        public static readonly MGF1ParameterSpec Sha1 = new MGF1ParameterSpec();
    }

    public abstract class EncodedKeySpec : Java.Lang.Object, IKeySpec
    {
        readonly byte[] encoded;

        protected EncodedKeySpec(byte[] encoded)
        {
            this.encoded = encoded;
        }

        public byte[] GetEncoded() => encoded;
    }

    public class PKCS8EncodedKeySpec : EncodedKeySpec
    {
        public PKCS8EncodedKeySpec(byte[] encoded) : base(encoded)
        {
        }
    }

    public class X509EncodedKeySpec : EncodedKeySpec
    {
        public X509EncodedKeySpec(byte[] encoded) : base(encoded)
        {
        }
    }
}

namespace Java.Security.Cert
{
    public class CertificateException : Exception
    {
        public CertificateException(string message) : base(message)
        {
        }
    }

    public abstract class Certificate : Java.Lang.Object
    {
        internal readonly X509Certificate2 Cert;

        protected Certificate(X509Certificate2 cert)
        {
            Cert = cert;
        }

        /// <summary>
        /// Android returns the certificate's own key of any type; this always wraps an RSA key,
        /// with no key inside for a non-RSA certificate.
        /// </summary>
        public IPublicKey PublicKey => new RsaKey(Cert.GetRSAPublicKey(), false);
    }

    public class X509Certificate : Certificate
    {
        internal X509Certificate(X509Certificate2 cert) : base(cert)
        {
        }
    }

    public class CertificateFactory : Java.Lang.Object
    {
        public static CertificateFactory GetInstance(string type) => new CertificateFactory();

        public Certificate GenerateCertificate(Stream input)
        {
            var data = new MemoryStream();
            input.CopyTo(data);
            return new X509Certificate(X509CertificateLoader.LoadCertificate(data.ToArray()));
        }
    }
}

namespace Java.Net
{
    public class InetSocketAddress : Java.Lang.Object
    {
        public InetSocketAddress(string hostName, int port)
        {
            HostName = hostName;
            Port = port;
        }

        public string HostName { get; }

        public int Port { get; }
    }

    public class Socket : Java.Lang.Object
    {
        public virtual void Close()
        {
        }

        protected override void Dispose(bool disposing)
        {
            Close();
        }
    }

    public class URLConnection : Java.Lang.Object
    {
        public static string GuessContentTypeFromName(string fname) => null;
    }
}

namespace Javax.Net.Ssl
{
    public interface IKeyManager
    {
    }

    public interface ITrustManager
    {
    }

    public interface IX509KeyManager : IKeyManager
    {
        string ChooseClientAlias(string[] keyType, IPrincipal[] issuers, Java.Net.Socket socket);

        X509Certificate[] GetCertificateChain(string alias);

        IPrivateKey GetPrivateKey(string alias);
    }

    public interface ISSLSession
    {
    }

    public interface IHostnameVerifier
    {
        bool Verify(string hostname, ISSLSession session);
    }

    public class SSLPeerUnverifiedException : Exception
    {
        public SSLPeerUnverifiedException(string message) : base(message)
        {
        }
    }

    public class HttpsURLConnection : Java.Lang.Object
    {
        public static IHostnameVerifier DefaultHostnameVerifier { get; } = new HostVerifier();

        /// <summary>
        /// Accepts a host that the peer certificate names, as the platform's default verifier does.
        /// </summary>
        sealed class HostVerifier : Java.Lang.Object, IHostnameVerifier
        {
            public bool Verify(string hostname, ISSLSession session) => ((SSLSession)session).Peer?.MatchesHostname(hostname) == true;
        }
    }

    internal sealed class SSLSession : Java.Lang.Object, ISSLSession
    {
        internal X509Certificate2 Peer;
    }

    public interface IX509TrustManager : ITrustManager
    {
        void CheckClientTrusted(X509Certificate[] chain, string authType);

        void CheckServerTrusted(X509Certificate[] chain, string authType);

        X509Certificate[] GetAcceptedIssuers();
    }

    public class SSLContext : Java.Lang.Object
    {
        static string trustedCaFile;

        /// <summary>
        /// The PEM file of the certificates the platform trusts; by default the device's "trust" setting.
        /// </summary>
        public static string TrustedCaFile
        {
            get => trustedCaFile ?? (Android.Device.Current?.Settings.TryGetValue("trust", out var file) == true ? file : null);
            set => trustedCaFile = value;
        }

        internal IX509KeyManager KeyManager;
        internal IX509TrustManager TrustManager;

        public static SSLContext GetInstance(string protocol) => new SSLContext();

        public void Init(IKeyManager[] km, ITrustManager[] tm, SecureRandom random)
        {
            KeyManager = km?.OfType<IX509KeyManager>().FirstOrDefault();
            // Android installs its default trust managers when tm is null; here a null tm throws,
            // and so does an array without an IX509TrustManager.
            TrustManager = tm.OfType<IX509TrustManager>().First();
        }

        public SSLSocketFactory SocketFactory => new SSLSocketFactory(this);
    }

    public class SSLSocketFactory : Java.Lang.Object
    {
        readonly SSLContext context;

        internal SSLSocketFactory(SSLContext context)
        {
            this.context = context;
        }

        public Java.Net.Socket CreateSocket() => new SSLSocket(context);
    }

    public class SSLSocket : Java.Net.Socket
    {
        readonly SSLContext context;
        TcpClient tcp;
        SslStream ssl;
        string host;
        SslProtocols protocols = SslProtocols.None;

        internal SSLSocket(SSLContext context)
        {
            this.context = context;
        }

        public int SoTimeout { get; set; }

        public void SetEnabledProtocols(string[] names)
        {
            protocols = SslProtocols.None;
            foreach (var name in names)
            {
                // Android enables each named protocol; here any name but TLSv1.3 enables TLS 1.2.
                protocols |= name == "TLSv1.3" ? SslProtocols.Tls13 : SslProtocols.Tls12;
            }
        }

        public void Connect(Java.Net.InetSocketAddress address, int timeout)
        {
            // The timeout argument is ignored, unlike Android, which bounds the connect with it.
            host = address.HostName;
            tcp = new TcpClient();
            // A blocking connect: waiting on an async one from many threads at once starves the thread pool.
            tcp.Connect(host, address.Port);
            // SoTimeout is copied only here, so setting it after Connect has no effect, whereas
            // Android applies it to later reads.
            tcp.ReceiveTimeout = SoTimeout;
        }

        public void StartHandshake()
        {
            ssl = new SslStream(tcp.GetStream(), false, CheckServer, (s, t, local, remote, issuers) => ClientCertificate());
            ssl.AuthenticateAsClient(new SslClientAuthenticationOptions { TargetHost = host, EnabledSslProtocols = protocols });
        }

        public ISSLSession Session => new SSLSession { Peer = ssl?.RemoteCertificate as X509Certificate2 };

        public Stream InputStream => ssl;

        public Stream OutputStream => ssl;

        bool CheckServer(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Trust rests only on the trust manager; .NET's own policy errors are ignored.
            var certs = chain.ChainElements.Select(e => new X509Certificate(e.Certificate)).ToArray();
            try
            {
                context.TrustManager.CheckServerTrusted(certs, "RSA");
                return true;
            }
            catch (CertificateException)
            {
                return false;
            }
        }

        X509Certificate2 ClientCertificate()
        {
            var km = context.KeyManager;
            var alias = km?.ChooseClientAlias(new[] { "RSA" }, null, this);
            var chain = km?.GetCertificateChain(alias);
            // Only an RsaKey from the key manager can be paired with the certificate; anything
            // else sends no client certificate.
            if (chain == null || chain.Length == 0 || !(km.GetPrivateKey(alias) is RsaKey key))
            {
                return null;
            }
            return chain[0].Cert.CopyWithPrivateKey(key.Rsa);
        }

        public override void Close()
        {
            ssl?.Dispose();
            tcp?.Dispose();
        }
    }

    public class TrustManagerFactory : Java.Lang.Object
    {
        public static string DefaultAlgorithm => "PKIX";

        public static TrustManagerFactory GetInstance(string algorithm) => new TrustManagerFactory();

        public void Init(KeyStore keyStore)
        {
        }

        /// <summary>
        /// Android trusts the key store given to Init, or the system one for null; here Init is
        /// empty and the manager trusts only the roots in SSLContext.TrustedCaFile, none if that
        /// file is missing.
        /// </summary>
        public ITrustManager[] GetTrustManagers() => new ITrustManager[] { new PlatformTrustManager() };
    }

    /// <summary>
    /// Trusts a chain that ends in a certificate of SSLContext.TrustedCaFile, read at each check.
    /// </summary>
    internal sealed class PlatformTrustManager : Java.Lang.Object, IX509TrustManager
    {
        public void CheckClientTrusted(X509Certificate[] chain, string authType) => Check(chain);

        public void CheckServerTrusted(X509Certificate[] chain, string authType) => Check(chain);

        public X509Certificate[] GetAcceptedIssuers() => Roots().Select(c => new X509Certificate(c)).ToArray();

        static X509Certificate2Collection Roots()
        {
            var roots = new X509Certificate2Collection();
            if (File.Exists(SSLContext.TrustedCaFile))
            {
                roots.ImportFromPemFile(SSLContext.TrustedCaFile);
            }
            return roots;
        }

        static void Check(X509Certificate[] chain)
        {
            using (var verifier = new X509Chain())
            {
                verifier.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                verifier.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                verifier.ChainPolicy.CustomTrustStore.AddRange(Roots());
                verifier.ChainPolicy.ExtraStore.AddRange(chain.Skip(1).Select(c => c.Cert).ToArray());
                if (chain.Length == 0 || !verifier.Build(chain[0].Cert))
                {
                    throw new CertificateException("The server certificate is not trusted");
                }
            }
        }
    }
}
