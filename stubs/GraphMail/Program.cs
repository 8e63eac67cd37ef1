// Stand-in for Microsoft Graph mail, a sign-in service that can't be had here. It issues an app token
// (client credentials) and accepts sendMail requests that bear one, keeping and logging each mail.
//
//   GraphMail <port>
//
// It listens on http://127.0.0.1:<port>/, which serves as both the sign-in and the Graph address.

namespace GraphMail
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: GraphMail <port>");
                Environment.Exit(2);
                return;
            }
            var server = new GraphMailServer(port, Console.Out);
            server.Start();
            Console.WriteLine("Graph mail stand-in listening on " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
