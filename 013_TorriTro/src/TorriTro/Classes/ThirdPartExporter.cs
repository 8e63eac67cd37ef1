/*
 * Serves group, player and playlist data to a Stream Deck integration over TCP and writes the same
 * kind of data to a JSON file for third parties. StartListener accepts connections on
 * CConfigs.exportPort and hands each one to HandleClientAsync. That handler answers
 * GET_PLAYER_DATA by first rewriting the JSON file through ExportJson, then sending the text
 * returned by thirdPartySettings.CollateExportJson. ShowDlg opens a modal dialog, and
 * HandleClientAsync updates it through the shared exportDataDlg field while it is open.
 */
using BraraRia.Configuration;
using TorriTro;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BraraRia.Classes
{
    public class ThirdPartExporter
    {
        private AdvancedEditorMainWindow owner;
        private TorriTro.ThirdParties.ThirdPartySettings thirdPartySettings;
        private TcpListener? listener;
        CGroups groups;
        Playlist.CPlaylistGroups playlistGroups;

        /// <summary>
        /// Set only while the Stream Deck dialog is open and null otherwise, which is why every use
        /// is null-checked.
        /// </summary>
        private Dialogues.ThirdPartyExportDlg_StreamDeck? exportDataDlg = null;

        public ThirdPartExporter(AdvancedEditorMainWindow _owner, TorriTro.ThirdParties.ThirdPartySettings _thirdPartySettings,
            CGroups _groups, Playlist.CPlaylistGroups _playlistGroups)
        {
            owner = _owner;
            thirdPartySettings = _thirdPartySettings;
            groups = _groups;
            playlistGroups = _playlistGroups;
            // Creates the folder for exported files under the project media root if it does not
            // exist.
            System.IO.Directory.CreateDirectory(CConfigs.projectMediaRoot + CConfigs.thirdPartFolder);
        }

        /// <summary>
        /// Runs until the listener fails or is stopped; the null check makes a second call return
        /// at once while a loop is active. StopListener makes the pending accept throw, which
        /// breaks the loop and resets listener to null so it can be started again.
        /// </summary>
        public async Task StartListener()
        {
            if(listener == null)
            {
                listener = new TcpListener(IPAddress.Any, CConfigs.exportPort);
                listener.Start();
                while(true)
                {
                    try
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        // Not awaited, so several clients can be served at once and an exception
                        // in one handler does not end the accept loop.
                        _ = HandleClientAsync(client); // Fire and forget, handle client asynchronously
                    }
                    catch(Exception)
                    {
                        break;
                    }
                }
                listener = null;
            }
        }

        public void StopListener()
        {
            if(listener != null)
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// The request is a 2-byte little-endian length followed by UTF-8 text. The reply is the
        /// raw JSON with no length header, and the stream is disposed when the handler ends.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client)
        {
            using(NetworkStream stream = client.GetStream())
            {
                byte[] buffer2 = new byte[2];
                if(await stream.ReadAsync(buffer2, 0, buffer2.Length) == 2)
                {
                    // For example, a header of 0x10, 0x00 announces a 16-byte command.
                    int bytesToReceive = buffer2[1] << 8 | buffer2[0];
                    byte[] buffer = new byte[bytesToReceive];

                    // A single read; only the bytes it returned are decoded.
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                    string commandStr = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    // The command is the text before the first colon, so GET_PLAYER_DATA:abc gives
                    // GET_PLAYER_DATA, and text with no colon is used whole. Any other command
                    // gets no reply.
                    string parsedCommand = commandStr.Split(':')[0];
                    if(parsedCommand == "GET_PLAYER_DATA")
                    {
                        if(exportDataDlg != null)
                            exportDataDlg.SetGettingData();

                        // The JSON file is rewritten first; the reply text is then collated by the
                        // settings.
                        ExportJson(CConfigs.ThirdPartyId.idStreamDeck);

                        string strJson = thirdPartySettings.CollateExportJson(CConfigs.ThirdPartyId.idStreamDeck);
                        if (!string.IsNullOrEmpty(strJson))
                        {
                            int timeStart = System.Environment.TickCount;
                            byte[] responseBytes = Encoding.UTF8.GetBytes(strJson);
                            await stream.WriteAsync(responseBytes, 0, responseBytes.Length);

                            if(exportDataDlg != null)
                            {
                                // With the dialog open, the sent state appears no sooner than 2 s
                                // after the write began: if writing took 300 ms, it waits another
                                // 1700 ms.
                                int timeContact = System.Environment.TickCount - timeStart;
                                if(timeContact < 2000)
                                    await Task.Delay(2000 - timeContact);
                            }

                            if(exportDataDlg != null)
                                exportDataDlg.SetDataSent();

                            owner.Log(Logger.LOG_GENERIC_INFO, "Data was exported to Stream Deck by " + owner.user.name);
                        }
                        else
                        {
                            if(exportDataDlg != null)
                                exportDataDlg.SetDataSendFailed();

                            owner.Log(Logger.LOG_GENERIC_INFO, "Failed to export data to Stream Deck at this time.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the Stream Deck id opens a dialog. ShowDialog blocks until the dialog closes, and
        /// the Closed handler clears exportDataDlg so later requests stop updating a closed window.
        /// </summary>
        public void ShowDlg(CConfigs.ThirdPartyId id)
        {
            if(id == CConfigs.ThirdPartyId.idStreamDeck)
            {
                exportDataDlg = new Dialogues.ThirdPartyExportDlg_StreamDeck(owner);
                exportDataDlg.Owner = System.Windows.Application.Current.MainWindow;
                exportDataDlg.Closed += (s, e) =>
                {
                    exportDataDlg = null;
                };
                exportDataDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Writes the file for thirdParty, or deletes it when that party has no data access. Groups
        /// are filtered by group name. Playlists are matched to a group by name with the test
        /// playlist skipped, so a group with no playlist group gets an empty playlists array. Ports
        /// are written as stored, so a negative value, which TCP treats as the default port,
        /// appears unchanged.
        /// </summary>
        public void ExportJson(CConfigs.ThirdPartyId thirdParty)
        {
            // 3rd Party file
            string fileName = CConfigs.GetThirdPartyJsonFile(thirdParty);

            // The file is deleted and unregistered only if it exists.
            if (!thirdPartySettings.AllowedDataAccess(thirdParty))
            {
                // 3rd party not selected
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                    thirdPartySettings.RemoveExportFile(fileName);
                }
                return;
            }

            // List of groups
            JsonArray groupArray = new JsonArray();
            foreach (CGroup group in groups)
            {
                // Only export groups/players to this 3P if selected
                if (thirdPartySettings.AllowedDataAccess(thirdParty, group.name))
                {
                    // List of players per group
                    JsonArray playerArray = new JsonArray();
                    foreach (CGroupPlayer player in group)
                    {
                        JsonObject playerObject = new JsonObject
                        {
                            { "name", player.name },
                            { "id", player.id },
                            { "server", player.server },
                            { "port", player.port },
                            { "backupId", player.backupId },
                            { "backupServer", player.backupServer },
                            { "backupPort", player.backupPort },
                            { "sync", player.sync }
                        };

                        playerArray.Add(playerObject);
                    }

                    // List of playlists per group
                    JsonArray playlistArray = new JsonArray();
                    Playlist.CPlaylistGroup? pg = playlistGroups.PlaylistGroup(group.name);
                    if (pg != null)
                    {
                        foreach (Playlist.CPlaylist playlist in pg)
                        {
                            // Only export nameed playlist, ignore hidden RV/Test playlist (for now)
                            if (playlist.name != Shared.CShared.TestPlaylistName)
                            {
                                JsonObject playlistObject = new JsonObject
                                {
                                    { "name", playlist.name }
                                };

                                playlistArray.Add(playlistObject);
                            }
                        }
                    }

                    // Generate group object
                    JsonObject groupObject = new JsonObject
                    {
                        { "name", group.name },
                        { "players", playerArray },
                        { "playlists", playlistArray }
                    };

                    groupArray.Add(groupObject);
                }
            }


            // Generate JSON structure
            var root = new JsonObject
                {
                    { "name", CConfigs.projectName },
                    { "tcp", groups.tcpMode },
                    { "groups", groupArray },
                    { "notes", "Generated by " + Process.GetCurrentProcess().ProcessName + " v" + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion + " on " + DateTime.Now.ToString("dd MMMM yyyy")}
                 };

            // Indented output. The notes entry holds the process name, the file version and
            // today's date as day, full month name and four-digit year.
            var options = new JsonSerializerOptions { WriteIndented = true };
            string jsonString = root.ToJsonString(options);

            // Export JSON data
            if (!string.IsNullOrEmpty(jsonString))
            {
                // Overwrites any previous export and registers the file with the settings.
                File.WriteAllText(fileName, jsonString);
                thirdPartySettings.AddExportFile(fileName);
            }
        }

    }
}
