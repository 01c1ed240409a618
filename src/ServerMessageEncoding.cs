/*
 * Plugs encryption and compression into WCF message encoding on the server by wrapping an inner
 * encoder. The configuration element creates the binding element, which creates the factory, and
 * the factory's single ServerMessageEncoder receives the binding's compression and encryption
 * settings. Writing lets the inner encoder serialize, then encrypts through ServerCryptographer
 * and compresses. Reading decompresses, decrypts and hands the bytes to the inner encoder. The
 * stream overloads copy to or from memory and reuse the buffered path.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using Challenge.Common;

namespace Challenge.Server
{
    /// <summary>
    /// Configuration element that builds the server binding element and copies the configured
    /// settings onto it.
    /// </summary>
    public class ServerMessageEncodingElement : CommonMessageEncodingElement
    {
        protected override BindingElement CreateBindingElement()
        {
            ServerMessageEncodingBindingElement bindingElement = new ServerMessageEncodingBindingElement();
            this.ApplyConfiguration(bindingElement);
            return bindingElement;
        }

        public override Type BindingElementType { get { return typeof(ServerMessageEncodingBindingElement); } }
    }

    public class ServerMessageEncodingBindingElement : CommonMessageEncodingBindingElement
    {
        public ServerMessageEncodingBindingElement()
            : base()
        {

        }

        public ServerMessageEncodingBindingElement(MessageEncodingBindingElement messageEncoderBindingElement)
            : base(messageEncoderBindingElement)
        { 
        }

        #region IMessageEncodingBindingElement Members

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            // Wraps the inner binding element's factory. The settings are copied onto its encoder
            // only here, so changing this binding element later does not affect a factory that
            // already exists.
            ServerMessageEncoderFactory factory = new ServerMessageEncoderFactory(innerBindingElement.CreateMessageEncoderFactory());
            // The cast cannot fail, because ServerMessageEncoderFactory always creates a
            // ServerMessageEncoder.
            ServerMessageEncoder encoder = factory.Encoder as ServerMessageEncoder;
            encoder.ContentCompression = this.ContentCompression;
            encoder.ContentEncryption = this.ContentEncryption;
            return factory;
        }

        #endregion IMessageEncodingBindingElement Members

        public override BindingElement Clone()
        {
            // The copy shares the same inner binding element and carries over the three content
            // settings.
            return new ServerMessageEncodingBindingElement(this.innerBindingElement) { ContentCompression = ContentCompression, ContentEncryption = ContentEncryption, ContentEncoding = ContentEncoding };
        }
        
    }

    public class ServerMessageEncoderFactory : MessageEncoderFactory
    {
        private MessageEncoder encoder;

        public ServerMessageEncoderFactory(MessageEncoderFactory messageEncoderFactory)
        {
            if (messageEncoderFactory == null)
                throw new ArgumentNullException("messageEncoderFactory", "A valid message encoder is needed!");

            // The wrapper is built once here, so every read of Encoder returns the same instance.
            encoder = new ServerMessageEncoder(messageEncoderFactory.Encoder);
        }

        public override MessageEncoder Encoder
        {
            get { return encoder; }
        }

        public override MessageVersion MessageVersion
        {
            get { return encoder.MessageVersion; }
        }
    }


    public class ServerMessageEncoder : CommonMessageEncoder
    {
        public ServerMessageEncoder(MessageEncoder messageEncoder)
            : base(messageEncoder)
        { }

        #region Writing
        /// <summary>
        /// Writes the message with the inner encoder, then encrypts
        /// and compresses the buffer as configured.
        /// </summary>
        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            var buffer = innerEncoder.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);

            // Encryption runs on the inner encoder's plain output, before compression, and
            // ReadMessage undoes the two in reverse order. A None setting leaves the buffer
            // unencrypted.
            switch (ContentEncryption)
            {
                case ContentEncryptionType.EnvelopeWithProtocolHeaders:
                    buffer = ServerCryptographer.EncryptBuffer(buffer, bufferManager, messageOffset, "s:Envelope");
                    break;
                case ContentEncryptionType.Payload:
                    // The element name is the enum member's name, so only an element named Payload
                    // is encrypted.
                    buffer = ServerCryptographer.EncryptBuffer(buffer, bufferManager, messageOffset, ContentEncryptionType.Payload.ToString());
                    break;
            }

            // Compression works on the encrypted bytes and is given messageOffset, so the
            // transport's header room is kept.
            if (ContentCompression != ContentCompressionType.None)
                buffer = CompressBuffer(buffer, bufferManager, messageOffset);

            return buffer;
        }
        #endregion Writing

        #region Reading
        /// <summary>
        /// Read a memory buffer into a Message.
        /// </summary>
        /// <param name="buffer">An ArraySegment with a byte array and a binary message to process.</param>
        /// <param name="bufferManager">A BufferManager instance in which to return the segments's byte array when done.</param>
        /// <param name="contentType">Content type</param>
        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            if (ContentCompression != ContentCompressionType.None)
                buffer = DecompressBuffer(buffer, bufferManager);

            // Both encryption settings take the same path, because Decrypt looks for any
            // EncryptedData element, whatever element was encrypted.
            if (ContentEncryption != ContentEncryptionType.None)
                buffer = ServerCryptographer.DecryptBuffer(buffer, bufferManager);

            Message retMessage = innerEncoder.ReadMessage(buffer, bufferManager);
            // Marks this wrapper, not the inner encoder, as the message's encoder.
            retMessage.Properties.Encoder = this;
            return retMessage;
        }
        #endregion Reading

        #region Streamed
        // Mono's transports call only these overloads: they go through the buffered ones.
        private static readonly BufferManager streamBufferManager = BufferManager.CreateBufferManager(0, int.MaxValue);

        public override Message ReadMessage(System.IO.Stream stream, int maxSizeOfHeaders, string contentType)
        {
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            // The whole stream is read into memory first, because decompression and decryption
            // need a complete buffer.
            stream.CopyTo(memoryStream);
            try
            {
                // ToArray gives a fresh array sized exactly to the data, and the segment wraps it
                // from offset 0.
                return ReadMessage(new ArraySegment<byte>(memoryStream.ToArray()), streamBufferManager, contentType);
            }
            catch (Exception e)
            {
                // On Mono an exception here stops the endpoint: the refused message goes on as a fault for the dispatcher to answer.
                return Message.CreateMessage(MessageVersion, MessageFault.CreateFault(FaultCode.CreateSenderFaultCode(null), e.Message), null);
            }
        }

        public override void WriteMessage(Message message, System.IO.Stream stream)
        {
            // int.MaxValue sets no practical size limit, and offset 0 puts the message at the
            // start of the buffer.
            ArraySegment<byte> buffer = WriteMessage(message, int.MaxValue, streamBufferManager, 0);
            stream.Write(buffer.Array, buffer.Offset, buffer.Count);
            // WriteMessage took this buffer from the pool, so it is handed back once its bytes are
            // written.
            streamBufferManager.ReturnBuffer(buffer.Array);
        }
        #endregion Streamed
    }
}
