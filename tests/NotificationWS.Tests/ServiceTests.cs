/*
 * Exercises NotificationWS end to end. Each test hosts the service over BasicHttpBinding on a
 * loopback address, calls it through a WCF client channel and then reads the tables it wrote with
 * DataManager. The tests cover the connectivity check, each of the four notices, a refused token,
 * and a notice whose package id cannot be parsed. Package ids are fresh GUIDs, so rows left in the
 * shared database by earlier tests do not disturb the lookups.
 */
using System;
using System.Configuration;
using System.Data;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace NotificationWS.Tests
{
    /// <summary>
    /// Sharing the StandIn collection fixture with UtilitiesTests makes xUnit run these classes one
    /// test at a time against one database process, started before the first test.
    /// </summary>
    [Collection("stand-in")]
    public class ServiceTests
    {
        private const string Address = "http://localhost:18080/NotificationWS.svc";
        /// <summary>
        /// Read from the same configuration as the service's own check, since host and client run
        /// in the test process, so this token passes the check.
        /// </summary>
        private static readonly string Token = ConfigurationManager.AppSettings["AuthToken"];

        /// <summary>
        /// Opens the service in a ServiceHost on loopback and calls it through a client channel, on
        /// a thread of its own: Mono's ServiceHost.Open leaves a TransactionScope on its thread,
        /// and SqlClient refuses to open connections there once Close has completed it.
        /// </summary>
        private static void Call(Action<INotificationWS> call)
        {
            // Set on the worker thread and read only after Join, which orders the write before the
            // read.
            Exception error = null;
            var thread = new Thread(() =>
            {
                var host = new ServiceHost(typeof(NotificationWS), new Uri(Address));
                host.AddServiceEndpoint(typeof(INotificationWS), new BasicHttpBinding(), "");
                host.Open();
                var factory = new ChannelFactory<INotificationWS>(new BasicHttpBinding(), Address);
                try
                {
                    call(factory.CreateChannel());
                }
                catch (Exception e)
                {
                    error = e;
                }
                // Abort drops the client channel without a closing exchange; the host is then
                // closed so the next test can open the same address.
                factory.Abort();
                host.Close();
            });
            thread.Start();
            thread.Join();
            if (error != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, so an
                // assertion that fails inside call fails the test with its own message.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private static DataRow Package(Guid SipGuid)
        {
            DataRowCollection rows = new DataManager().QryExecute(
                "SELECT Status, StatusLog, SipPayout, SystemUserId FROM tb_archiva_zip WHERE SipGuid = @SipGuid",
                new[] { "@SipGuid" }, new object[] { SipGuid }, 0).Tables[0].Rows;
            // Returning null when no row exists lets a test assert that a notice recorded nothing.
            return rows.Count == 0 ? null : rows[0];
        }

        [Fact]
        public void ConnectivityCheckAnswersTrue()
        {
            Call(service => Assert.True(service.connectivityCheck()));
        }

        [Fact]
        public void EachNoticeRecordsItsStatusOnThePackage()
        {
            // The forced-rejection notice names this user, so its row must carry this id.
            Guid userId = StandIn.AddUser("DOMAIN\\archivist", "Anna");
            Guid rejected = Guid.NewGuid(), forced = Guid.NewGuid(), published = Guid.NewGuid(), submitted = Guid.NewGuid();
            // Arbitrary bytes, compared byte for byte after the round trip through varbinary.
            byte[] payout = { 0x50, 0x4B, 0x03, 0x04, 0x00, 0xFF };

            Call(service =>
            {
                // All four notices go through one host, one call after another.
                service.notifySiPRejected(Token, rejected.ToString(), new sipStatusLog { messages = new[] { "bad checksum", "no index" } });
                service.notifySiPForcedRejected(Token, forced.ToString(), "DOMAIN\\archivist");
                service.notifySiPPublished(Token, published.ToString(), payout);
                service.notifySiPSubmitted(Token, submitted.ToString(), new[] { "index.xml", "doc.pdf" });
            });

            DataRow row = Package(rejected);
            Assert.Equal(ArchivaZipStatus.Rejected, (ArchivaZipStatus)Convert.ToInt32(row["Status"]));
            Assert.Equal("bad checksum" + Environment.NewLine + "no index", row["StatusLog"]);

            row = Package(forced);
            Assert.Equal(ArchivaZipStatus.ForceRejected, (ArchivaZipStatus)Convert.ToInt32(row["Status"]));
            Assert.Equal(userId.ToString(), row["SystemUserId"].ToString());

            row = Package(published);
            Assert.Equal(ArchivaZipStatus.Published, (ArchivaZipStatus)Convert.ToInt32(row["Status"]));
            Assert.Equal(payout, row["SipPayout"]);
            // No user was named, so Notify sent Guid.Empty.
            Assert.Equal(Guid.Empty.ToString(), row["SystemUserId"].ToString());

            row = Package(submitted);
            Assert.Equal(ArchivaZipStatus.Submitted, (ArchivaZipStatus)Convert.ToInt32(row["Status"]));
            Assert.Equal("index.xml" + Environment.NewLine + "doc.pdf", row["StatusLog"]);
            // Only the published notice sends a payout; here the null was stored as DBNull.
            Assert.Equal(DBNull.Value, row["SipPayout"]);
        }

        [Fact]
        public void AWrongTokenIsRefusedAndRecordsNothing()
        {
            Guid sipGuid = Guid.NewGuid();

            // The fault comes from the token check, before any database call, so no row for
            // sipGuid exists afterwards.
            Call(service => Assert.Throws<FaultException>(() => service.notifySiPSubmitted("wrong-token", sipGuid.ToString(), new[] { "a.pdf" })));

            Assert.Null(Package(sipGuid));
        }

        [Fact]
        public void ANoticeThatCannotBeRecordedIsRefusedAndLogged()
        {
            // "not-a-guid" passes the token check but fails the Guid parse in Notify, which logs
            // the error under the operation name before raising the fault.
            Call(service => Assert.Throws<FaultException>(() => service.notifySiPPublished(Token, "not-a-guid", new byte[] { 1 })));

            Assert.NotEmpty(new DataManager().QryExecute("SELECT Description FROM tb_log_error WHERE Module = @Module",
                new[] { "@Module" }, new object[] { "notifySiPPublished" }, 0).Tables[0].Rows);
        }
    }
}
