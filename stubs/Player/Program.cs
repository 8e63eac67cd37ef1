// Stand-in for a player's network side, a device that can't be had here. It serves the remote screen
// requests of RemoteScreen.RSClient with screenshots it draws at the asked size and quality, and takes
// the commands sent to the player's control port, logging each; given a P2P port and a folder, it also
// receives deploys from P2PSender into that folder, and given a live preview port as well, the setup
// editor's live preview (test cards and mapping XML) into it.
//
//   Player <player id> <remote screen port> <control port> [<P2P port> <folder> [<live preview port>]]
//
// The ports listen on 127.0.0.1.

using System.Net;

namespace Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[1], out int screenPort) || !int.TryParse(args[2], out int controlPort))
            {
                Console.Error.WriteLine("usage: Player <player id> <remote screen port> <control port> [<P2P port> <folder> [<live preview port>]]");
                Environment.Exit(2);
                return;
            }
            var player = new PlayerServer(args[0], IPAddress.Loopback, screenPort, controlPort, Console.Out);
            player.Start();
            Console.WriteLine("Player " + args[0] + ": remote screen on 127.0.0.1:" + player.ScreenPort + ", control on 127.0.0.1:" + player.ControlPort);
            if (args.Length >= 5)
            {
                var receiver = new P2PReceiver(args[0], IPAddress.Loopback, int.Parse(args[3]), args[4], Console.Out);
                receiver.Start();
                Console.WriteLine("Player " + args[0] + ": P2P on 127.0.0.1:" + receiver.Port + ", deploys into " + args[4]);
            }
            if (args.Length >= 6)
            {
                var preview = new LivePreviewReceiver(args[0], IPAddress.Loopback, int.Parse(args[5]), args[4], Console.Out);
                preview.Start();
                Console.WriteLine("Player " + args[0] + ": live preview on 127.0.0.1:" + preview.Port + ", test cards into " + preview.TestCardsFolder);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
