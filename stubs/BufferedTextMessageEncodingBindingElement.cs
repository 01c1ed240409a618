// Stand-in for Mono 6.8's text encoding (TextMessageEncodingBindingElement, sealed), whose buffered WriteMessage
// returns the message padded with zeros to maxMessageSize: this one writes through Mono's Stream overload.
using System.IO;
using System.Text;

namespace System.ServiceModel.Channels
{
    public class BufferedTextMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        private TextMessageEncodingBindingElement text;

        public BufferedTextMessageEncodingBindingElement(MessageVersion messageVersion, Encoding writeEncoding)
        {
            text = new TextMessageEncodingBindingElement(messageVersion, writeEncoding);
        }

        public override MessageVersion MessageVersion
        {
            get { return text.MessageVersion; }
            set { text.MessageVersion = value; }
        }

        public Encoding WriteEncoding
        {
            get { return text.WriteEncoding; }
            set { text.WriteEncoding = value; }
        }

        /// <summary>
        /// Only the version and encoding are carried over; reader quotas and pool sizes, which
        /// TextMessageEncodingBindingElement.Clone copies, go back to their defaults.
        /// </summary>
        public override BindingElement Clone()
        {
            return new BufferedTextMessageEncodingBindingElement(MessageVersion, WriteEncoding);
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new BufferedEncoderFactory(new BufferedEncoder(text.CreateMessageEncoderFactory().Encoder));
        }

        private class BufferedEncoderFactory : MessageEncoderFactory
        {
            private MessageEncoder encoder;

            public BufferedEncoderFactory(MessageEncoder encoder)
            {
                this.encoder = encoder;
            }

            public override MessageEncoder Encoder { get { return encoder; } }

            public override MessageVersion MessageVersion { get { return encoder.MessageVersion; } }
        }

        private class BufferedEncoder : MessageEncoder
        {
            private MessageEncoder inner;

            public BufferedEncoder(MessageEncoder inner)
            {
                this.inner = inner;
            }

            public override string ContentType { get { return inner.ContentType; } }

            public override string MediaType { get { return inner.MediaType; } }

            public override MessageVersion MessageVersion { get { return inner.MessageVersion; } }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                return inner.ReadMessage(buffer, bufferManager, contentType);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                return inner.ReadMessage(stream, maxSizeOfHeaders, contentType);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                inner.WriteMessage(message, stream);
            }

            /// <summary>
            /// maxMessageSize is ignored, so a larger message is still returned, where the
            /// framework's text encoder throws QuotaExceededException.
            /// </summary>
            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                MemoryStream stream = new MemoryStream();
                inner.WriteMessage(message, stream);
                int length = (int)stream.Length;
                byte[] buffer = bufferManager.TakeBuffer(messageOffset + length);
                Array.Copy(stream.GetBuffer(), 0, buffer, messageOffset, length);
                return new ArraySegment<byte>(buffer, messageOffset, length);
            }
        }
    }
}
