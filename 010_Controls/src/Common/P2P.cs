/*
 * Manages two external point-to-point sender programs that are expected in the application folder.
 * The legacy one is configured through an INI unit list and started on demand. The advanced one is
 * configured through an XML settings file and is restarted in a background loop. The constructor
 * records which executables exist, and the advanced settings and run methods do nothing unless
 * that executable was found. Advanced_Load records a hash of the settings document;
 * Advanced_Modified and Advanced_Save rebuild the document and compare it against that hash, and a
 * save that changes it posts a reset message to the sender's window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Acquire
{
    public class P2P
    {
        // Point2Point Sender: Advanced P2P
        public static string AdvancedEXE = "P2PSender.exe";
        public static string AdvancedXML = "P2PSender.xml";
        public bool isAdvancedAvailable = false;
        // Point2Point Sender: Legacy P2P
        public static string LegacyEXE = "RDServer.exe";
        public static string LegacyINI = "RDServer.ini";
        public bool isLegacyAvailable = false;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int RegisterWindowMessage(string lpString);
        /// <summary>
        /// The advanced sender's window is located by this exact title, so the Send methods fail
        /// quietly if the title differs.
        /// </summary>
        public static string MSG_WINDOW_TITLE = "Acquire_Point2Point_Sender_MessageWindow";
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process of the
        /// session, so both programs agree on these message numbers without sharing constants.
        /// </summary>
        public static readonly int WM_ACQUIRE_P2P_SHOW = RegisterWindowMessage("WM_ACQUIRE_P2P_SHOW");
        public static readonly int WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY = RegisterWindowMessage("WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY");
        public static readonly int WM_ACQUIRE_P2P_RESET = RegisterWindowMessage("WM_ACQUIRE_P2P_RESET");
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string name, string key, string val, string filePath);
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Expected to end with a separator, because file names are appended to it directly.
        /// </summary>
        private string acquireFolder = "";
        /// <summary>
        /// Hash of the settings document taken at the last Advanced_Load or successful
        /// Advanced_Save; it is the baseline for change detection.
        /// </summary>
        private string hashString = "";
        private string settingsFile = "";
        public enum EditorDeployStatus { Deploying, Success, Error, Cancelled }
        private ChildProcessJob? runningP2PJob = null;
        /// <summary>
        /// Non-null only while Advanced_Run has a sender process started and not yet exited;
        /// Advanced_WaitForExit reads it.
        /// </summary>
        private System.Diagnostics.Process? runningP2PProcess = null;
        public int concurrentPlayers = 5;
        public int connectionsPerPlayer = 4;
        public bool sendPlayer = false;
        public int deleteAfterDays = 30;
        public bool onlyNewerPlayer = true;
        public bool backgroundStaging = false;

        public P2P(string _acquireFolder, List<string> allowedGroupNames) {
            acquireFolder = _acquireFolder;
            settingsFile = acquireFolder + AdvancedXML;
            isAdvancedAvailable = File.Exists(acquireFolder + AdvancedEXE);
            isLegacyAvailable = File.Exists(acquireFolder + LegacyEXE);
            if (allowedGroupNames != null)
                Advanced_UpdateAllowedGroups(allowedGroupNames);
        }

        /// <summary>
        /// Scans Unit_0, Unit_1, … in order, stopping at an identical entry or at the first index
        /// whose lookup returns 0 characters. For example, if Unit_0 and Unit_1 hold other players
        /// and Unit_2 is absent, the new entry is written as Unit_2. A key with an empty value also
        /// returns 0, so it is overwritten.
        /// </summary>
        public void Legacy_AddPlayer(ZenmeLio.Data.CPlayerData playerData, bool backup)
        {
            var iniFile = acquireFolder + LegacyINI;
            var newValue = Legacy_GetPlayerString(playerData, backup);
            for (int unitId = 0; ; unitId++)
            {
                StringBuilder retVal = new StringBuilder(255);
                var ret = GetPrivateProfileString("UnitList", "Unit_" + unitId, "", retVal, 255, iniFile);
                if (retVal.ToString() == newValue)
                    break; // unit already exists...
                if (ret == 0)
                {
                    // insert unit...
                    WritePrivateProfileString("UnitList", "Unit_" + unitId, newValue, iniFile);
                    break;
                }
            }
        }

        /// <summary>
        /// The backup flag switches server, port and the id shown in the label. For example, server
        /// "srv", port 8000, name "X", id 7 and project P give "srv|8000|X|Main Player (7) | |||P".
        /// </summary>
        public static string Legacy_GetPlayerString(ZenmeLio.Data.CPlayerData playerData, bool backup)
        {
            // server|port|username|displayname|location|custom1|custom2|custom3|projectID
            return (backup ? playerData.settings.backupServer : playerData.settings.server) + "|" + (backup ? playerData.settings.backupPort : playerData.settings.port).ToString() + "|" + playerData.settings.name + "|" + (backup ? "Backup Player (" + playerData.settings.backupId + ")" : "Main Player (" + playerData.settings.id + ")") + " | |||" + playerData.parentGroup.parentData.projectID;
        }

        /// <summary>
        /// The loop inside Task.Run has no exit, so this method returns to its caller at the await
        /// and never resumes. The loop starts the sender only when no mutex named P2PSender can be
        /// opened, waits for it to exit, then checks again a second later. It restarts the sender
        /// each time it ends while no such mutex exists. Any exception delays the next attempt by
        /// five seconds.
        /// </summary>
        public async void Advanced_Run(string projectGUID, string userName, int editorWindowHandle)
        {
            if (isAdvancedAvailable)
            {
                runningP2PJob = new ChildProcessJob();
                await Task.Run(() =>
                {
                    while (true) // will wait for a mutex to become available and then run
                    {
                        try
                        {
                            if (!Mutex.TryOpenExisting("P2PSender", out var existingMutex)) // other instance not running?
                            {
                                runningP2PProcess = new System.Diagnostics.Process();
                                runningP2PProcess.StartInfo.FileName = acquireFolder + AdvancedEXE;
                                // For example, handle 1234, project G and user U give "-eh 1234
                                // -pid G -un U".
                                runningP2PProcess.StartInfo.Arguments = "-eh " + editorWindowHandle + " -pid " + projectGUID + " -un " + userName;
                                runningP2PProcess.StartInfo.UseShellExecute = false;
                                runningP2PProcess.Start();
                                // The process joins the job created before the loop, and every
                                // restart is added to that same job.
                                runningP2PJob.AddProcess(runningP2PProcess);
                                runningP2PProcess.WaitForExit();
                                runningP2PProcess = null;
                            }
                            else
                            {
                                // release the handle to the other instance's mutex
                                existingMutex.Dispose();
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(5000);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Returns false without starting anything when the legacy executable is absent. The third
        /// argument passed on is true exactly when no exit callback is supplied.
        /// </summary>
        public bool Legacy_RunAndWait(string projectID, EventHandler exitCallback = null!)
        {
            if (!isLegacyAvailable) return false;
            return BraraRia.Utils.execute(acquireFolder + LegacyEXE, projectID, exitCallback == null, exitCallback);
        }

        /// <summary>
        /// Completes immediately when no sender process is currently running from Advanced_Run.
        /// </summary>
        public async Task Advanced_WaitForExit()
        {
            if(runningP2PProcess != null)
                await runningP2PProcess.WaitForExitAsync();
        }

        /// <summary>
        /// Each value falls back to the same default as its field initializer when it is missing.
        /// The hash is taken even when the file is missing or fails to load, so the baseline is the
        /// hash of whatever document was built.
        /// </summary>
        public void Advanced_Load()
        {
            hashString = "";
            if (isAdvancedAvailable)
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    if (File.Exists(settingsFile))
                    {
                        xmlDoc.Load(settingsFile);
                        XmlElement? xmlRoot = xmlDoc.DocumentElement;
                        if (xmlRoot != null)
                        {
                            concurrentPlayers = XmlHelper.GetValue(xmlRoot, "concurrentPlayers", 5);
                            connectionsPerPlayer = XmlHelper.GetValue(xmlRoot, "connectionsPerPlayer", 4);
                            sendPlayer = XmlHelper.GetValue(xmlRoot, "sendPlayer", false);
                            onlyNewerPlayer = XmlHelper.GetValue(xmlRoot, "onlyNewerPlayer", true);
                            deleteAfterDays = XmlHelper.GetValue(xmlRoot, "deleteAfterDays", 30);
                            backgroundStaging = XmlHelper.GetValue(xmlRoot, "backgroundStaging", false);
                        }
                    }
                }
                catch { }
                hashString = Crypto.XmlHash(xmlDoc);
            }
        }

        /// <summary>
        /// Runs the save logic in checking mode, which builds the document but never writes it. It
        /// returns false when the advanced sender is unavailable or an exception occurs.
        /// </summary>
        public bool Advanced_Modified()
        {
            return Advanced_Save(true);
        }

        public bool Advanced_Save(bool justChecking = false)
        {
            if(isAdvancedAvailable)
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    // The existing file is loaded first, so content this method does not set, such
                    // as the allowedGroups list, survives the save.
                    if (File.Exists(settingsFile))
                    {
                        xmlDoc.Load(settingsFile);
                    }
                    XmlElement? xmlRoot = xmlDoc.DocumentElement;
                    if (xmlRoot == null)
                    {
                        xmlRoot = xmlDoc.CreateElement("settings");
                        xmlDoc.AppendChild(xmlRoot);
                    }
                    xmlRoot.SetAttribute("concurrentPlayers", XmlConvert.ToString(concurrentPlayers));
                    xmlRoot.SetAttribute("connectionsPerPlayer", XmlConvert.ToString(connectionsPerPlayer));
                    xmlRoot.SetAttribute("sendPlayer", XmlConvert.ToString(sendPlayer));
                    xmlRoot.SetAttribute("onlyNewerPlayer", XmlConvert.ToString(onlyNewerPlayer));
                    xmlRoot.SetAttribute("deleteAfterDays", XmlConvert.ToString(deleteAfterDays));
                    xmlRoot.SetAttribute("backgroundStaging", XmlConvert.ToString(backgroundStaging));
                    string newStringHash = Crypto.XmlHash(xmlDoc);
                    // Checking mode reports whether the rebuilt document's hash differs from the
                    // baseline and skips both the write and the message.
                    if (justChecking == true)
                        return (newStringHash != hashString);
                    else
                    {
                        xmlDoc.Save(settingsFile);
                        // The reset message is posted only when the hash changed, so saving
                        // unchanged settings does not disturb a running sender.
                        if (isAdvancedAvailable && (newStringHash != hashString))
                            Advanced_SendResetMessage();
                        hashString = newStringHash;
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Rewrites only the allowedGroups element under the root: every existing child is removed
        /// and one group element is added per name. An empty list leaves the element empty, and
        /// duplicate names produce duplicate entries. It returns false when the sender is
        /// unavailable or any load or save step throws.
        /// </summary>
        public bool Advanced_UpdateAllowedGroups(List<string> allowedGroupNames)
        {
            if (isAdvancedAvailable)
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    if (File.Exists(settingsFile))
                    {
                        xmlDoc.Load(settingsFile);
                    }
                    XmlElement? xmlRoot = xmlDoc.DocumentElement;
                    if (xmlRoot == null)
                    {
                        xmlRoot = xmlDoc.CreateElement("settings");
                        xmlDoc.AppendChild(xmlRoot);
                    }
                    XmlNode? xmlAllowedGroups = xmlRoot.SelectSingleNode("allowedGroups");
                    if (xmlAllowedGroups == null)
                    {
                        xmlAllowedGroups = xmlDoc.CreateElement("allowedGroups");
                        xmlRoot.AppendChild(xmlAllowedGroups);
                    }
                    // RemoveAll clears the element's attributes as well as its children.
                    xmlAllowedGroups.RemoveAll();
                    foreach (var groupName in allowedGroupNames)
                    {
                        XmlElement xmlGroup = xmlDoc.CreateElement("group");
                        xmlAllowedGroups.AppendChild(xmlGroup);
                        xmlGroup.SetAttribute("name", groupName);
                    }
                    xmlDoc.Save(settingsFile);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the window was found and the post was attempted, whether or not the
        /// sender has handled the message yet. PostMessage queues the message and does not wait.
        /// </summary>
        public bool Advanced_SendShowMessage()
        {
            IntPtr advancedWin = FindWindow(null, MSG_WINDOW_TITLE);
            if (advancedWin != IntPtr.Zero)
            {
                PostMessage(advancedWin, WM_ACQUIRE_P2P_SHOW, (IntPtr)0, (IntPtr)0);
                return true;
            }
           return false;
        }

        /// <summary>
        /// Does nothing when no window with the sender's title exists.
        /// </summary>
        public void Advanced_SendResetMessage()
        {
            IntPtr advancedWin = FindWindow(null, MSG_WINDOW_TITLE);
            if (advancedWin != IntPtr.Zero)
                PostMessage(advancedWin, WM_ACQUIRE_P2P_RESET, (IntPtr)0, (IntPtr)0);
        }

        public void Advanced_SendStageOnlyDeployMessage()
        {
            IntPtr advancedWin = FindWindow(null, MSG_WINDOW_TITLE);
            if (advancedWin != IntPtr.Zero)
                PostMessage(advancedWin, WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY, (IntPtr)0, (IntPtr)0);
        }
    }
}
