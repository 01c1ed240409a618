/*
 * A data contract for a SOAP header carrying a user name and an expiry time, read from an incoming
 * message by the element name Credentials and the namespace constant.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;

namespace Challenge.Common
{
    [DataContract(Namespace = Namespace)]
    public class Credentials
    {
        public const string Namespace = "http://schemas.datacontract.org/2004/07/Challenge.Common";

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public DateTime Expires { get; set; }

        public static Credentials FromMessageHeader(Message message)
        {
            // MessageHeaders.GetHeader throws MessageHeaderException when the message has no such
            // header.
            return message.Headers.GetHeader<Credentials>("Credentials", Namespace);
        }
    }
}
