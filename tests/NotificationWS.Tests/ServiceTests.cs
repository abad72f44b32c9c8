using System;
using System.ServiceModel;
using Xunit;

namespace NotificationWS.Tests
{
    [Collection("stand-in")]
    public class ServiceTests
    {
        [Fact]
        public void ConnectivityCheckAnswersTrue()
        {
            var host = new ServiceHost(typeof(NotificationWS), new Uri("http://localhost:18080/NotificationWS.svc"));
            host.AddServiceEndpoint(typeof(INotificationWS), new BasicHttpBinding(), "");
            host.Open();
            try
            {
                var factory = new ChannelFactory<INotificationWS>(new BasicHttpBinding(), "http://localhost:18080/NotificationWS.svc");
                Assert.True(factory.CreateChannel().connectivityCheck());
                factory.Close();
            }
            finally
            {
                host.Close();
            }
        }
    }
}
