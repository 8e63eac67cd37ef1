// Stand-in for a player's network side, a device that can't be had here. It serves the remote screen
// requests of RemoteScreen.RSClient with screenshots it draws at the asked size and quality; on its
// control port (TCP, and UDP broadcasts on the same number or on -u's) it takes the Advanced Editor's
// playlists and control messages, keeps its playlist, brightness, volume and playback, and reports them
// in PLAYER_STATUS messages (PlayerControl.cs); given a P2P port and a folder, it also receives deploys
// from P2PSender into that folder, and given a live preview port as well, the setup editor's live
// preview (test cards and mapping XML) into it.
//
//   Player <player id> <remote screen port> <control port> [<P2P port> <folder> [<live preview port>]] [-g <group>] [-u <UDP port>]
//
// The TCP ports listen on 127.0.0.1; the UDP port hears broadcasts and sends them on 127.255.255.255.

using System.Net;

namespace Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string group = "";
            int udpPort = 0;
            var positional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-g" && i + 1 < args.Length)
                {
                    group = args[++i];
                }
                else if (args[i] == "-u" && i + 1 < args.Length)
                {
                    udpPort = int.Parse(args[++i]);
                }
                else
                {
                    positional.Add(args[i]);
                }
            }
            args = positional.ToArray();
            if (args.Length < 3 || !int.TryParse(args[1], out int screenPort) || !int.TryParse(args[2], out int controlPort))
            {
                Console.Error.WriteLine("usage: Player <player id> <remote screen port> <control port> [<P2P port> <folder> [<live preview port>]] [-g <group>] [-u <UDP port>]");
                Environment.Exit(2);
                return;
            }
            var player = new PlayerServer(args[0], IPAddress.Loopback, screenPort, controlPort, Console.Out, group, udpPort);
            player.Start();
            Console.WriteLine("Player " + args[0] + ": remote screen on 127.0.0.1:" + player.ScreenPort + ", control on 127.0.0.1:" + player.ControlPort
                + " and UDP " + player.Control.UdpPort + ", group \"" + group + "\"");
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
