using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NotificationWS.Tests
{
    /// <summary>
    /// Starts stubs/sqlserver/sqlserver.py, the stand-in for SQL Server, with a fresh in-memory
    /// database on the port of the tests' ConnectString, and stops it after the last test.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process process;

        public StandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs/sqlserver/sqlserver.py")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            string port = new SqlConnectionStringBuilder(Utilities.GetConnectionString()).DataSource.Split(',')[1];
            process = Process.Start(new ProcessStartInfo("python3", "stubs/sqlserver/sqlserver.py --port " + port)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });

            // The stand-in prints one line once it listens.
            if (process.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start on port " + port);
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>
        /// Adds a user through DataManager.QryExecute, with parameters, and returns its id.
        /// </summary>
        public static Guid AddUser(string DomainName, string FirstName)
        {
            Guid SystemUserId = Guid.NewGuid();
            new DataManager().QryExecute(
                "INSERT INTO tb_systemuser (SystemUserId, DomainName, FirstName, Email) " +
                "VALUES (@SystemUserId, @DomainName, @FirstName, 'user@example.org')",
                new[] { "@SystemUserId", "@DomainName", "@FirstName" }, new object[] { SystemUserId, DomainName, FirstName }, 0);
            return SystemUserId;
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
