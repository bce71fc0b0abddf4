using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Cryptographys;
using Microsoft.Data.Sqlite;
using StandIns;
using Xunit;

namespace SMSSchedulerConsole.Tests
{
    /// <summary>
    /// One folder with a copy of the program, its .exe.config pointing at a SQL Server stand-in
    /// with a new database made from TimeCheck.sql, and a gateway stand-in that the gateway row
    /// points at.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Climbs five levels from the test binaries to the program's Debug net48 output, so the
        /// program must be built there before the tests run.
        /// </summary>
        static readonly string ProgramFolder = Path.Combine(AppContext.BaseDirectory, "../../../../../src/SMSSchedulerConsole/bin/Debug/net48");
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly string ConfigFile;
        readonly SqlServerStandIn sqlServer;
        readonly GatewayStandIn gateway;

        public ProgramRun()
        {
            foreach (string file in Directory.GetFiles(ProgramFolder))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            int sqlPort = FreePort(), gatewayPort = FreePort();
            sqlServer = new SqlServerStandIn(Path.Combine(Folder, "TimeCheck.db"), sqlPort);
            sqlServer.Start();
            gateway = new GatewayStandIn(Path.Combine(Folder, "outbox.txt"), gatewayPort);
            gateway.Start();
            string connection = Cryptography.Encrypt("Data Source=127.0.0.1," + sqlPort + ";Initial Catalog=TimeCheckV2.5;User ID=sms;Pwd=sms;", "YOUR_ENCRYPTION_KEY");
            ConfigFile = Path.Combine(Folder, "SMSSchedulerConsole.exe.config");
            File.WriteAllText(ConfigFile, "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"ConnectionString\" value=\"" + connection + "\" /></appSettings></configuration>");
            Sql("UPDATE SMSGatewayConfiguration SET ServiceUrl = @url", ("@url", "http://127.0.0.1:" + gatewayPort + "/send?to=MobileNo&text=SMSText"));
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs SQL on the stand-in's database and returns the rows it selects.
        /// </summary>
        public List<object[]> Sql(string sql, params (string Name, object Value)[] parameters)
        {
            List<(string[] Names, List<object[]> Rows)> results = sqlServer.Execute(sql, parameters.Select(parameter => new SqliteParameter(parameter.Name, parameter.Value)).ToList());
            return results.Count > 0 ? results[0].Rows : new List<object[]>();
        }

        /// <summary>
        /// Runs the program under Mono in the folder, as a user runs it.
        /// </summary>
        public void RunProgram()
        {
            // Without MONO_IOMAP, Mono would treat paths case-sensitively and not accept
            // backslashes.
            ProcessStartInfo start = new ProcessStartInfo("mono", "SMSSchedulerConsole.exe") { WorkingDirectory = Folder, RedirectStandardOutput = true };
            start.Environment["MONO_IOMAP"] = "all";
            using Process process = Process.Start(start);
            // Reading standard output to the end before waiting keeps the child from blocking on a
            // full pipe; the run must then finish within 60 seconds.
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
        }

        public string[] Outbox => File.Exists(Path.Combine(Folder, "outbox.txt")) ? File.ReadAllLines(Path.Combine(Folder, "outbox.txt")) : new string[0];

        public string LogFile => File.Exists(Path.Combine(Folder, "SMSLog", "SMSLogFile.txt")) ? File.ReadAllText(Path.Combine(Folder, "SMSLog", "SMSLogFile.txt")) : "";

        public void Dispose()
        {
            sqlServer.Dispose();
            gateway.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
