/*
 * Runs xUnit tests against the server process, started once per test class by ServerFixture, which
 * also fetches the server's public key. Each Call builds a request under a fresh 256-bit AES key,
 * by default for user Jordan with credentials that expire in five minutes, and returns the
 * operation's result text or null when the server refused it. The tests cover the key handout,
 * plain calls, role checks, expired or missing credentials and replayed requests, plus one
 * in-process check of the server encoder's buffer layout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel.Channels;
using System.Text;
using Challenge.Common;
using System.Xml;
using Xunit;

namespace Challenge.Server.Tests
{
    /// <summary>Starts Challenge.Server.exe as its users do, under Mono, and stops it with Enter.</summary>
    public class ServerFixture : IDisposable
    {
        private Process server;

        public ServerFixture()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Challenge.Server.exe"));
            start.UseShellExecute = false;
            // Standard input is redirected so Dispose can send the Enter that stops the server,
            // and output so the constructor can wait for its first line.
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            // ReadLine blocks until the server prints; any other first line fails the fixture and
            // so every test in the class.
            Assert.Equal("Server Started", server.StandardOutput.ReadLine());
            // GetElementsByTagName matches the qualified name, so this depends on the serializer
            // writing the d4p1 prefix.
            XmlKey = ChallengeClient.GetServerInfo().GetElementsByTagName("d4p1:XmlKey")[0].InnerText;
        }

        public string XmlKey { get; private set; }

        public void Dispose()
        {
            server.StandardInput.WriteLine();
            // Gives the server 30 seconds to exit after Enter before killing it.
            if (!server.WaitForExit(30000))
                server.Kill();
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        private ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        private string Call(string operation, string parameters, string userName = "Jordan", int expiresInMinutes = 5)
        {
            // A new Aes object per call, so each request and its reply use their own key.
            Aes aes = new AesCryptoServiceProvider { KeySize = 256 };
            XmlDocument reply = ChallengeClient.Send(ChallengeClient.CreateRequest(server.XmlKey, aes, operation, parameters, userName, DateTime.Now.AddMinutes(expiresInMinutes)), aes);
            // WCF names the reply element after the operation plus Result, e.g. SumResult; null
            // means Send got no usable reply.
            return reply == null ? null : reply.GetElementsByTagName(operation + "Result")[0].InnerText;
        }

        [Fact]
        public void ServerInfoServiceHandsOutPublicKeyAndTime()
        {
            XmlDocument reply = ChallengeClient.GetServerInfo();
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(reply.GetElementsByTagName("d4p1:XmlKey")[0].InnerText);
            // Only the public half of the server's RSA key may be handed out.
            Assert.True(rsa.PublicOnly);
            DateTime serverTime = XmlConvert.ToDateTime(reply.GetElementsByTagName("d4p1:DateTime")[0].InnerText, XmlDateTimeSerializationMode.Local);
            // Server and tests share a machine, so the server's time must lie in the last minute
            // and not after now.
            Assert.InRange(serverTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void MultiplyTextRepeatsText()
        {
            Assert.Equal("ababab", Call("MultiplyText", "<text>ab</text><no>3</no>"));
        }

        [Fact]
        public void ReplyIsWrittenAtTheMessageOffset()
        {
            // a reply without a Payload element is written unencrypted
            MessageEncoder encoder = new ServerMessageEncodingBindingElement { ContentEncryption = ContentEncryptionType.Payload }.CreateMessageEncoderFactory().Encoder;
            // A message offset of 4 means the segment starts at index 4; the check reads only
            // Count bytes from there, so the text must end exactly at the envelope's close.
            ArraySegment<byte> reply = encoder.WriteMessage(Message.CreateMessage(encoder.MessageVersion, "Reply"), int.MaxValue, BufferManager.CreateBufferManager(0, int.MaxValue), 4);
            Assert.EndsWith("</s:Envelope>", Encoding.UTF8.GetString(reply.Array, reply.Offset, reply.Count));
        }

        [Fact]
        public void ExampleServiceReturnsItsServerInfo()
        {
            // the service's own ServerInfo: no key, no time set
            Assert.Equal("0001-01-01T00:00:00", Call("GetServerInfo", ""));
        }

        [Fact]
        public void SumIsForAdminsOnly()
        {
            Assert.Equal("7", Call("Sum", "<a>2</a><b>5</b>"));
            // Alex is refused Sum but may still call MultiplyText, so the refusal is per
            // operation, not a rejection of the user.
            Assert.Null(Call("Sum", "<a>2</a><b>5</b>", "Alex"));
            Assert.Equal("abab", Call("MultiplyText", "<text>ab</text><no>2</no>", "Alex"));
        }

        [Fact]
        public void ExpiredOrMissingCredentialsAreRefused()
        {
            // Credentials that expired a minute ago and a request with no credentials header are
            // both refused, while a valid call right after still succeeds.
            Assert.Null(Call("MultiplyText", "<text>ab</text><no>2</no>", "Jordan", -1));
            Assert.Null(Call("MultiplyText", "<text>ab</text><no>2</no>", null));
            Assert.Equal("abab", Call("MultiplyText", "<text>ab</text><no>2</no>"));
        }

        [Fact]
        public void ReplayedRequestIsRefused()
        {
            Aes aes = new AesCryptoServiceProvider { KeySize = 256 };
            byte[] request = ChallengeClient.CreateRequest(server.XmlKey, aes, "MultiplyText", "<text>ab</text><no>2</no>", "Jordan", DateTime.Now.AddMinutes(5));
            Assert.NotNull(ChallengeClient.Send(request, aes));
            // The identical bytes sent a second time are refused, and a freshly built request with
            // a new key and message id still works.
            Assert.Null(ChallengeClient.Send(request, aes));
            Assert.Equal("abab", Call("MultiplyText", "<text>ab</text><no>2</no>"));
        }
    }
}
