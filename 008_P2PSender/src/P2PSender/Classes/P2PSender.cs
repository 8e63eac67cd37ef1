using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalmeVex;

namespace P2P
{
    /// <summary>
    /// The deploy status that the sender reports, player by player (the main window shows it).
    /// </summary>
    public interface IDeployStatus
    {
        /// <summary>
        /// Called from thread-pool threads, for several players at once and, for one player, from
        /// each of its connections at once. Implementations must accept concurrent calls and move
        /// UI work to the UI thread.
        /// </summary>
        void QueuedCallback(P2PShared.P2PPlayer player);
        void ConnectingCallback(P2PShared.P2PPlayer player);
        void ConnectFailedCallback(P2PShared.P2PPlayer player, string message);
        void UpToDateCallback(P2PShared.P2PPlayer player, string message);
        void AllDeployCompleteCallback(bool isCommitting);
        void FileStartCallback(P2PShared.P2PPlayer player, string file);
        void FileCompleteCallback(P2PShared.P2PPlayer player, string file);
        void FileRetryCallback(P2PShared.P2PPlayer player, string file, long attempt);
        void DiskFullCallback(P2PShared.P2PPlayer player);
        void ErrorCallback(P2PShared.P2PPlayer player, string file, string message);
        void StagedCallback(P2PShared.P2PPlayer player);
        void StagingErrorCallback(P2PShared.P2PPlayer player, string message);
        void CommittingCallback(P2PShared.P2PPlayer player);
        void CompletedWithRebootCallback(P2PShared.P2PPlayer player, string message);
        void CompletedWithIssuesCallback(P2PShared.P2PPlayer player, string message);
        void ProgressCallback(P2PShared.P2PPlayer player, int pct, string text);
    }

    /// <summary>
    /// Deploys a manifest's files to the selected players over TCP (their P2P port). Frames both ways are
    /// a 4-byte little-endian length and the bytes; commands are UTF-8 text.
    ///   MANIFEST &lt;json&gt;         -> NEED {"upToDate":bool,"need":[file indexes]} | DISKFULL
    ///   FILE &lt;json file info&gt;, then a frame of the file's bytes  -> OK | ERROR &lt;message&gt;
    ///   STAGE                    -> STAGED | STAGEERROR &lt;message&gt;
    ///   COMMIT                   -> COMMITTED | ISSUES &lt;message&gt;
    /// The files a player needs are sent on up to connectionsPerPlayer connections, to at most
    /// concurrentPlayers players at a time.
    /// </summary>
    public class P2PSender
    {
        private const int CONNECT_TIMEOUT_MS = 5000;
        /// <summary>
        /// Tries per file, the first included. Only a reply other than OK is retried; an exception
        /// ends the connection.
        /// </summary>
        private const int FILE_ATTEMPTS = 3;

        private readonly IDeployStatus m_owner;
        private readonly List<P2PShared.P2PPlayer> m_players;
        private readonly int m_concurrentPlayers;
        private readonly int m_connectionsPerPlayer;
        private readonly ProjectData m_project;
        private readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        /// <summary>
        /// Continuations run asynchronously so that TrySetResult in BroadcastManifestAsync does not
        /// run the whole deploy inline before it reaches await m_run.
        /// </summary>
        private readonly TaskCompletionSource<string> m_manifest = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ConcurrentDictionary<string, long> m_sentBytes = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Every client opened is kept here so Stop can dispose them and break pending connects,
        /// reads and writes. Entries are never removed.
        /// </summary>
        private readonly ConcurrentBag<TcpClient> m_clients = new ConcurrentBag<TcpClient>();
        private Task m_run = Task.CompletedTask;

        private class NeedReply
        {
            public bool upToDate { get; set; }
            public List<int> need { get; set; } = new List<int>();
        }

        public P2PSender(IDeployStatus owner, IEnumerable<P2PShared.P2PPlayer> players, int concurrentPlayers, int connectionsPerPlayer, ProjectData project)
        {
            m_owner = owner;
            // The list is copied, but the selected flags are read only when the manifest arrives,
            // so selection changes until then still count.
            m_players = players.ToList();
            // Zero or negative counts become 1.
            m_concurrentPlayers = Math.Max(1, concurrentPlayers);
            m_connectionsPerPlayer = Math.Max(1, connectionsPerPlayer);
            m_project = project;
        }

        /// <summary>
        /// Starts the deploy; it runs once the manifest is broadcast and ends when every selected player is done.
        /// </summary>
        public Task Start(bool isCommitting)
        {
            // Call this before BroadcastManifestAsync, which awaits m_run; until this line m_run
            // is an already completed task.
            m_run = Task.Run(() => RunAsync(isCommitting));
            return m_run;
        }

