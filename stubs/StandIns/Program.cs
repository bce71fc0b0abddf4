// Starts the two stand-ins, for SQL Server with the attendance database and for the SMS gateway,
// and keeps them running until stopped.
using System;
using System.Threading;

namespace StandIns
{
    class Program
    {
        /// <summary>
        /// Arguments, all optional: database file, outbox file, SQL Server port, gateway port.
        /// </summary>
        static void Main(string[] args)
        {
            string databaseFile = args.Length > 0 ? args[0] : "TimeCheck.db";
            string outboxFile = args.Length > 1 ? args[1] : "outbox.txt";
            int sqlPort = args.Length > 2 ? int.Parse(args[2]) : 14330;
            int gatewayPort = args.Length > 3 ? int.Parse(args[3]) : 8085;

            new SqlServerStandIn(databaseFile, sqlPort).Start();
            new GatewayStandIn(outboxFile, gatewayPort).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + sqlPort + " with " + databaseFile);
            Console.WriteLine("SMS gateway stand-in on http://127.0.0.1:" + gatewayPort + "/ writing to " + outboxFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
