using System.IO;
using Java.Security;
using Java.Security.Cert;
using Java.Security.Spec;
using Javax.Net.Ssl;

namespace iChat.Specifics
{
    public partial class SslWrapper
    {
        /// <summary>
        /// Rebuilds the factory from the stored PKCS#8 key and DER certificate; while either is
        /// empty, no client certificate is offered.
        /// </summary>
        public static void RecreateFactory()
        {
            var keyData = ChatApplication.ConnectionKey;
            var certData = ChatApplication.ConnectionCertificate;
            if (keyData.Length == 0 || certData.Length == 0)
            {
                key = null;
                certificate = null;
            }
            else
            {
                key = KeyFactory.GetInstance("RSA").GeneratePrivate(new PKCS8EncodedKeySpec(keyData));
                certificate = CertificateFactory.GetInstance("X.509").GenerateCertificate(new MemoryStream(certData));
            }
            var context = SSLContext.GetInstance("TLSv1.2");
            context.Init(new IKeyManager[] { keyManager }, new ITrustManager[] { trustManager }, null);
            factory = context.SocketFactory;
        }
    }
}