        public void Stop()
        {
            m_cancel.Cancel();
            foreach (TcpClient client in m_clients)
            {
                client.Dispose();
            }
        }

        public void ResetProgress()
        {
            m_sentBytes.Clear();
        }

        public async Task BroadcastManifestAsync(string manifest)
        {
            m_manifest.TrySetResult(manifest);
            await m_run;
        }

        private async Task RunAsync(bool isCommitting)
        {
            string manifest;
            // Stop before the manifest arrives ends the run here with no callback at all.
            using (m_cancel.Token.Register(() => m_manifest.TrySetCanceled()))
            {
                try
                {
                    manifest = await m_manifest.Task;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            // Indexes in a NEED reply are positions in this list. A manifest without "files"
            // throws and faults the run.
            List<P2PShared.P2PFileInfo> files = JsonSerializer.Deserialize<List<P2PShared.P2PFileInfo>>(JsonDocument.Parse(manifest).RootElement.GetProperty("files").GetRawText());
            string acquireDir = Acquire.Utils.FindAcquireFolder(false);
            foreach (P2PShared.P2PFileInfo file in files)
            {
                file.localPath = Path.Combine(P2PShared.FolderRoot(acquireDir, m_project, file.folder), file.path);
            }
            List<P2PShared.P2PPlayer> selected = m_players.Where(p => p.selected).ToList();
            foreach (P2PShared.P2PPlayer player in selected)
            {
                m_owner.QueuedCallback(player);
            }

            var slots = new SemaphoreSlim(m_concurrentPlayers);
            await Task.WhenAll(selected.Select(async player =>
            {
                await slots.WaitAsync();
                try
                {
                    // Players still waiting when Stop is called are skipped without a callback.
                    if (!m_cancel.IsCancellationRequested)
                    {
                        await DeployAsync(player, manifest, files, isCommitting);
                    }
                }
                finally
                {
                    slots.Release();
                }
            }));
            // Reported only when not stopped, failed players included.
            if (!m_cancel.IsCancellationRequested)
            {
                m_owner.AllDeployCompleteCallback(isCommitting);
            }
        }

        private async Task DeployAsync(P2PShared.P2PPlayer player, string manifest, List<P2PShared.P2PFileInfo> files, bool isCommitting)
        {
            m_owner.ConnectingCallback(player);
            TcpClient control;
            try
            {
                control = await ConnectAsync(player);
            }
            catch (Exception e)
            {
                if (!m_cancel.IsCancellationRequested)
                {
                    m_owner.ConnectFailedCallback(player, e.Message);
                }
                return;
            }

            try
            {
                NetworkStream stream = control.GetStream();
                string reply = await RequestAsync(stream, "MANIFEST " + manifest);
                if (reply == "DISKFULL")
                {
                    m_owner.DiskFullCallback(player);
                    return;
                }
                // A reply other than "NEED <json>" reaches the deserializer whole and throws.
                NeedReply need = JsonSerializer.Deserialize<NeedReply>(Argument(reply, "NEED"));
                if (need.upToDate)
                {
                    m_owner.UpToDateCallback(player, "");
                    return;
                }

                // An index outside the file list throws here. upToDate false with no indexes sends
                // nothing and goes on to STAGE.
                await SendFilesAsync(player, control, need.need.Select(i => files[i]).ToList());

                reply = await RequestAsync(stream, "STAGE");
                if (reply != "STAGED")
                {
                    m_owner.StagingErrorCallback(player, Argument(reply, "STAGEERROR"));
                    return;
                }
                if (!isCommitting)
                {
                    m_owner.StagedCallback(player);
                    return;
                }

                m_owner.CommittingCallback(player);
                reply = await RequestAsync(stream, "COMMIT");
                if (reply != "COMMITTED")
                {
                    m_owner.CompletedWithIssuesCallback(player, Argument(reply, "ISSUES"));
                }
                else if (JsonDocument.Parse(manifest).RootElement.GetProperty("reboot").GetBoolean())
                {
                    m_owner.CompletedWithRebootCallback(player, "");
                }
                else
                {
                    m_owner.UpToDateCallback(player, "Committed");
                }
            }
            catch (Exception e)
            {
                // Any exception after connecting, in any step, is reported as a staging error
                // unless the deploy was stopped.
                if (!m_cancel.IsCancellationRequested)
                {
                    m_owner.StagingErrorCallback(player, e.Message);
                }
            }
            finally
            {
                control.Dispose();
            }
        }

        // Sends the files over the control connection and as many more as allowed, each taking the next file.
        private async Task SendFilesAsync(P2PShared.P2PPlayer player, TcpClient control, List<P2PShared.P2PFileInfo> files)
        {
            var queue = new ConcurrentQueue<P2PShared.P2PFileInfo>(files);
            // At least 1 so the percentage never divides by zero.
            long total = Math.Max(1, files.Sum(f => f.size));
            int sentFiles = 0;
            bool failed = false;
            var connections = new List<TcpClient> { control };
            // One connection per file, up to connectionsPerPlayer with the control one counted: 4
            // per player and 2 files open 1 extra. Extra connections carry only FILE frames, and a
            // failed extra connect throws before any file is sent.
            for (int i = 1; i < Math.Min(m_connectionsPerPlayer, files.Count); i++)
            {
                connections.Add(await ConnectAsync(player));
            }

            await Task.WhenAll(connections.Select(async connection =>
            {
                NetworkStream stream = connection.GetStream();
                while (queue.TryDequeue(out P2PShared.P2PFileInfo file))
                {
                    m_owner.FileStartCallback(player, file.path);
                    if (await SendFileAsync(player, stream, file))
                    {
                        // Summed over all the player's connections, e.g. 150 MB sent of 300 MB
                        // needed reports 50. Only ResetProgress clears it.
                        long sent = m_sentBytes.AddOrUpdate(player.id, file.size, (_, bytes) => bytes + file.size);
                        m_owner.FileCompleteCallback(player, file.path);
                        m_owner.ProgressCallback(player, (int)(sent * 100 / total), Interlocked.Increment(ref sentFiles) + " of " + files.Count + " files");
                    }
                    else
                    {
                        // One failed file does not stop the others; the failure is thrown once
                        // every connection is done.
                        failed = true;
                    }
                }
                if (connection != control)
                {
                    connection.Dispose();
                }
            }));
            if (failed)
            {
                throw new IOException("Not every file could be sent to the player.");
            }
        }

        private async Task<bool> SendFileAsync(P2PShared.P2PPlayer player, NetworkStream stream, P2PShared.P2PFileInfo file)
        {
            string reply = "";
            // Each attempt resends the header and the whole file, read again from disk and held in
            // memory as one frame.
            for (int attempt = 1; attempt <= FILE_ATTEMPTS; attempt++)
            {
                if (attempt > 1)
                {
                    m_owner.FileRetryCallback(player, file.path, attempt);
                }
                await WriteFrameAsync(stream, Encoding.UTF8.GetBytes("FILE " + JsonSerializer.Serialize(file)));
                await WriteFrameAsync(stream, await File.ReadAllBytesAsync(file.localPath, m_cancel.Token));
                reply = await ReadTextAsync(stream);
                if (reply == "OK")
                {
                    return true;
                }
            }
            m_owner.ErrorCallback(player, file.path, Argument(reply, "ERROR"));
            return false;
        }

        private async Task<TcpClient> ConnectAsync(P2PShared.P2PPlayer player)
        {
            var client = new TcpClient();
            // Added before connecting so Stop can dispose a client that is still connecting.
            m_clients.Add(client);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(m_cancel.Token))
            {
                timeout.CancelAfter(CONNECT_TIMEOUT_MS);
                await client.ConnectAsync(player.server, player.portP2P, timeout.Token);
            }
            return client;
        }

        private async Task<string> RequestAsync(NetworkStream stream, string command)
        {
            await WriteFrameAsync(stream, Encoding.UTF8.GetBytes(command));
            return await ReadTextAsync(stream);
        }

        private async Task WriteFrameAsync(NetworkStream stream, byte[] data)
        {
            // BitConverter uses the machine's byte order, which is little-endian on Windows, as
            // the frames need.
            await stream.WriteAsync(BitConverter.GetBytes(data.Length), m_cancel.Token);
            await stream.WriteAsync(data, m_cancel.Token);
        }

        private async Task<string> ReadTextAsync(NetworkStream stream)
        {
            byte[] length = new byte[4];
            await stream.ReadExactlyAsync(length, m_cancel.Token);
            // The length comes from the player unchecked; a negative one throws.
            byte[] data = new byte[BitConverter.ToInt32(length, 0)];
            await stream.ReadExactlyAsync(data, m_cancel.Token);
            return Encoding.UTF8.GetString(data);
        }

        // The text after "<command> ", or the whole reply when it is another one.
        private static string Argument(string reply, string command)
        {
            // ("ERROR no space", "ERROR") gives "no space"; a bare "ERROR" or any other reply
            // comes back whole.
            return reply.StartsWith(command + " ") ? reply.Substring(command.Length + 1) : reply;
        }
    }
}
