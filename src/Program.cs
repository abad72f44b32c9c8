using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace NotificationWS
{
    /// <summary>
    /// Self-hosts NotificationWS with the endpoints of the config, and serves until the process is
    /// stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost(typeof(NotificationWS));
            host.Open();

            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
            {
                Console.WriteLine("NotificationWS listening on {0}", endpoint.Address.Uri);
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
