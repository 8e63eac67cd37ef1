using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.Sockets;
using Acquire;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using static System.Net.Mime.MediaTypeNames;

namespace GalmeVex
{
    /// <summary>
    /// Helper utility functions for database
    /// </summary>
    public static class CDatabaseUtils
    {
        /// <summary>
        /// External function to write to an Acquire editor ini file (Acquire_editor.ini)
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// External function to read an Acquire editor ini file (Acquire_editor.ini)
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="def"></param>
        /// <param name="retVal"></param>
        /// <param name="size"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Get connection detail string for database
        /// </summary>
        /// <returns>Connection detail string</returns>
        public static string GetDatabaseDetails()
        {
            string server = "";
            string user = "";
            string pass = "";
            if (getAcquireDBCredentials(ref server, ref user, ref pass))
            {
                // The password is left out of the displayed string.
                return server + " | " + user ;
            }
            return "Unknown";
        }

        /// <summary>
        /// Generate a unique ID for projects
        /// </summary>
        /// <returns>unique ID string</returns>
        public static string GenerateUniqueProjectID()
        {
            Guid guid = Guid.NewGuid();
            byte[] guidBytes = guid.ToByteArray();

            string bitsString = "";
            foreach (byte b in guidBytes)
            {
                // Each byte becomes exactly 8 bits, e.g. 5 becomes 00000101, so the bit string is
                // always 128 characters.
                bitsString += Convert.ToString(b, 2).PadLeft(8, '0');
            }

            string id = "";
            string base32Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
            while (bitsString.Length > 0)
            {
                string fiveBits = bitsString.Substring(0, Math.Min(5, bitsString.Length));
                bitsString = bitsString.Remove(0, Math.Min(5, bitsString.Length));
                // Padding to 8 bits lets Convert.ToByte parse the group. Each value is 0 to 31 and
                // indexes the 32-character alphabet.
                Byte val = Convert.ToByte(fiveBits.PadLeft(8, '0'), 2);
                id += base32Chars[val];
            }

            return id;
        }

        /// <summary>
        /// Create a default project if none exist
        /// </summary>
        /// <param name="onlyIfNoProjects">Only create if no existing projects</param>
        /// <returns>true if success</returns>
        public static bool CreateDefaultProject(bool onlyIfNoProjects)
        {
            // Any exception, including registry, file or socket errors, ends in a false return.
            try
            {
                string dbServer = "";
                string dbUser = "";
                string dbPassword = "";
                if (getAcquireDBCredentials(ref dbServer, ref dbUser, ref dbPassword))
                {
                    // Port 3307 and the "acquire" catalog are fixed here and again in GetProject
                    // below.
                    CDatabaseConnection dbConnection = new CDatabaseConnection(dbServer, dbUser, dbPassword, "acquire", 3307);

                    if (dbConnection.Connect())
                    {
                        if (onlyIfNoProjects && dbConnection.GetProjectCount() > 0)
                        {
                            return true;
                        }

                        // Create default project
                        string acquirePath = findAcquireFolder();
                        string newName = GenerateUniqueProjectID();
                        // The project folders sit under the install folder in a subfolder named
                        // after the new ID. The ID is also passed as the project GUID.
                        string newMediaRoot = acquirePath + newName + @"\media\";
                        string newScriptsRoot = acquirePath + newName + @"\scripts\";
                        string newHelpersRoot = acquirePath + newName + @"\helpers\";
                        ProjectData? projectData = dbConnection.CreateProject(newName,
                            "Acquire StudioDX", "Project created on " + DateTime.UtcNow.ToString("yy-MM-dd HH:mm:ss"), newMediaRoot, newScriptsRoot, newHelpersRoot);
                        return (projectData != null);
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// For some reason the galmevex parser requires double slashes
        /// </summary>
        /// <param name="path">path to process</param>
        /// <returns>escaped double slash path</returns>
        public static string PathHack(string path)
        {
            return path.Replace(@"\", @"\\");
        }

        /// <summary>
        /// Get database project, using either it's ID or GUID
        /// </summary>
        /// <param name="ID">Project ID</param>
        /// <param name="GUID">Project GUID (if ID is empty/null)</param>
        /// <returns>null - no project matches query, otherwise returns ProjectInfo data</returns>
        public static ProjectData? GetProject(string ID, string GUID = "")
        {
            string dbServer = "";
            string dbUser = "";
            string dbPassword = "";
            if (getAcquireDBCredentials(ref dbServer, ref dbUser, ref dbPassword))
            {
                CDatabaseConnection dbConnection = new CDatabaseConnection(dbServer, dbUser, dbPassword, "acquire", 3307);
                if (dbConnection.Connect())
                {
                    List<ProjectData> projects = new List<ProjectData>();
                    dbConnection.GetProjects(projects);
                    // The connection is closed before the search, since the whole list is already
                    // in memory.
                    dbConnection.Disconnect();
                    foreach (ProjectData projectData in projects)
                    {
                        if ((!string.IsNullOrEmpty(ID) && projectData.ID == ID) || (!string.IsNullOrEmpty(GUID) && projectData.GUID == GUID))
                        {
                            return projectData;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find path to Acquire folder from registry
        /// </summary>
        /// <returns>Acquire folder path</returns>
        public static string findAcquireFolder()
        {
            // Reads the 32-bit registry view, so the lookup matches a 32-bit install even from a
            // 64-bit process. Returns "" when the key is absent.
            string str = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\Acquire", "mainexe", "", RegistryView.Registry32);
            if (!string.IsNullOrEmpty(str))
            {
                // Remove Acquire.exe from path
                str = Path.GetDirectoryName(str) + "\\";
            }
            return str;
        }

        /// <summary>
        /// Get database connection credentils from Acquire_editor.ini file
        /// </summary>
        /// <param name="server">Server name / address</param>
        /// <param name="user">User name</param>
        /// <param name="password">User password</param>
        /// <returns>true if success</returns>
        public static bool getAcquireDBCredentials(ref string server, ref string user, ref string password)
        {
            string inifilepath = findAcquireFolder();
            if (string.IsNullOrEmpty(inifilepath))
            {
                return false;
            }

            StringBuilder sb = new StringBuilder(255);
            // The incoming values act as defaults when a key is absent. The 255-character buffer
            // truncates longer values.
            GetPrivateProfileString("database", "server", server, sb, sb.Capacity, inifilepath + @"acquire_editor.ini");
            server = sb.ToString();
            GetPrivateProfileString("database", "user", user, sb, sb.Capacity, inifilepath + @"acquire_editor.ini");
            user = sb.ToString();
            GetPrivateProfileString("database", "pass", password, sb, sb.Capacity, inifilepath + @"acquire_editor.ini");
            password = sb.ToString();

            // Returns true once the folder is found, even if the ini file or its keys are missing.
            return true;
        }
     }
}
