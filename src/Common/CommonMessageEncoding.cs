/*
 * Provides the shared base for custom WCF message encoders that wrap an ordinary inner encoder and
 * add optional gzip compression and encryption settings. The configuration element reads the
 * contentEncryption and contentCompression attributes and copies them onto the binding element in
 * ApplyConfiguration. The binding element wraps an inner MessageEncodingBindingElement, by default
 * a buffered SOAP 1.2 text encoder, and forwards its version and character encoding. The encoder
 * wraps an inner MessageEncoder, reports that encoder's content type and version, and gives
 * derived encoders static helpers that gzip or un-gzip a buffer into a fresh buffer from the
 * BufferManager.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Text;

namespace Challenge.Common
{
    /// <summary>
    /// Selects which part of a message is encrypted; this file only stores the choice, and the
    /// configuration attribute defaults it to None.
    /// </summary>
    public enum ContentEncryptionType
    {
        None,
        EnvelopeWithProtocolHeaders,
        Payload
    }

    /// <summary>
    /// Only gzip is offered besides no compression, and CompressBuffer and DecompressBuffer below
    /// implement that case.
    /// </summary>
    public enum ContentCompressionType
    {
        None,
        GZip
    }

    public abstract class CommonMessageEncodingElement : BindingElementExtensionElement
    {
        /// <summary>
        /// When the attribute is absent from the configuration the getter returns None, so
        /// compression and encryption are off unless asked for.
        /// </summary>
        [ConfigurationProperty("contentEncryption", DefaultValue = ContentEncryptionType.None)]
        public ContentEncryptionType ContentEncryption
        {
            get { return (ContentEncryptionType)base["contentEncryption"]; }
            set { base["contentEncryption"] = value; }
        }

        [ConfigurationProperty("contentCompression", DefaultValue = ContentCompressionType.None)]
        public ContentCompressionType ContentCompression
        {
            get { return (ContentCompressionType)base["contentCompression"]; }
            set { base["contentCompression"] = value; }
        }

        public override void ApplyConfiguration(BindingElement bindingElement)
        {
            base.ApplyConfiguration(bindingElement);
            // The cast assumes the binding element created for this extension derives from
            // CommonMessageEncodingBindingElement; any other type throws InvalidCastException
            // here.
            CommonMessageEncodingBindingElement element = (CommonMessageEncodingBindingElement)bindingElement;
            element.ContentEncryption = ContentEncryption;
            element.ContentCompression = ContentCompression;
        }
    }

    public abstract class CommonMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        /// <summary>
        /// The wrapped encoding element; MessageVersion and ContentEncoding read and write straight
        /// through to it.
        /// </summary>
        protected MessageEncodingBindingElement innerBindingElement;

        /// <summary>
        /// The default inner encoder writes SOAP 1.2 with WS-Addressing 1.0 in UTF-8.
        /// </summary>
        protected CommonMessageEncodingBindingElement()
            : this(new BufferedTextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8))
        {
        }

        protected CommonMessageEncodingBindingElement(MessageEncodingBindingElement messageEncoderBindingElement)
        {
            innerBindingElement = messageEncoderBindingElement;
        }

        /// <summary>
        /// Plain values set by CommonMessageEncodingElement.ApplyConfiguration; they are not passed
        /// on to the inner element.
        /// </summary>
        public ContentCompressionType ContentCompression { get; set; }

        public ContentEncryptionType ContentEncryption { get; set; }

        /// <summary>The character encoding of the inner text encoder.</summary>
        public Encoding ContentEncoding
        {
            // Throws InvalidCastException when the inner element given to the second constructor
            // is not a BufferedTextMessageEncodingBindingElement.
            get { return ((BufferedTextMessageEncodingBindingElement)innerBindingElement).WriteEncoding; }
            set { ((BufferedTextMessageEncodingBindingElement)innerBindingElement).WriteEncoding = value; }
        }

        public override MessageVersion MessageVersion
        {
            get { return innerBindingElement.MessageVersion; }
            set { innerBindingElement.MessageVersion = value; }
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // A transport element looks the message encoding element up in BindingParameters, so
            // adding this element first makes the transport use this encoder instead of its
            // default one.
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }
    }

    public abstract class CommonMessageEncoder : MessageEncoder
    {
        /// <summary>
        /// Set once by the constructor and never null after it.
        /// </summary>
        protected MessageEncoder innerEncoder;

        protected CommonMessageEncoder(MessageEncoder messageEncoder)
        {
            if (messageEncoder == null)
                throw new ArgumentNullException("messageEncoder", "A valid message encoder is needed!");

            innerEncoder = messageEncoder;
        }

        public ContentCompressionType ContentCompression { get; set; }

        public ContentEncryptionType ContentEncryption { get; set; }

        /// <summary>
        /// Content and media type stay those of the inner encoder, even when the bytes sent are
        /// gzipped.
        /// </summary>
        public override string ContentType { get { return innerEncoder.ContentType; } }

        public override string MediaType { get { return innerEncoder.MediaType; } }

        public override MessageVersion MessageVersion { get { return innerEncoder.MessageVersion; } }

        /// <summary>
        /// Compresses the buffer into a new one from the buffer manager, leaving messageOffset bytes before it.
        /// </summary>
        protected static ArraySegment<byte> CompressBuffer(ArraySegment<byte> buffer, BufferManager bufferManager, int messageOffset)
        {
            MemoryStream memoryStream = new MemoryStream();
            // leaveOpen is true so memoryStream stays readable after the GZipStream is disposed,
            // and that disposal writes the gzip trailer; reading before the using block ends would
            // give truncated data.
            using (GZipStream gzStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                gzStream.Write(buffer.Array, buffer.Offset, buffer.Count);

            return Rebuffer(memoryStream, buffer, bufferManager, messageOffset);
        }

        protected static ArraySegment<byte> DecompressBuffer(ArraySegment<byte> buffer, BufferManager bufferManager)
        {
            MemoryStream memoryStream = new MemoryStream();
            // The input segment is read in place, not copied, and the whole decompressed message
            // is held in memory.
            using (GZipStream gzStream = new GZipStream(new MemoryStream(buffer.Array, buffer.Offset, buffer.Count), CompressionMode.Decompress))
                gzStream.CopyTo(memoryStream);

            // No offset is needed on the read side, so the decompressed bytes start at index 0.
            return Rebuffer(memoryStream, buffer, bufferManager, 0);
        }

        private static ArraySegment<byte> Rebuffer(MemoryStream memoryStream, ArraySegment<byte> buffer, BufferManager bufferManager, int messageOffset)
        {
            int length = (int)memoryStream.Length;
            // TakeBuffer can hand back a larger array than asked for; e.g. 1000 compressed bytes
            // with offset 4 take at least 1004 bytes and fill indexes 4 to 1003.
            byte[] bufferManagerBuffer = bufferManager.TakeBuffer(length + messageOffset);
            // GetBuffer returns the stream's internal array, which can be longer than its Length,
            // so only length bytes are copied.
            Array.Copy(memoryStream.GetBuffer(), 0, bufferManagerBuffer, messageOffset, length);
            // The input array goes back to the manager here, so callers must not touch the old
            // segment afterwards, and it must have come from the same BufferManager.
            bufferManager.ReturnBuffer(buffer.Array);
            return new ArraySegment<byte>(bufferManagerBuffer, messageOffset, length);
        }
    }
}
