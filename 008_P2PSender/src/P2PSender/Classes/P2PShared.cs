using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using GalmeVex;

namespace P2P
{
    /// <summary>
    /// What the sender and the players share: the players, the project's files and the manifest that
    /// describes a deploy, and the folders a deploy carries.
    /// </summary>
    public static class P2PShared
    {
        public const string WINDOW_TITLE = "Point2Point";
        public const int DEFAULT_PORT = 1967;
        public const int MAX_RECENT_LOGS = 200;

        public const float GroupCellWidth = 200;
        public const float PlayerCellWidth = 220;
        public const float CellHeight = 80;

        // The project's folder that every deploy sends, under its media root (where groups.xml is).
        public const string ALWAYS_SEND_FOLDER = "Always Send\\";

        // Subfolders of the Acquire folder that go with the player.
        public const string CODECS_FOLDER = "Codecs\\";
        public const string CHROMIUM_FOLDER = "Chromium\\";

        // The folders of a deploy, as the manifest names them.
        public const string P2P_DIR_ALWAYS_SEND = "AlwaysSend";
        public const string P2P_DIR_HELPERS = "Helpers";
        public const string P2P_DIR_CODECS = "Codecs";
        public const string P2P_DIR_CHROMIUM = "Chromium";

        public class P2PPlayer
        {
            public string name = "";
            public string id = "";
            public string server = "";
            public int portP2P = DEFAULT_PORT;
            public bool sync;
            public bool backup;
            public bool selected;

            public string type()
            {
                return backup ? "Backup" : "Main";
            }
        }

        public class P2PFileInfo
        {
            public string folder { get; set; } = "";
            public string path { get; set; } = "";
            public long size { get; set; }
            public string hash { get; set; } = "";
            public string localPath = "";   // on this machine; not sent
        }

        /// <summary>
        /// The local folder behind each folder a deploy sends.
        /// </summary>
        public static string FolderRoot(string acquireDir, ProjectData project, string folder)
        {
            switch (folder)
            {
                case P2P_DIR_ALWAYS_SEND: return project.mediaRoot + ALWAYS_SEND_FOLDER;
                case P2P_DIR_HELPERS: return project.helperRoot;
                case P2P_DIR_CODECS: return acquireDir + CODECS_FOLDER;
                case P2P_DIR_CHROMIUM: return acquireDir + CHROMIUM_FOLDER;
            }
            return "";
        }

        /// <summary>
        /// Every file of the folders, with its path inside its folder ('/' separated), size and SHA-256.
        /// </summary>
        public static List<P2PFileInfo> GetProjectFiles(string acquireDir, ProjectData project, bool sendPlayer, List<string> folders)
        {
            var files = new List<P2PFileInfo>();
            foreach (string folder in folders)
            {
                string root = FolderRoot(acquireDir, project, folder);
                if (!Directory.Exists(root))
                {
                    continue;
                }
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        files.Add(new P2PFileInfo
                        {
                            folder = folder,
                            path = Path.GetRelativePath(root, file).Replace('\\', '/'),
                            size = stream.Length,
                            hash = Convert.ToHexString(SHA256.HashData(stream)),
                            localPath = file,
                        });
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// The deploy as JSON: what to do with the files once they are there, who sent them, and the files.
        /// </summary>
        public static string MakeManifest(bool commit, bool rebootAfterCommit, int deleteAfterDays, string userName, ProjectData project,
            bool onlyNewerPlayer, List<string> folders, List<P2PFileInfo> files)
        {
            return JsonSerializer.Serialize(new
            {
                commit,
                reboot = rebootAfterCommit,
                deleteAfterDays,
                user = userName,
                project = new { id = project.ID, guid = project.GUID, name = project.name },
                onlyNewerPlayer,
                created = DateTime.UtcNow,
                folders,
                files,
            });
        }
    }
}
