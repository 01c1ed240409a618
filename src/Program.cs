/*
 * Starts the server-info host, then hosts ExampleService until Enter is pressed. The finally block
 * closes the server-info host even if opening the example host fails.
 */
using System;
using System.ServiceModel;

namespace Challenge.Server
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                AppServer.Start();
                using (ServiceHost serviceHost = new ServiceHost(typeof(ExampleService)))
                {
                    serviceHost.Open();
                    Console.WriteLine("Server Started");
                    Console.ReadLine();
                    serviceHost.Close();
                }
            }
            finally 
            {
                AppServer.Close();
            }
            
        }
    }
}
