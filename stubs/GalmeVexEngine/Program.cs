// Stand-in for the GalmeVex Engine database server, which can't be had. It speaks the GalmeVex protocol
// as GalmeVex.CDatabaseConnection reads it and runs each query on MariaDB through MySqlConnector.
//
//   GalmeVexEngine <port> [<MariaDB host> [<MariaDB port>]]
//
// It listens on 127.0.0.1:<port>; MariaDB defaults to 127.0.0.1:3306.

using System.Net;

namespace GalmeVexEngine
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: GalmeVexEngine <port> [<MariaDB host> [<MariaDB port>]]");
                Environment.Exit(2);
                return;
            }
            string dbHost = args.Length > 1 ? args[1] : "127.0.0.1";
            int dbPort = args.Length > 2 ? int.Parse(args[2]) : 3306;

            var server = new EngineServer(IPAddress.Loopback, port, dbHost, dbPort);
            server.Start();
            Console.WriteLine("GalmeVex Engine stand-in listening on 127.0.0.1:" + server.Port + ", MariaDB at " + dbHost + ":" + dbPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
