/*
 * Speaks raw HTTP to the running server for the tests. GetServerInfo posts a fixed SOAP 1.1
 * request and returns the reply as XML. CreateRequest builds a SOAP 1.2 WS-Addressing envelope,
 * encrypts the whole envelope with the caller's AES key under XML Encryption, wraps that key with
 * the server's RSA public key and gzips the result. Send posts those bytes and decrypts the
 * gzipped reply with the same Aes object, so the key used to build a request must be the one
 * passed to Send.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Challenge.Server.Tests
{
    // A client of the started server: ExampleService requests are encrypted and gzipped as README.md says.
    public static class ChallengeClient
    {
        public const string ServerInfoAddress = "http://localhost:8731/ServerInfo";
        public const string ExampleAddress = "http://localhost:8732/Example";

        public static XmlDocument GetServerInfo()
        {
            // A SOAP 1.1 envelope without addressing headers, so the action travels in the
            // SOAPAction HTTP header instead.
            string envelope = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><GetServerInfo xmlns=\"http://tempuri.org/\"/></s:Body></s:Envelope>";
            XmlDocument reply = new XmlDocument();
            using (WebResponse response = Post(ServerInfoAddress, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(envelope), "\"http://tempuri.org/IServerInfoService/GetServerInfo\""))
                reply.Load(response.GetResponseStream());
            return reply;
        }

        // userName null leaves out the credentials header
        public static byte[] CreateRequest(string xmlKey, Aes aes, string operation, string parameters, string userName, DateTime expires)
        {
            // The same id becomes the EncryptedData Id, so it stays readable outside the encrypted
            // envelope.
            string messageId = "urn:uuid:" + Guid.NewGuid();
            // Expires comes before UserName because DataContractSerializer reads members without
            // an Order in alphabetical order.
            string credentials = userName == null ? "" : string.Format("<Credentials xmlns=\"http://schemas.datacontract.org/2004/07/Challenge.Common\"><Expires>{0}</Expires><UserName>{1}</UserName></Credentials>",
                XmlConvert.ToString(expires, XmlDateTimeSerializationMode.RoundtripKind), userName);
            XmlDocument doc = new XmlDocument();
            // parameters must already be the operation's argument elements, e.g. <a>2</a><b>5</b>
            // for Sum.
            doc.LoadXml(string.Format("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\"><s:Header>"
                + "<a:Action s:mustUnderstand=\"1\">http://tempuri.org/IExampleService/{0}</a:Action><a:MessageID>{1}</a:MessageID><a:To s:mustUnderstand=\"1\">{2}</a:To>{3}</s:Header>"
                + "<s:Body><{0} xmlns=\"http://tempuri.org/\">{4}</{0}></s:Body></s:Envelope>", operation, messageId, ExampleAddress, credentials, parameters));

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xmlKey);
            EncryptedKey encryptedKey = new EncryptedKey();
            encryptedKey.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);
            // false selects PKCS#1 v1.5 padding instead of OAEP, matching the RSA 1.5 method URL
            // on the line above.
            encryptedKey.CipherData.CipherValue = EncryptedXml.EncryptKey(aes.Key, rsa, false);
            encryptedKey.KeyInfo.AddClause(new KeyInfoName("EncryptionKey"));

            EncryptedData encryptedData = new EncryptedData();
            encryptedData.Id = messageId;
            encryptedData.Type = EncryptedXml.XmlEncElementUrl;
            // The method declares AES-256, so the caller's Aes should hold a 256-bit key, as the
            // tests set.
            encryptedData.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
            encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
            // content false encrypts the Envelope element with its tags, and ReplaceElement then
            // makes EncryptedData the document's root.
            encryptedData.CipherData.CipherValue = new EncryptedXml().EncryptData(doc.DocumentElement, aes, false);
            EncryptedXml.ReplaceElement(doc.DocumentElement, encryptedData, false);

            MemoryStream compressed = new MemoryStream();
            // The gzip stream must be closed to write its trailer before ToArray, which still
            // works on the closed MemoryStream.
            using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
                doc.Save(gzip);
            return compressed.ToArray();
        }

        // the reply's envelope decrypted with the request's key, or null when none came back
        public static XmlDocument Send(byte[] body, Aes aes)
        {
            MemoryStream replyBytes = new MemoryStream();
            try
            {
                // No SOAPAction header here: the action sits in the a:Action header inside the
                // encrypted envelope.
                using (WebResponse response = Post(ExampleAddress, "application/soap+xml; charset=utf-8", body, null))
                    response.GetResponseStream().CopyTo(replyBytes);
            }
            catch (WebException)
            {
                // HttpWebRequest throws WebException for error statuses such as a SOAP fault and
                // for timeouts, so every refusal comes back as null.
                return null;
            }
            if (replyBytes.Length == 0)
                return null;

            // Rewind, since CopyTo left the position at the end.
            replyBytes.Position = 0;
            XmlDocument reply = new XmlDocument();
            reply.Load(new GZipStream(replyBytes, CompressionMode.Decompress));
            EncryptedData encryptedData = new EncryptedData();
            // Assumes the reply's root element is an EncryptedData element.
            encryptedData.LoadXml(reply.DocumentElement);
            EncryptedXml encryptedXml = new EncryptedXml();
            // Decrypts with the request's own key rather than anything in the reply's KeyInfo,
            // then puts the decrypted envelope in place of EncryptedData.
            encryptedXml.ReplaceData(reply.DocumentElement, encryptedXml.DecryptData(encryptedData, aes));
            return reply;
        }

        private static WebResponse Post(string address, string contentType, byte[] body, string soapAction)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            request.ContentType = contentType;
            // 20000 ms, applied to both GetRequestStream and GetResponse; running out throws
            // WebException.
            request.Timeout = 20000;
            if (soapAction != null)
                request.Headers["SOAPAction"] = soapAction;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            return request.GetResponse();
        }
    }
}
