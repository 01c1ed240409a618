/*
 * Returns the server's current time with its RSA key as XML; passing false to ToXmlString leaves
 * out the private parameters, so only the public key is sent.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using Challenge.Common;
using ValvoVo.Security.Cryptography;

namespace Challenge.Server
{
    public class ServerInfoService : IServerInfoService
    {
        public ServerInfo GetServerInfo()
        {
            return new ServerInfo()
            {
                XmlKey = Cryptographer.RsaServiceProvider.ToXmlString(false),
                DateTime = DateTime.Now
            };
        }
    }
}
