using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace ValvoVo.Security.Cryptography
{
    public enum HashType
    {
        SHA256
    }

    public class Cryptographer
    {
        /// <summary>The server's RSA key pair; clients wrap their AES keys with its public key.</summary>
        public static RSACryptoServiceProvider RsaServiceProvider { get; private set; }

        /// <summary>The AES keys of the requests still to be answered, by message id.</summary>
        protected static ConcurrentDictionary<string, byte[]> AesKeys { get; private set; }

        static Cryptographer()
        {
            // EncryptedXml looks its algorithms up by their XML-Encryption names, which Mono's CryptoConfig lacks.
            CryptoConfig.AddAlgorithm(typeof(AesCryptoServiceProvider), EncryptedXml.XmlEncAES256Url);
            RsaServiceProvider = new RSACryptoServiceProvider(2048);
            AesKeys = new ConcurrentDictionary<string, byte[]>();
        }
    }

    public static class CryptoHelper
    {
        public static string ComputeHash(byte[] data, HashType hashType)
        {
            using (HashAlgorithm algorithm = HashAlgorithm.Create(hashType.ToString()))
                return Convert.ToBase64String(algorithm.ComputeHash(data));
        }
    }
}
