/*
 * Talks to a database server over one TCP socket, using a mix of newline-ended text and
 * length-prefixed binary frames. Connect must come first: it reads a banner, waits for a ": "
 * prompt, sends the username and password, checks a status code and selects the database. runQuery
 * writes a query and hands the same socket to CDatabaseResult, which reads the status-coded reply
 * before the call returns. The project methods build SQL text, run it through runQuery and copy
 * result columns into ProjectData objects. Every method shares _socket and appends failure text to
 * errors.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
/// <summary>
/// 
/// 
///											Class Abstracting Byte-Level Database Access
///											
/// 
/// </summary>
namespace GalmeVex
{
    public class CDatabaseConnection
    {
        private string _sqlServer;
        private string _sqlUsername;
        private string _sqlPassword;
        private string _sqlDatabase;
        private int _port;
        private Socket _socket;
        /// <summary>
        /// Failure messages are appended here across calls. Only the constructor resets it, so it
        /// can hold text from several earlier operations.
        /// </summary>
        public string errors = "";
        /// <summary>
        /// Sets how many demoN columns and matching zero values addDefaultPage writes.
        /// </summary>
        const int MAX_TARGETS = 32;

        /// <summary>
        /// Only stores the settings. No network traffic happens until Connect.
        /// </summary>
        public CDatabaseConnection(string sqlServer, string sqlUsername, string sqlPassword, string sqlDatabase, int port)
        {
            _sqlServer = sqlServer;
            _sqlUsername = sqlUsername;
            _sqlPassword = sqlPassword;
            _sqlDatabase = sqlDatabase;
            _port = port;
            _socket = null;
            errors = "";
        }

        public bool Connect()
        {
            try
            {
                // An existing socket is shut down first, so Connect can also be used to reconnect.
                if (_socket != null)
                {
                    Disconnect();
                }

                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                // Both timeouts are 30 seconds. A timed-out Receive or Send throws, and the catch
                // below turns that into a false return.
                _socket.ReceiveTimeout = 30000;
                _socket.SendTimeout = 30000;

                _socket.Connect(_sqlServer, _port);
                if (!_socket.Connected)
                {
                    errors += "Connect: Socket connect failed. ";
                    return false;
                }

                // The server first sends a text line ended by '\n'. It must start with the
                // expected engine name, or the connection is refused.
                string str = "";
                if (!readLnText(ref str))
                {
                    errors += "Connect: socket read name+version failed. ";
                    return false;
                }
                if (str.StartsWith("GalmeVex Engine") == false)
                {
                    errors += "Connect: DB is not GalmeVex Engine. ";
                    return false;
                }

                // The result is not checked here. If the ": " prompt never arrives, the username
                // write or the status read that follows fails instead.
                readDataUntilColonDetected();

                // The username goes as raw ASCII: a 0x05 byte, the name, then '\n'. The password
                // that follows uses writeLn's 4-byte length prefix instead.
                str = "\x05" + _sqlUsername + "\n";
                if (!writeData(Encoding.ASCII.GetBytes(str)))
                {
                    errors += "Connect: send username failed. ";
                    return false;
                }
                if (!writeLn(_sqlPassword))
                {
                    errors += "Connect: send password failed. ";
                    return false;
                }
                // getSocStatus returns 0 when a read fails, so a dropped connection is also
                // reported here as a status failure.
                if (getSocStatus() != 901)
                {
                    errors += "Connect: get status failed. ";
                    return false;
                }

                string q = "use \"" + _sqlDatabase + "\"";
                escapeString(ref q);
                // Selecting the database is the last step of the handshake. Connect returns true
                // once runQuery produces a result object.
                return runQuery(ref q) != null;
            }
            catch (Exception e)
            {
                errors += "Connect: error=" + e.Message;
            }

            return false;
        }

        /// <summary>
        /// If Connect fails, Disconnect drops any half-open socket. The messages Connect added to
        /// errors stay there.
        /// </summary>
        bool Reconnect()
        {
            if (Connect())
            {
                return true;
            }

            // Clean up from failure - but don't print errors
            Disconnect();
            return false;
        }

        /// <summary>
        /// Exceptions from shutdown or close are ignored. _socket is set to null only when both
        /// calls complete.
        /// </summary>
        public void Disconnect()
        {
            if (_socket != null)
            {
                try
                {
                    _socket.Disconnect(false);
                    _socket.Close();
                    _socket = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// If the first write fails, runQuery reconnects once and retries. Reconnecting repeats the
        /// full handshake, including selecting the database. The returned result has already read
        /// the whole reply from the socket. Null means the query could not be sent.
        /// </summary>
        CDatabaseResult runQuery(ref string query)
        {
            if (!writeLn(query))
            {
                if (!Reconnect())
                {
                    return null;
                }

                if (!writeLn(query))
                {
                    return null;
                }
            }

            return new CDatabaseResult(ref query, this);
        }

        /// <summary>
        /// Loops because Receive can return fewer bytes than asked for. For example, a 4-byte read
        /// may arrive as 3 bytes and then 1. A zero-byte receive means the peer closed, which stops
        /// the loop. Returns true only when exactly length bytes arrived. bytes is replaced by a
        /// new array even when the read fails.
        /// </summary>
        public bool readData(ref byte[] bytes, int length)
        {
            if (_socket == null)
            {
                return false;
            }

            bytes = new byte[length];
            int curPos = 0;

            while (curPos < length)
            {
                int nr = _socket.Receive(bytes, curPos, length - curPos, SocketFlags.None);
                if (nr == 0)
                {
                    break;
                }
                curPos += nr;
            }
            return curPos == length;
        }

        bool writeData(byte[] bytes)
        {
            if (_socket == null)
            {
                return false;
            }

            // Counts any send of more than zero bytes as success.
            return _socket.Send(bytes) > 0;
        }

        /// <summary>
        /// Frames a string as a 4-byte length in machine byte order followed by its ASCII bytes.
        /// For example, "abc" becomes 03 00 00 00 61 62 63. ASCII gives one byte per character, so
        /// the prefix matches the byte count.
        /// </summary>
        bool writeLn(string line)
        {
            if (_socket == null)
            {
                return false;
            }

            byte[] t = BitConverter.GetBytes(line.Length);
            if (!writeData(t))
            {
                return false;
            }

            // For an empty string only the prefix is sent. Sending an empty array would report 0
            // bytes, which writeData treats as a failure.
            if (line.Length == 0 || writeData(Encoding.ASCII.GetBytes(line)) == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads one byte at a time until '\n'. The newline is not kept. Returns false if the
        /// connection ends before a newline arrives. Used for the handshake banner.
        /// </summary>
        bool readLnText(ref string line)
        {
            if (_socket == null)
            {
                return false;
            }

            line = "";
            byte[] bytes = null;
            while (readData(ref bytes, 1) == true)
            {
                if (bytes[0] == '\n')
                {
                    return true;
                }

                line += Encoding.ASCII.GetString(bytes);
            }

            return false;
        }

        /// <summary>
        /// The reading side of writeLn: a 4-byte unsigned length, then that many bytes decoded as
        /// ASCII. A length of 0 gives an empty string without reading any further bytes.
        /// </summary>
        public bool readLn(ref string line)
        {
            byte[] bytes = null;
            if (readData(ref bytes, sizeof(UInt32)) == false)
            {
                return false;
            }

            UInt32 len = BitConverter.ToUInt32(bytes, 0);
            if (readData(ref bytes, (int)len) == false)
            {
                return false;
            }

            line = Encoding.ASCII.GetString(bytes);
            return true;
        }

        /// <summary>
        /// Discards bytes up to the first ':'. Succeeds only if the next byte is a space, so ":x"
        /// returns false.
        /// </summary>
        bool readDataUntilColonDetected()
        {
            if (_socket == null)
            {
                return false;
            }

            byte[] bytes = null;
            while (readData(ref bytes, 1) == true)
            {
                if (bytes[0] == ':')
                {
                    if (readData(ref bytes, 1) == true && bytes[0] == '\x20')
                    {
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a 2-byte status in machine byte order. Returns 0 when there is no socket or the
        /// read is short. CDatabaseResult treats 0 as a lost connection.
        /// </summary>
        public UInt16 getSocStatus()
        {
            if (_socket == null)
            {
                return 0;
            }

            byte[] bytes = null;
            if (readData(ref bytes, sizeof(UInt16)) == false)
            {
                return 0;
            }

            return BitConverter.ToUInt16(bytes, 0);
        }



        /// <summary>
        /// Builds and returns a new string in which each listed character becomes a backslash plus
        /// a code letter, and every other character is copied. For example, a"b becomes a\sb and a
        /// tab becomes \b. The ref argument is read but not reassigned.
        /// </summary>
        public static string escapeString(ref string s)
        {
            string escapedString = "";
            for (int i = 0; i < s.Length; i++)
            {
                char escapeChar;
                switch (s[i])
                {
                    case '\\': escapeChar = '\\'; break;
                    case '\n': escapeChar = 'n'; break;
                    case '\r': escapeChar = 'r'; break;
                    case '\0': escapeChar = '0'; break;
                    case '\x09': escapeChar = 'b'; break;
                    case '\x1A': escapeChar = 'z'; break;
                    case '%': escapeChar = '%'; break;
                    case '_': escapeChar = '_'; break;
                    case '\'': escapeChar = 'q'; break;
                    case '\"': escapeChar = 's'; break;
                    default: escapedString += s[i]; continue;
                }

                escapedString += '\\';
                escapedString += escapeChar;
            }

            return escapedString;
        }

        /// <summary>
        /// Reverses escapeString by walking from one backslash to the next. A backslash followed by
        /// an unknown letter is dropped together with that letter. A backslash at the very end is
        /// kept, so "a\qb\" becomes "a'b\".
        /// </summary>
        public static string unescapeString(ref string str)
        {
            string unescapedString = "";
            string leftString = str;
            int matchIdx = leftString.IndexOf('\\');
            while (matchIdx != -1 && matchIdx < leftString.Length - 1)
            {
                if (matchIdx > 0)
                {
                    unescapedString += leftString.Substring(0, matchIdx);
                }
                leftString = leftString.Substring(matchIdx + 1);

                switch (leftString[0])
                {
                    case '\\': unescapedString += '\\'; break;
                    case 'n': unescapedString += '\n'; break;
                    case 'r': unescapedString += '\r'; break;
                    case '0': unescapedString += '\0'; break;
                    case 'b': unescapedString += '\x09'; break;
                    case 'z': unescapedString += '\x1A'; break;
                    case '%': unescapedString += '%'; break;
                    case '_': unescapedString += '_'; break;
                    case 'q': unescapedString += '\''; break;
                    case 's': unescapedString += '\"'; break;
                }

                leftString = leftString.Substring(1);
                matchIdx = leftString.IndexOf('\\');
            }

            return (unescapedString + leftString);
        }

        /// <summary>
        /// Lets an escaped value be used inline where a ref argument cannot be passed.
        /// </summary>
        private static string escapeValue(string value)
        {
            return escapeString(ref value);
        }

        /// <summary>
        /// Parses the id as a long and prints it back in canonical decimal form, so "007" becomes
        /// "7". Non-numeric input is rejected before it can be added unquoted to SQL.
        /// </summary>
        private static bool formatId(string id, out string formatted)
        {
            formatted = null;
            if (!long.TryParse(id, out long value))
            {
                return false;
            }

            formatted = value.ToString();
            return true;
        }

        public bool GetProjects(List<ProjectData> projects)
        {
            projects.Clear();
            string q = "select * from projects";
            escapeString(ref q);
            var result = runQuery(ref q);
            if (result == null) return false;
            if (result.error() == false)
            {
                // do/while reads the current row before calling next, which moves the cursor to
                // the following row.
                do
                {
                    var project = new ProjectData();
                    project.name = result.resultByName("name");
                    project.mediaRoot = result.resultByName("media");
                    project.playlistRoot = result.resultByName("scripts");
                    project.helperRoot = result.resultByName("helpers");
                    project.ID = result.resultByName("id");
                    project.GUID = result.resultByName("guid");
                    project.notes = result.resultByName("notes");
                    projects.Add(project);
                }
                while (result.next());
            }
            else
            {
                errors += "GetProjects: error=" + result.lastErrorMessage();
            }
           
            // Only a non-null result reaches this line. The return value therefore means a reply
            // was parsed; a query error appears only in errors.
            return result != null;
        }

        public int GetProjectCount()
        {
            string q = "select * from projects";
            escapeString(ref q);
            var result = runQuery(ref q);
            // Counts the rows actually received. Returns 0 when the query could not be sent.
            return result == null ? 0 : result.GetRowCount();
        }

        /// <summary>
        /// Inserts a project row with fixed default settings, then reads it back by GUID. The
        /// returned ProjectData holds the stored values, including the id the database assigned. It
        /// then creates the default page and folders. On any failure it returns null and leaves a
        /// message in errors.
        /// </summary>
        public ProjectData CreateProject(string GUID, string name, string notes, string mediaRoot, string scriptsRoot, string helpersRoot)
        {
            if (string.IsNullOrEmpty(scriptsRoot))
            {
                // With no scripts root, one is placed next to the media folder. "C:\A\G\media\" is
                // trimmed to "C:\A\G\media", its parent is "C:\A\G", and the result is
                // "C:\A\G\scripts\".
                scriptsRoot = Directory.GetParent(mediaRoot.TrimEnd('\\')).FullName + "\\scripts\\";
            }

            int parentProject = 0;
            string scanSound = "";
            string acquireFolder = CDatabaseUtils.findAcquireFolder();
            // escapeString doubles each backslash, so paths are stored with "\\" in the SQL text.
            mediaRoot = escapeValue(mediaRoot);
            scriptsRoot = escapeValue(scriptsRoot);
            helpersRoot = escapeValue(helpersRoot);
            string startStr = "Default.aqs";
            // Image paths under the install gfx folder are escaped with PathHack instead, which
            // also doubles the backslashes.
            string ooStr = CDatabaseUtils.PathHack(acquireFolder + "gfx\\ooo.jpg");
            string noPageStr = CDatabaseUtils.PathHack(acquireFolder + "gfx\\RUST.jpg");
            string stillTheresStr = CDatabaseUtils.PathHack(acquireFolder + "gfx\\RUST.jpg");
            int startMode = 2;
            int noPageMode = 0;
            int stillTheresMode = 0;
            int pageNotFoundTime = 5;
            int stillTheresTime = 10;
            int transTime = 600;
            int projectSize = 0;
            int checkProjectSize = 0;
            int productWidth = 1920;
            int productHeight = 1080;
            int scanSoundAlways = 0;
            string notes2 = notes;
            string iconFile = "";
            int miscSettings = 1;

            string q = "insert into projects(parentproject,scansound,guid,name,media,scripts,helpers,startstr,ooostr,nopagestr,stilltherestr,startmode,nopagemode,stilltheremode,pagenotfoundtime,stilltheretime,transtime,projectsize,checkprojectsize,productwidth,productheight,scansoundalways,notes,iconfile,miscsettings) values(" +
                                    parentProject.ToString() + ",\"" +
                                    scanSound + "\",\"" +
                                    escapeValue(GUID) + "\",\"" +
                                    escapeValue(name) + "\",\"" +
                                    mediaRoot + "\",\"" +
                                    scriptsRoot + "\",\"" +
                                    helpersRoot + "\",\"" +
                                    startStr + "\",\"" +
                                    ooStr + "\",\"" +
                                    noPageStr + "\",\"" +
                                    stillTheresStr + "\"," +
                                    startMode.ToString() + "," +
                                    noPageMode.ToString() + "," +
                                    stillTheresMode.ToString() + "," +
                                    pageNotFoundTime.ToString() + "," +
                                    stillTheresTime.ToString() + "," +
                                    transTime.ToString() + "," +
                                    projectSize.ToString() + "," +
                                    checkProjectSize.ToString() + "," +
                                    productWidth.ToString() + "," +
                                    productHeight.ToString() + "," +
                                    scanSoundAlways.ToString() + ",\"" +
                                    escapeValue(notes2) + "\",\"" +
                                    iconFile + "\"," +
                                    miscSettings.ToString() + ")";
            escapeString(ref q);
            var result = runQuery(ref q);
            if (result == null) return null;
            if (result.error() == false)
            {
                // Reading the row back by GUID gives the id the database generated, which
                // addDefaultPage needs.
                q = "select * from projects where guid=\"" + escapeValue(GUID) + "\"";
                escapeString(ref q);
                result = runQuery(ref q);
                if (result == null) return null;
                if (result.error() == false)
                {
                    var newProjectData = new ProjectData();
                    newProjectData.name = result.resultByName("name");
                    newProjectData.mediaRoot = result.resultByName("media");
                    newProjectData.playlistRoot = result.resultByName("scripts");
                    newProjectData.helperRoot = result.resultByName("helpers");
                    newProjectData.ID = result.resultByName("id");
                    newProjectData.GUID = result.resultByName("guid");
                    newProjectData.notes = result.resultByName("notes");
                    makeProjectRequirements(newProjectData, true);
                    return newProjectData;
                }
                else
                {
                    errors += "CreateProject: Select from project error=" + result.lastErrorMessage();
                }
            }
            else
            {
                errors += "CreateProject: Insert into projects error=" + result.lastErrorMessage();
            }

            return null;
        }

        /// <summary>
        /// 
        /// 
        ///			actually create all the directories its going to need
        ///			
        /// <param name="project">project we're making requirements for</param>
        /// <param name="addPage">add a default page for the project?</param>
        public void makeProjectRequirements(ProjectData project, bool addPage)
        {
            // The default page is added before the folders are created because it needs only the
            // project id.
            if (addPage)
            {
                addDefaultPage(project);
            }

            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // exists. Any exception is swallowed, so the folders after a failing one are not
            // created.
            try
            {
                Directory.CreateDirectory(project.mediaRoot);
                Directory.CreateDirectory(project.mediaRoot + "\\Always Send\\");
                Directory.CreateDirectory(project.mediaRoot + "\\Never Send\\");
                Directory.CreateDirectory(project.helperRoot);
                Directory.CreateDirectory(project.playlistRoot);

            }
            catch
            {
            }
        }

        /// try and add a default page for a project
        public bool addDefaultPage(ProjectData projectData)
        {
            // A non-numeric id stops the method before any query is sent.
            string projectId;
            if (!formatId(projectData.ID, out projectId))
            {
                return false;
            }

            string q = "select * from products where project = " + projectId;
            escapeString(ref q);
            var result = runQuery(ref q);
            if (result == null) return false;
            // If the project already has any product row, no page is added and the call counts as
            // success.
            if (result.GetRowCount() > 0)
            {
                return true;
            }

            string title = "DefaultPage";
            q = "insert into products(approxlength,iconid,aireditorenable,title,info,background,time,width,height,transin,category,bar,signedoff,signoffby,signoffdate,project,editdate,ontimeout,creationdate,";
            // The column list and the value list must both be built from MAX_TARGETS. With 32, the
            // columns run demo1 through demo32, matched by 32 zeros in the values loop.
            for (int i = 0; i < MAX_TARGETS; i++)
            {
                q += "demo" + (i + 1).ToString() + ",";
            }
            q += "adv_onkeypress,adv_onentry,adv_onexit,adv_ontimeout,pageguides,rules,miscsettings,transtime) values(" + 10 + "," + 0 + "," + 0 + ",\"" + title + "\",\"" + "" + "\",\"" + "" + "\"," + 5000 + "," + 1920 + "," + 1080 + "," + 0 + "," + 0 + ",\"" + "" + "\"," + 0 + ",\"" + "" + "\"," + 0 + "," + projectId + "," + 0 + ",\"" + "" + "\"," + 0 + ",";
            for (int i = 0; i < MAX_TARGETS; i++)
            {
                q += System.Convert.ToInt32(0).ToString() + ",";
            }
            q += "\"" + "" + "\"," + "\"" + "" + "\"," + "\"" + "" + "\"," + "\"" + "" + "\"," + "\"" + "" + "\"," + "\"" + "" + "\"," + "\"" + "" + "\"," + 0 + ")";
            escapeString(ref q);
            result = runQuery(ref q);
            if (result == null) return false;
            if (result.error() == false)
            {
                q = "select * from products where title=\"" + title + "\"";
                escapeString(ref q);
                result = runQuery(ref q);
                if (result == null) return false;
                if (result.error() == false)
                {
                    return true;
                }
            }
            return false;
        }

        public bool DeleteProject(string projectID)
        {
            string id;
            if (!formatId(projectID, out id))
            {
                errors += "DeleteProject: invalid project id. ";
                return false;
            }

            string q = "delete from projects where id = " + id;
            escapeString(ref q);
            // A null result gives null == false, which is false, so a failure to send also returns
            // false.
            bool ret = runQuery(ref q)?.error() == false;
            q = "delete from products where project = " + id;
            escapeString(ref q);
            // Products are deleted whatever the first delete returned. The method's result
            // reflects only the project delete.
            runQuery(ref q);
            return ret;
        }

        public bool UpdateProject(ProjectData project, string name, string notes, string mediaRoot, string scriptsRoot, string helpersRoot)
        {
            if (string.IsNullOrEmpty(scriptsRoot))
            {
                scriptsRoot = Directory.GetParent(mediaRoot.TrimEnd('\\')).FullName + "\\scripts\\";
            }

            string projectId;
            if (!formatId(project.ID, out projectId))
            {
                errors += "UpdateProject: invalid project id. ";
                return false;
            }

            string q = "update projects set name=\"" + escapeValue(name) + "\", notes=\"" + escapeValue(notes) + "\", media=\"" + escapeValue(mediaRoot) + "\", scripts=\"" + escapeValue(scriptsRoot) + "\", helpers=\"" + escapeValue(helpersRoot) + "\" where id = " + projectId;
            escapeString(ref q);

            var result = runQuery(ref q);
            if (result == null) return false;
            if (result.error())
            {
                errors += "UpdateProject: error=" + result.lastErrorMessage();
            }
            else
            {
                // Only after a successful update are the unescaped arguments copied into the
                // caller's object, which is then used to create folders and, if needed, a default
                // page.
                project.name = name;
                project.notes = notes;
                project.mediaRoot = mediaRoot;
                project.playlistRoot = scriptsRoot;
                project.helperRoot = helpersRoot;
                makeProjectRequirements(project, true);
            }

            return !result.error();
        }

        /// <summary>
        /// Loads every project and returns the first one whose GUID matches exactly. Returns null
        /// when none matches or the query could not run.
        /// </summary>
        public ProjectData GetProject(string projectGUID) 
        {
            List<ProjectData> projects = new List<ProjectData>();
            if (GetProjects(projects))
            {
                foreach (var project in projects)
                {
                    if (project.GUID == projectGUID)
                    {
                        return project;
                    }
                }
            }
            
            return null;
        }

    }
}
