// Stand-in for a player's live preview service (see Program.cs): the setup editor's CLivePreviewClient
// asks which test cards it has, sends those it lacks, then sends the mapping XML after each edit.
//   <folder>/testcards/<file>   the test cards received
//   <folder>/livepreview.xml    the last mapping XML (also in Mapping)
// Frames both ways: a 4-byte little-endian length and the bytes; commands are UTF-8 text:
//   TESTCARDS -> TESTCARDS, then "\n<size> <md5> <file name>" per card; TESTCARD <size> <md5> <name> and
//   a frame of the bytes -> OK | ERROR <message>; MAPPING <xml> -> OK; PING -> PONG.

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Player
{
    public class LivePreviewReceiver
    {
        private readonly string m_id;
        private readonly TcpListener m_listener;
        private readonly string m_folder;
        private readonly TextWriter m_log;
        private readonly object m_lock = new object();

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;
        public string TestCardsFolder => Path.Combine(m_folder, "testcards");
        public string Mapping { get; private set; }

        public LivePreviewReceiver(string id, IPAddress address, int port, string folder, TextWriter log)
        {
            m_id = id;
            m_listener = new TcpListener(address, port);
            m_folder = folder;
            m_log = TextWriter.Synchronized(log);
        }

        public void Start()
        {
            Directory.CreateDirectory(TestCardsFolder);
            m_listener.Start();
            PlayerServer.Accept(m_listener, Serve);
        }

        private void Serve(NetworkStream stream)
        {
            P2PReceiver.ServeCommands(stream, m_lock, (word, argument) => word switch
            {
                "TESTCARDS" => ListTestCards(),
                "TESTCARD" => OnTestCard(argument.Split(' ', 3), P2PReceiver.ReadFrame(stream)),
                "MAPPING" => OnMapping(argument),
                "PING" => "PONG",
                _ => "ERROR unknown command " + word,
            });
        }

        private string ListTestCards()
        {
            var list = new StringBuilder("TESTCARDS");
            foreach (string file in Directory.EnumerateFiles(TestCardsFolder))
            {
                byte[] data = File.ReadAllBytes(file);
                list.Append("\n" + data.Length + " " + Convert.ToHexString(MD5.HashData(data)) + " " + Path.GetFileName(file));
            }
            return list.ToString();
        }

        // <size> <md5> <file name>, and the file's bytes.
        private string OnTestCard(string[] card, byte[] data)
        {
            string name = Path.GetFileName(card[2]);
            if (data == null || data.Length != int.Parse(card[0]) || Convert.ToHexString(MD5.HashData(data)) != card[1])
            {
                return "ERROR " + name + " arrived damaged";
            }
            File.WriteAllBytes(Path.Combine(TestCardsFolder, name), data);
            m_log.WriteLine("Player " + m_id + " live preview: received test card " + name);
            return "OK";
        }

        private string OnMapping(string xml)
        {
            File.WriteAllText(Path.Combine(m_folder, "livepreview.xml"), xml);
            Mapping = xml;
            m_log.WriteLine("Player " + m_id + " live preview: mapping of " + xml.Length + " characters");
            return "OK";
        }
    }
}
