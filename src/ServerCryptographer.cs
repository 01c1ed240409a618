/*
 * Adds XML encryption to the server side of a message exchange. Decrypt opens an incoming document
 * with the RSA key, stores the AES session key under the EncryptedData Id, and refuses a reused Id
 * or a reused key. Encrypt later takes that key back out under the reply's RelatesTo value, so a
 * request must be decrypted before its reply is encrypted. The buffer methods wrap both around
 * pooled byte buffers, and a timer sweeps expired entries from the shared ban list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using ValvoVo.Security.Cryptography;
using Challenge.Common;
using System.IO;
using System.Xml;
using System.ServiceModel.Channels;

namespace Challenge.Server
{
    public class ServerCryptographer : Cryptographer
    {
        /// <summary>
        /// Milliseconds a key hash stays banned after use: 10000 ms, so 10 s.
        /// </summary>
        public const Int32 AesBannedKeysExpiresTimeSpan = 10000;
        /// <summary>
        /// Milliseconds between ban sweeps: 100000 ms, so 100 s. ContainsKey ignores the stored
        /// expiry, so a hash stays refused until a sweep removes it, which is from 10 s to about
        /// 110 s after use.
        /// </summary>
        public const Int32 AesBannedKeysCheckExpiresTimeSpan = 100000;

        private static System.Timers.Timer timer = new System.Timers.Timer();

        /// <summary>
        /// Maps a hash of each session key seen to the time its ban ends; it is shared by all
        /// requests and by the timer thread.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> AesBannedKeys { get; set; }

        static ServerCryptographer()
        {
            AesBannedKeys = new ConcurrentDictionary<string, DateTime>();
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Interval = AesBannedKeysCheckExpiresTimeSpan;
            timer.Start();
        }

        private static void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string[] keys = AesBannedKeys.Where(a => a.Value < DateTime.Now).Select(s => s.Key).ToArray();
            foreach (string key in keys)
            {
                DateTime value;
                AesBannedKeys.TryRemove(key, out value);
            }
        }

        public static void Decrypt(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
                throw new ArgumentNullException("xmlDoc");

            XmlNodeList encryptedDataList = xmlDoc.GetElementsByTagName("EncryptedData");

            if (encryptedDataList.Count == 0)
                return; //There is no need to decrypt if there is no encrypted part

            EncryptedXml encryptedXml = new EncryptedXml(xmlDoc);

            // Lets EncryptedXml find the server's RSA key when the document's KeyInfo names
            // "EncryptionKey"; that key unwraps the AES session key.
            encryptedXml.AddKeyNameMapping("EncryptionKey", RsaServiceProvider);
            EncryptedData encryptedData = new EncryptedData();
            // Only the first EncryptedData element is checked for Id and key reuse;
            // DecryptDocument later decrypts all of them.
            XmlElement element = (XmlElement)encryptedDataList[0];
            encryptedData.LoadXml(element);
            var decryptionKey = encryptedXml.GetDecryptionKey(encryptedData, encryptedData.EncryptionMethod.KeyAlgorithm);

            // An Id is still in AesKeys until Encrypt answers it and removes it, so receiving the
            // same Id again before then is refused.
            if (AesKeys.ContainsKey(encryptedData.Id))
            {
                throw new SecurityException("Id reuse inside the expiration timespan!");
            }

            AesKeys.TryAdd(encryptedData.Id, decryptionKey.Key);

            // Bans the key itself, by hash, so a fresh Id cannot bring back a key used within the
            // ban window.
            string aesKeyHash = CryptoHelper.ComputeHash(decryptionKey.Key, HashType.SHA256);
            if (AesBannedKeys.ContainsKey(aesKeyHash))
            {
                throw new SecurityException("Password reuse before ban expiration!");
            }

            AesBannedKeys.TryAdd(aesKeyHash, DateTime.Now.AddMilliseconds(AesBannedKeysExpiresTimeSpan));

            encryptedXml.DecryptDocument();
        }

        public static void Encrypt(XmlDocument xmlDoc, string elementToEncrypt)
        {
            if (xmlDoc == null)
                throw new ArgumentNullException("xmlDoc");

            XmlNodeList elementsToEncrypt = xmlDoc.GetElementsByTagName(elementToEncrypt);

            if (elementsToEncrypt.Count == 0)
                return; //There is no need to encrypt if there is no part to encrypt

            AesCryptoServiceProvider AesProvider = new AesCryptoServiceProvider();
            // The reply's RelatesTo header holds the Id of the request it answers, which is the Id
            // that Decrypt stored the session key under.
            XmlNode messageIdNode = xmlDoc.GetElementsByTagName("a:RelatesTo")[0];

            string messageId = "";
            if (messageIdNode != null)
            {
                messageId = messageIdNode.InnerText;
            }
            byte[] key;
            // Removing the key as it is used means each stored key encrypts one reply, and its Id
            // can be accepted again afterwards.
            AesKeys.TryRemove(messageId, out key);
            AesProvider.Key = key;


            XmlElement element = (XmlElement)elementsToEncrypt[0];
            var encryptedXml = new EncryptedXml();
            Byte[] EncryptedBytes = encryptedXml.EncryptData(element, AesProvider, false);

            var ed = new EncryptedData();
            ed.Type = EncryptedXml.XmlEncElementUrl;
            ed.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
            ed.CipherData.CipherValue = EncryptedBytes;
            ed.Id = messageId;

            // false replaces the whole element, not only its content; with "s:Envelope" the
            // encrypted data becomes the document root. The output carries no KeyInfo, only the
            // Id.
            EncryptedXml.ReplaceElement(element, ed, false);
        }

        public static ArraySegment<byte> EncryptBuffer(ArraySegment<byte> buffer, BufferManager bufferManager, int messageOffset, string elementToEncrypt = "s:Envelope") 
        {
            XmlDocument xmlDoc = new XmlDocument();
            
            using (MemoryStream inStream = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count))
                xmlDoc.Load(inStream);

            Encrypt(xmlDoc, elementToEncrypt);

            byte[] encryptedBytes = Encoding.UTF8.GetBytes(xmlDoc.OuterXml);

            // Reserves messageOffset bytes at the front for the transport. With 500 encrypted
            // bytes and an offset of 8, a buffer of at least 508 bytes is taken and the message
            // fills bytes 8 to 507.
            byte[] encryptedBuffer = bufferManager.TakeBuffer(encryptedBytes.Length + messageOffset);
            Array.Copy(encryptedBytes, 0, encryptedBuffer, messageOffset, encryptedBytes.Length);

            // The input array goes back to the pool, so callers must not use the old segment after
            // this call.
            bufferManager.ReturnBuffer(buffer.Array);

            return new ArraySegment<byte>(encryptedBuffer, messageOffset, encryptedBytes.Length);
        }

        public static ArraySegment<byte> DecryptBuffer(ArraySegment<byte> buffer, BufferManager bufferManager) 
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Stops the parser from resolving external resources named in the incoming message.
            xmlDoc.XmlResolver = null;

            MemoryStream inStream = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count);
            xmlDoc.Load(inStream);
            Decrypt(xmlDoc);

            byte[] decryptedBytes = Encoding.UTF8.GetBytes(xmlDoc.OuterXml);

            byte[] decryptedBuffer = bufferManager.TakeBuffer(decryptedBytes.Length);
            Array.Copy(decryptedBytes, 0, decryptedBuffer, 0, decryptedBytes.Length);

            bufferManager.ReturnBuffer(buffer.Array);

            return new ArraySegment<byte>(decryptedBuffer, 0, decryptedBytes.Length);
        }
    }
}
