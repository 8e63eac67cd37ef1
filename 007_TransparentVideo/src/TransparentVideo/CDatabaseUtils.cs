/*
 * Static helpers for the project tools. They find the install folder from the registry, read
 * database settings from ini files, create unique project IDs, and open short-lived connections to
 * create or find projects. Every database helper starts from built-in server and user values, lets
 * the ini entries override them, and connects to the "acquire" database on port 3307. The helpers
 * need the install folder: without it, getAcquireDBCredentials returns false and the database
 * helpers do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Net.Sockets;
using Microsoft.WindowsAPICodePack.Shell;
using System.IO.Compression;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Runtime.InteropServices;

/// <summary>
/// 
/// 
///         utility class for database connector
/// 
/// </summary>
namespace GalmeVex
{
	public static class CDatabaseUtils
	{
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public static string GetDatabaseDetails()
        {
            string sqlServer = "localhost";
            string sqlUsername = "root";
            string sqlPassword = "";
            // The password is never included in the text this returns.
            return getAcquireDBCredentials(ref sqlServer, ref sqlUsername, ref sqlPassword) ? (sqlServer + " | " + sqlUsername) : "Unknown";
        }

        ////////////////////////////////////////////////////////////////////////////////
        // GENERATES UNIQUE PROJECT REFERENCES
        ////////////////////////////////////////////////////////////////////////////////
        public static string GenerateUniqueProjectID()
        {
            // Writes the 16 GUID bytes as 128 bits, then maps each 5-bit group to a character from
            // a 32-character alphabet. There are 25 full groups, plus a final 3 bits padded to
            // 0..7, giving 26 characters. For example, "00011" maps to '3', "11111" maps to 'V'
            // and a final "101" maps to '5'.
            byte[] b = Guid.NewGuid().ToByteArray();
            string bitString = "";

            foreach (var x in b)
            {
                bitString += Convert.ToString(x, 2).PadLeft(8, '0');
            }

            string HashID = "";
            string dict = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
            while (bitString.Length > 0)
            {
                string s = bitString.Substring(0, Math.Min(5, bitString.Length));
                bitString = bitString.Remove(0, Math.Min(5, bitString.Length));
                byte i = Convert.ToByte(s.PadLeft(8, '0'), 2);
                HashID += dict[i];
            }

            return HashID;
        }

        public static bool CreateDefaultProject(bool onlyIfNoProjects)
        {
            try
            {
                string sqlServer = "localhost";
                string sqlUsername = "root";
                string sqlPassword = "";
                if (getAcquireDBCredentials(ref sqlServer, ref sqlUsername, ref sqlPassword))
                {
                    var dbo = new CDatabaseConnection(sqlServer, sqlUsername, sqlPassword, "acquire", 3307);
                    if (dbo.Connect())
                    {
                        // When only an empty database should get a default project, any existing
                        // project ends the call with true.
                        if (onlyIfNoProjects)
                        {
                            if (dbo.GetProjectCount() > 0)
                            {
                                return true;
                            }
                        }


                        string topAcqF = findAcquireFolder();
                        string projectGUID = GenerateUniqueProjectID();
                        // The project's media, scripts and helpers folders all sit under the
                        // install folder in a subfolder named after the new ID.
                        string mediaRoot = topAcqF + projectGUID + "\\media\\";
                        string scriptsRoot = topAcqF + projectGUID + "\\scripts\\";
                        string helpersRoot = topAcqF + projectGUID + "\\helpers\\";
                        var projectData = dbo.CreateProject(projectGUID, "Acquire StudioDX", "Project created on " + DateTime.UtcNow.ToString("yy-MM-dd HH:mm:ss"), mediaRoot, scriptsRoot, helpersRoot);
                        string lastError = dbo.errors;

                        return projectData != null;
                    }
                }
            }
            catch
            {
            }

            // Reached when the install folder is not found, the connection fails or an exception
            // is thrown.
            return false;
        }

        public static string PathHack(string path)
        {
            // Doubles each backslash, so C:\A becomes C:\\A for use inside quoted SQL text.
            return path.Replace("\\", "\\\\");
        }

        public static ProjectData GetProject(string ID, string GUID = "")
        {
            string sqlServer = "localhost";
            string sqlUsername = "root";
            string sqlPassword = "";
            if (getAcquireDBCredentials(ref sqlServer, ref sqlUsername, ref sqlPassword))
            {
                var dbo = new CDatabaseConnection(sqlServer, sqlUsername, sqlPassword, "acquire", 3307);
                if (dbo.Connect())
                {
                    List<ProjectData> projects = new List<ProjectData>();
                    dbo.GetProjects(projects);
                    // Disconnects before the search, which runs only on the loaded list.
                    dbo.Disconnect();
                    foreach (var project in projects)
                    {
                        // An empty ID or GUID skips that test. The ID is compared as text with the
                        // stored value.
                        if ((!string.IsNullOrEmpty(ID) && project.ID == ID) || (!string.IsNullOrEmpty(GUID) && project.GUID == GUID))
                        {
                            return project;
                        }
                    }
                }
            }

            return null;
        }

        public static string findAcquireFolder()
        {
            var acquirePath = Acquire.RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\Acquire", "mainexe", "", RegistryView.Registry32);

            if (!string.IsNullOrEmpty(acquirePath))
            {
                acquirePath = Path.GetDirectoryName(acquirePath) + "\\";
            }

            return acquirePath;
        }

        public static bool getAcquireDBCredentials(ref string server, ref string user, ref string password)
        {
            string topFolder = findAcquireFolder();
 
            if (string.IsNullOrEmpty(topFolder))
            {
                return false;
            }

            // The existing values are passed as defaults, so missing keys leave them unchanged.
            // Values are cut to what fits in 255 characters.
            StringBuilder sb = new StringBuilder(255);

            // Prefer acquire_editor.ini,
            // but fall back to backward-compatible to an acquire.ini
            string acquire_editor_ini_file = topFolder + "acquire_editor.ini";
            string acquire_ini_file = topFolder + "acquire.ini";

            if (File.Exists(acquire_editor_ini_file))
            {
                string keyserver = "server";
                string keyuser = "user";
                string keypass = "pass";
                GetPrivateProfileString("database", keyserver, server, sb, 255, acquire_editor_ini_file);
                server = sb.ToString();
                GetPrivateProfileString("database", keyuser, user, sb, 255, acquire_editor_ini_file);
                user = sb.ToString();
                GetPrivateProfileString("database", keypass, password, sb, 255, acquire_editor_ini_file);
                password = sb.ToString();
            }
            else if (File.Exists(acquire_ini_file))
            {
                string keyserver = "mysqlserver";
                string keyuser = "mysqluser";
                string keypass = "mysqlpass";
                GetPrivateProfileString("settings", keyserver, server, sb, 255, acquire_ini_file);
                server = sb.ToString();
                GetPrivateProfileString("settings", keyuser, user, sb, 255, acquire_ini_file);
                user = sb.ToString();
                GetPrivateProfileString("settings", keypass, password, sb, 255, acquire_ini_file);
                password = sb.ToString();
            }

            // Returns true even when neither ini exists, in which case the inputs are left as they
            // were.
            return true;
            
        }

    }
}
