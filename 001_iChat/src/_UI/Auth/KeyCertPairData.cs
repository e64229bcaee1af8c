namespace iChat._UI.Auth
{
    /// <summary>
    /// PKCS#8 private key and DER certificate made by the key generator.
    /// </summary>
    public class KeyCertPairData
    {
        public byte[] Key { get; set; }
        public byte[] Cert { get; set; }
    }
}
