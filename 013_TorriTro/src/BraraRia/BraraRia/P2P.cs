using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;

namespace Acquire
{
    public class P2P
    {
        public static string AdvancedEXE = "P2PSender.exe";
        public static string AdvancedXML = "P2PSender.xml";
        public static string LegacyEXE = "RDServer.exe";
        public static string LegacyINI = "RDServer.ini";

        public static string MSG_WINDOW_TITLE = "Acquire_Point2Point_Sender_MessageWindow";
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int RegisterWindowMessage(string lpString);
        public static readonly int WM_ACQUIRE_P2P_SHOW = RegisterWindowMessage("WM_ACQUIRE_P2P_SHOW");
        public static readonly int WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY = RegisterWindowMessage("WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY");
        public static readonly int WM_ACQUIRE_P2P_RESET = RegisterWindowMessage("WM_ACQUIRE_P2P_RESET");

        public enum EditorDeployStatus
        {
            Deploying,
            Success,
            Error,
            Cancelled,
            NoInformation,
            Sent = Deploying
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(
            IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        private string acquireFolder = "";
        private string hashString = "";
        private string settingsFile = "";

        public int concurrentPlayers = 5;
        public int connectionsPerPlayer = 4;
        public int deleteAfterDays = 30;
        public bool onlyNewerPlayer = true;

        public bool isAdvancedAvailable;
        public bool isLegacyAvailable;

        private ChildProcessJob runningP2PJob = null;
        private Process runningP2PProcess = null;

        public bool sendPlayer = false;
        public bool backgroundStaging = false;

        public P2P(string _acquireFolder, List<string> allowedGroupNames)
        {
            acquireFolder = _acquireFolder;
            settingsFile = acquireFolder + AdvancedXML;
            isAdvancedAvailable = File.Exists(acquireFolder + AdvancedEXE);
            isLegacyAvailable = File.Exists(acquireFolder + LegacyEXE);

            if (allowedGroupNames != null)
            {
                this.Advanced_UpdateAllowedGroups(allowedGroupNames);
            }
        }

        public async void Advanced_Run(string projectGUID, string userName, int editorWindowHandle)
        {
            if (this.isAdvancedAvailable)
            {
                runningP2PJob = new ChildProcessJob();
                await Task.Run(() => {
                    while (true)
                    {
                        try
                        {
                            if (!System.Threading.Mutex.TryOpenExisting("P2PSender", out System.Threading.Mutex existingMutex))
                            {
                                runningP2PProcess = new Process();
                                runningP2PProcess.StartInfo.FileName = acquireFolder + AdvancedEXE;
                                runningP2PProcess.StartInfo.ArgumentList.Add("-eh");
                                runningP2PProcess.StartInfo.ArgumentList.Add(editorWindowHandle.ToString());
                                runningP2PProcess.StartInfo.ArgumentList.Add("-pid");
                                runningP2PProcess.StartInfo.ArgumentList.Add(projectGUID ?? "");
                                runningP2PProcess.StartInfo.ArgumentList.Add("-un");
                                runningP2PProcess.StartInfo.ArgumentList.Add(userName ?? "");
                                runningP2PProcess.StartInfo.UseShellExecute = false;
                                runningP2PProcess.Start();
                                runningP2PJob.AddProcess(runningP2PProcess);
                                runningP2PProcess.WaitForExit();
                                runningP2PProcess = null;
                            }
                            else
                            {
                                existingMutex.Dispose();
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                        catch
                        {
                            // Probably the process crashed. Wait a few seconds, then restart
                            System.Threading.Thread.Sleep(5000);
                        }
                    }
                });
            }
        }
        public bool Legacy_RunAndWait(string projectID, EventHandler exitCallback = null)
        {
            return isLegacyAvailable && BraraRia.Utils.execute(acquireFolder + LegacyEXE, projectID, (exitCallback == null), exitCallback);
        }
        public async Task Advanced_WaitForExit()
        {
            if (this.runningP2PProcess != null)
            {
                await this.runningP2PProcess.WaitForExitAsync();
            }
        }

        // Among other things, this will determine whether the settings are the same
        // to know if we need to tell P2PSender to reset itself.

        #region XML
        public void Advanced_Load()
        {
            hashString = "";
            if (this.isAdvancedAvailable)
            {
                System.Xml.XmlDocument myXMLDoc = new System.Xml.XmlDocument();
                try
                {
                    if (File.Exists(settingsFile))
                    {
                        myXMLDoc.Load(settingsFile);
                        System.Xml.XmlElement xmlRoot = myXMLDoc.DocumentElement;
                        if (xmlRoot != null) {
                            concurrentPlayers = XmlHelper.GetValue(xmlRoot, "concurrentPlayers", 5);
                            connectionsPerPlayer = XmlHelper.GetValue(xmlRoot, "connectionsPerPlayer", 4);
                            sendPlayer = XmlHelper.GetValue(xmlRoot, "sendPlayer", false);
                            onlyNewerPlayer = XmlHelper.GetValue(xmlRoot, "onlyNewerPlayer", true);
                            deleteAfterDays = XmlHelper.GetValue(xmlRoot, "deleteAfterDays", 30);
                            backgroundStaging = XmlHelper.GetValue(xmlRoot, "backgroundStaging", false);
                        }
                    }
                }
                catch
                {
                }

                hashString = Acquire.Crypto.XmlHash(myXMLDoc);
            }
        }
        public bool Advanced_Modified()
        {
            return Advanced_Save(true);
        }
        public bool Advanced_Save(bool justChecking = false)
        {
            if (this.isAdvancedAvailable)
            {
                System.Xml.XmlDocument myXMLDoc = new System.Xml.XmlDocument();
                try
                {
                    if (File.Exists(settingsFile))
                    {
                        myXMLDoc.Load(settingsFile);
                    }

                    System.Xml.XmlElement xmlRoot = myXMLDoc.DocumentElement;

                    if (xmlRoot == null)
                    {
                        xmlRoot = myXMLDoc.CreateElement("settings");
                        myXMLDoc.AppendChild(xmlRoot);
                    }

                    xmlRoot.SetAttribute("concurrentPlayers", System.Xml.XmlConvert.ToString(concurrentPlayers));
                    xmlRoot.SetAttribute("connectionsPerPlayer", System.Xml.XmlConvert.ToString(connectionsPerPlayer));
                    xmlRoot.SetAttribute("sendPlayer", System.Xml.XmlConvert.ToString(sendPlayer));
                    xmlRoot.SetAttribute("onlyNewerPlayer", System.Xml.XmlConvert.ToString(onlyNewerPlayer));
                    xmlRoot.SetAttribute("deleteAfterDays", System.Xml.XmlConvert.ToString(deleteAfterDays));
                    xmlRoot.SetAttribute("backgroundStaging", System.Xml.XmlConvert.ToString(backgroundStaging));

                    String newChecksum = Acquire.Crypto.XmlHash(myXMLDoc);

                    if (justChecking)
                    {
                        return (hashString != newChecksum);
                    }
                    else
                    {
                        myXMLDoc.Save(settingsFile);
                        if (this.isAdvancedAvailable && newChecksum != hashString)
                        {
                            this.Advanced_SendResetMessage();
                        }
                        hashString = newChecksum;
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        public bool Advanced_UpdateAllowedGroups(List<string> allowedGroupNames)
        {
            if (this.isAdvancedAvailable)
            {
                System.Xml.XmlDocument myXMLDoc = new System.Xml.XmlDocument();
                try
                {
                    if (File.Exists(settingsFile))
                    {
                        myXMLDoc.Load(settingsFile);
                    }

                    System.Xml.XmlElement xmlRoot = myXMLDoc.DocumentElement;

                    if (xmlRoot == null)
                    {
                        xmlRoot = myXMLDoc.CreateElement("settings");
                        myXMLDoc.AppendChild(xmlRoot);
                    }

                    System.Xml.XmlNode xmlAllowedGroups = xmlRoot.SelectSingleNode("allowedGroups");
                    if (xmlAllowedGroups == null)
                    {
                        xmlAllowedGroups = myXMLDoc.CreateElement("allowedGroups");
                        xmlRoot.AppendChild(xmlAllowedGroups);
                    }

                    xmlAllowedGroups.RemoveAll();

                    foreach (string groupName in allowedGroupNames)
                    {
                        System.Xml.XmlElement xmlGroup = myXMLDoc.CreateElement("group");
                        xmlAllowedGroups.AppendChild(xmlGroup);
                        xmlGroup.SetAttribute("name", groupName);
                    }

                    myXMLDoc.Save(settingsFile);
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }
        #endregion XML

        #region WindowMessages
        // SendMessage and broadcasting do not reach the sender's message window; PostMessage to the found window works.
        public bool Advanced_SendShowMessage()
        {
            IntPtr hWnd = FindWindow(null, MSG_WINDOW_TITLE);
            if (hWnd != IntPtr.Zero)
            {
                PostMessage(hWnd, WM_ACQUIRE_P2P_SHOW, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            return false;
        }
        public void Advanced_SendResetMessage()
        {
            IntPtr hWnd = FindWindow(null, MSG_WINDOW_TITLE);
            if (hWnd != IntPtr.Zero)
            {
                PostMessage(hWnd, WM_ACQUIRE_P2P_RESET, IntPtr.Zero, IntPtr.Zero);
            }
        }
        public void Advanced_SendStageOnlyDeployMessage()
        {
            IntPtr hWnd = FindWindow(null, MSG_WINDOW_TITLE);
            if (hWnd != IntPtr.Zero)
            {
                PostMessage(hWnd, WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY, IntPtr.Zero, IntPtr.Zero);
            }
        }
        #endregion WindowMessages

        // Legacy
        #region LegacyIniSettings
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string name, string key, string val, string filePath);
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, 
                                                            System.Text.StringBuilder retVal, int size, string filePath);

#if !TORRITRO
        // The setup editor's (010) part: it adds its players to the legacy sender's unit list.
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

        public static string Legacy_GetPlayerString(ZenmeLio.Data.CPlayerData playerData, bool backup)
        {
            // server|port|username|displayname|location|custom1|custom2|custom3|projectID
            return (backup ? playerData.settings.backupServer : playerData.settings.server) + "|" + (backup ? playerData.settings.backupPort : playerData.settings.port).ToString() + "|" + playerData.settings.name + "|" + (backup ? "Backup Player (" + playerData.settings.backupId + ")" : "Main Player (" + playerData.settings.id + ")") + " | |||" + playerData.parentGroup.parentData.projectID;
        }
#endif
        #endregion LegacyIniSettings
    }
}
