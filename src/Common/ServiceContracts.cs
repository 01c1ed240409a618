/*
 * Declares the data contract and service contracts of the server: ServerInfo carries a key string
 * and a time, and IExampleService offers sum and text operations besides it.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Challenge.Common
{
    [DataContract]
    public class ServerInfo
    {
        [DataMember]
        public string XmlKey { get; set; }

        [DataMember]
        public DateTime DateTime { get; set; }
    }

    [ServiceContract]
    public interface IServerInfoService
    {
        [OperationContract]
        ServerInfo GetServerInfo();
    }

    [ServiceContract]
    public interface IExampleService
    {
        [OperationContract]
        ServerInfo GetServerInfo();

        [OperationContract]
        int Sum(int a, int b);

        [OperationContract]
        string MultiplyText(string text, int no);
    }
}
