/*
 * Starts SqlServer.exe under mono with a free loopback port and a temporary database file, waits
 * for its first line of output, then runs the Errors_t.sql schema over the connection string it
 * exposes. Dispose kills the process, waits for it to end and deletes the file.
 * SqlServerCollection makes xUnit build one instance for the whole "SqlServer" collection.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SoltaDor.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port with a new database that holds
    /// the Errors_t schema, and stops it afterwards.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process server;
        private readonly string database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");

        public SqlServerFixture()
        {
            int port = FreeLoopbackPort();

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + database + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the server writes its first line, so the schema is not sent before the
            // server accepts connections.
            server.StandardOutput.ReadLine();
            ConnectionString = "Server=127.0.0.1," + port + ";User ID=test;Password=test";

            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Errors_t.sql"));
            DBHelper.ExecuteCommand(c => c.ExecuteNonQuery(), ConnectionString, schema, CommandType.Text);
        }

        public string ConnectionString { get; private set; }

        internal static int FreeLoopbackPort()
        {
            // Port 0 lets the operating system pick a free port, and the listener is stopped at
            // once so the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Kill();
            // Waiting for the process to exit before deleting lets it release the database file.
            server.WaitForExit();
            File.Delete(database);
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
