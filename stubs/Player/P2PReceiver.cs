// Stand-in for a player's deploy receiver (see Program.cs): takes the P2PSender's manifest and files,
// stages them and commits them into a folder of its own:
//   <folder>/staging/<deploy folder>/<path>   files received and not yet committed
//   <folder>/current/<deploy folder>/<path>   the committed project
// Frames both ways: a 4-byte little-endian length and the bytes; commands are UTF-8 text.

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Player
{
    public class P2PReceiver
    {
        private class FileInfoEntry
        {
            public string folder { get; set; } = "";
            public string path { get; set; } = "";
            public long size { get; set; }
            public string hash { get; set; } = "";
        }

        private class Manifest
        {
            public bool reboot { get; set; }
            public List<string> folders { get; set; } = new List<string>();
            public List<FileInfoEntry> files { get; set; } = new List<FileInfoEntry>();
        }

        private readonly string m_id;
        private readonly TcpListener m_listener;
        private readonly string m_folder;
        private readonly TextWriter m_log;
        private readonly object m_lock = new object();
        private Manifest m_manifest = new Manifest();

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;
        public string CurrentFolder => Path.Combine(m_folder, "current");
        public string StagingFolder => Path.Combine(m_folder, "staging");

        public P2PReceiver(string id, IPAddress address, int port, string folder, TextWriter log)
        {
            m_id = id;
            m_listener = new TcpListener(address, port);
            m_folder = folder;
            m_log = TextWriter.Synchronized(log);
        }

        public void Start()
        {
            m_listener.Start();
            PlayerServer.Accept(m_listener, Serve);
        }

        private void Serve(NetworkStream stream)
        {
            ServeCommands(stream, m_lock, (word, argument) => word switch
            {
                "MANIFEST" => OnManifest(argument),
                "FILE" => OnFile(JsonSerializer.Deserialize<FileInfoEntry>(argument), ReadFrame(stream)),
                "STAGE" => OnStage(),
                "COMMIT" => OnCommit(),
                _ => "ERROR unknown command " + word,
            });
        }

        // Answers each command frame ("<word> <argument>") with handle's reply, one command at a time.
        internal static void ServeCommands(NetworkStream stream, object gate, Func<string, string, string> handle)
        {
            byte[] frame;
            while ((frame = ReadFrame(stream)) != null)
            {
                string command = Encoding.UTF8.GetString(frame);
                string word = command.Split(' ')[0];
                string argument = command.Length > word.Length ? command.Substring(word.Length + 1) : "";
                string reply;
                lock (gate)
                {
                    reply = handle(word, argument);
                }
                WriteFrame(stream, Encoding.UTF8.GetBytes(reply));
            }
        }

        private string OnManifest(string json)
        {
            m_manifest = JsonSerializer.Deserialize<Manifest>(json);
            var need = new List<int>();
            long needBytes = 0;
            for (int i = 0; i < m_manifest.files.Count; i++)
            {
                FileInfoEntry file = m_manifest.files[i];
                if (!Matches(CurrentFolder, file) && !Matches(StagingFolder, file))
                {
                    need.Add(i);
                    needBytes += file.size;
                }
            }
            Directory.CreateDirectory(m_folder);
            if (needBytes > new DriveInfo(Path.GetFullPath(m_folder)).AvailableFreeSpace)
            {
                m_log.WriteLine("Player " + m_id + " p2p: disk full");
                return "DISKFULL";
            }
            bool upToDate = need.Count == 0 && m_manifest.files.All(f => Matches(CurrentFolder, f))
                && CurrentFiles().Count() == m_manifest.files.Count;
            m_log.WriteLine("Player " + m_id + " p2p: manifest of " + m_manifest.files.Count + " files, " + need.Count + " needed");
            return "NEED " + JsonSerializer.Serialize(new { upToDate, need });
        }

        private string OnFile(FileInfoEntry file, byte[] data)
        {
            if (data == null || data.LongLength != file.size || Convert.ToHexString(SHA256.HashData(data)) != file.hash)
            {
                return "ERROR " + file.path + " arrived damaged";
            }
            string target = Place(StagingFolder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, data);
            m_log.WriteLine("Player " + m_id + " p2p: received " + file.folder + "/" + file.path);
            return "OK";
        }

        private string OnStage()
        {
            var missing = m_manifest.files.Where(f => !Matches(CurrentFolder, f) && !Matches(StagingFolder, f)).Select(f => f.path).ToList();
            if (missing.Count > 0)
            {
                return "STAGEERROR missing " + string.Join(", ", missing);
            }
            m_log.WriteLine("Player " + m_id + " p2p: staged");
            return "STAGED";
        }

        // Moves the staged files into the current project and removes current files the manifest no longer has.
        private string OnCommit()
        {
            try
            {
                foreach (FileInfoEntry file in m_manifest.files.Where(f => Matches(StagingFolder, f)))
                {
                    string target = Place(CurrentFolder, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Move(Place(StagingFolder, file), target, true);
                }
                var keep = new HashSet<string>(m_manifest.files.Select(f => Path.GetFullPath(Place(CurrentFolder, f))));
                foreach (string file in CurrentFiles().Where(f => !keep.Contains(Path.GetFullPath(f))).ToList())
                {
                    File.Delete(file);
                }
                if (Directory.Exists(StagingFolder))
                {
                    Directory.Delete(StagingFolder, true);
                }
                m_log.WriteLine("Player " + m_id + " p2p: committed" + (m_manifest.reboot ? ", reboot requested" : ""));
                return "COMMITTED";
            }
            catch (Exception e)
            {
                return "ISSUES " + e.Message;
            }
        }

        private IEnumerable<string> CurrentFiles()
        {
            return m_manifest.folders.Select(folder => Path.Combine(CurrentFolder, folder)).Where(Directory.Exists)
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories));
        }

        private static string Place(string root, FileInfoEntry file)
        {
            return Path.Combine(root, file.folder, file.path);
        }

        private static bool Matches(string root, FileInfoEntry file)
        {
            string path = Place(root, file);
            return File.Exists(path) && new FileInfo(path).Length == file.size && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) == file.hash;
        }

        internal static byte[] ReadFrame(Stream stream)
        {
            byte[] length = new byte[4];
            if (stream.ReadAtLeast(length, 4, false) < 4)
            {
                return null;
            }
            byte[] data = new byte[BitConverter.ToInt32(length, 0)];
            stream.ReadExactly(data);
            return data;
        }

        internal static void WriteFrame(Stream stream, byte[] data)
        {
            stream.Write(BitConverter.GetBytes(data.Length));
            stream.Write(data);
        }
    }
}
