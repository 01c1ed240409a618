using System;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;

namespace Challenge.Common
{
    /// <summary>
    /// The caller's credentials, sent in the "Credentials" header of each request.
    /// </summary>
    [DataContract(Namespace = Namespace)]
    public class Credentials
    {
        public const string Namespace = "http://schemas.datacontract.org/2004/07/Challenge.Common";

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public DateTime Expires { get; set; }

        /// <exception cref="System.ServiceModel.MessageHeaderException">The message has no credentials header.</exception>
        public static Credentials FromMessageHeader(Message message)
        {
            return message.Headers.GetHeader<Credentials>("Credentials", Namespace);
        }
    }
}
