using Acquire;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace GalmeVex
{
    /// <summary>
    /// Project data class
    /// </summary>
    public class ProjectData
    {
        public string name = "";
        public string mediaRoot = "";
        public string playlistRoot="";
        public string helperRoot="";
        public string ID = "";
        public string GUID = "";
        public string notes = "";
    }

    /// <summary>
    /// Class to manage client-side connections to the GalmeVex Engine network service
    /// </summary>
    public class CDatabaseConnection
    {
        public string errors = "";

        /// <summary>
        /// SQL server connection parameters
        /// </summary>
        private string _sqlServer;
        private string _sqlUsername;
        private string _sqlPassword;
        private string _sqlDatabase;
        private int _port;

        /// <summary>
        /// Current connection (or null if not connected)
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Maximum number of target products (on which remote / button / shortcuts can be pressed)
        /// </summary>
        private const int MAX_TARGETS=32;

        /// <summary>
        /// Construct with server connection parameters
        /// </summary>
        /// <param name="sqlServer">SQL server address</param>
        /// <param name="sqlUsername">SQL server database username</param>
        /// <param name="sqlPassword">SQL server database password</param>
        /// <param name="sqlDatabase">SQL server database catalog name</param>
        /// <param name="port">SQL Galmevex service server TCP port number (default 3307)</param>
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

        //-----------------------------------------------------------------

        /// <summary>
        /// Connect to DB service
        /// </summary>
        /// <returns>true if success</returns>
        public bool Connect()
        {
            try
            {
                // Any earlier socket is dropped first, so a second Connect starts a fresh
                // handshake.
                if (_socket!=null)
                {
                    Disconnect();
                }
                _socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
                // Both timeouts are 30 seconds. A stalled server makes Receive or Send throw, and
                // that lands in the catch below.
                _socket.ReceiveTimeout = 30000;
                _socket.SendTimeout = 30000;
                _socket.Connect(_sqlServer, _port);
                if (!_socket.Connected)
                {
                    errors += "Connect: Socket connect failed. ";
                    return false;
                }
                // The handshake must run in this order: greeting line, skip to the ": " prompt,
                // username, password, status, then database selection.
                string str = "";
                if (!readLnText(ref str))
                {
                    errors += "Connect: socket read name+version failed. ";
                    return false;
                }
                if (!str.StartsWith("GalmeVex Engine"))
                {
                    errors += "Connect: DB is not GalmeVex Engine. ";
                    return false;
                }
                readDataUntilColonDetected();
                // The username goes out as raw ASCII with a leading 0x05 byte and a trailing
                // newline. It has no length prefix, unlike the password sent by writeLn.
                str = "\u0005" + this._sqlUsername + "\n";
                if (!writeData(Encoding.ASCII.GetBytes(str)))
                {
                    errors += "Connect: send username failed. ";
                    return false;
                }
                if (!writeLn(this._sqlPassword))
                {
                    errors += "Connect: send password failed. ";
                    return false;
                }
                // Any status other than 901 after the password counts as a failed login.
                if (getSocStatus() != 901)
                {
                    errors += "Connect: get status failed. ";
                    return false;
                }
                string query = "use \"" + this._sqlDatabase+"\"";
                escapeString(ref query);
                CDatabaseResult dbRes = runQuery(ref query);
                // The connection only counts as usable once the database selection query returns a
                // result object.
                return (dbRes != null);
            }
            catch (Exception e)
            {
                errors += "Connect: error=" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reconnect to Galmevex service
        /// </summary>
        /// <returns>true if success</returns>
        private bool Reconnect()
        {
            // On failure the socket is released, so later writes return false at once instead of
            // using a broken connection.
            if (Connect())
            {
                return true;
            }
            Disconnect();
            return false;
        }

        /// <summary>
        /// Disconnect from Galmevex service
        /// </summary>
        public void Disconnect()
        {
            if (this._socket != null)
            {
                // Errors while closing are ignored, since the connection is being discarded
                // anyway.
                try
                {
                    this._socket.Disconnect(false);
                    this._socket.Close();
                    this._socket = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Run query on DB
        /// </summary>
        /// <param name="query">Query</param>
        /// <returns>Query results - null if failed to run</returns>
        private CDatabaseResult? runQuery(ref string query)
        {
            // Attempt to write it
            if (!writeLn(query) )
            {
                // Socket failure? Connection issue?
                if (!Reconnect() || !writeLn(query) )
                {
                    // Attempt to reconnect failed, quit
                    return null;
                }
            }
            // Existing connection OK
            CDatabaseResult dbRes = new CDatabaseResult(ref query, this);
            return dbRes;
        }

        //-----------------------------------------------------------------
        // Writing and reading Galmevex protocol objects
        //-----------------------------------------------------------------

        /// <summary>
        /// Read fixed length data from the server
        /// </summary>
        /// <param name="bytes">Data</param>
        /// <param name="length">Length expected</param>
        /// <returns>true if success</returns>
        public bool readData(ref byte[] bytes, int length)
        {
            if (this._socket == null)
            {
                return false;
            }
            // Receive may return fewer bytes than asked for, so this loops until the full length
            // arrives. A zero-byte read means the peer closed, and the method returns false.
            bytes = new byte[length];
            int start=0;
            while (start < length)
            {
                int read = this._socket.Receive(bytes, start, length - start, SocketFlags.None);
                if (read == 0)
                {
                    break;
                }
                start += read;
            }
            return start == length;
        }

        /// <summary>
        /// Write data to server
        /// </summary>
        /// <param name="bytes">Data</param>
        /// <returns>true if success</returns>
        private bool writeData(byte[] bytes)
        {
            if (this._socket == null)
            {
                return false;
            }
            try
            {
                // A partial send still counts as success here, because only a return of zero or an
                // exception is treated as failure.
                return this._socket.Send(bytes) > 0;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Write a line to the server
        /// </summary>
        /// <param name="line">Line of text to write</param>
        /// <returns>true if success</returns>
        private bool writeLn(string line)
        {
            if (this._socket == null)
            {
                return false;
            }
            // Every protocol string is sent with a 4-byte length prefix in host byte order, then
            // the ASCII text. For example, "abc" becomes 03 00 00 00 61 62 63 on a little-endian
            // host.
            byte[] bytes = BitConverter.GetBytes(line.Length);
            if (!writeData(bytes))
            {
                return false;
            }
            // An empty string sends only the zero length prefix.
            if (line.Length > 0)
            {
                return writeData(Encoding.ASCII.GetBytes(line));
            }
            return true;
        }

        /// <summary>
        /// Read a line from the server
        /// </summary>
        /// <param name="line">Line read</param>
        /// <returns>true of success</returns>
        private bool readLnText(ref string line)
        {
            if (this._socket == null)
            {
                return false;
            }
            line = "";
            byte[]? tmp = null;
            // Reads one byte at a time up to LF (10). The LF is not included, but any CR before it
            // is kept. Returns false if the stream ends before an LF arrives.
            while (readData(ref tmp, 1))
            {
                if (tmp[0] == 10)
                {
                    return true;
                }
                line += Encoding.ASCII.GetString(tmp);
            }
            return false;
        }

        /// <summary>
        /// Read an acquire protocol line from the server
        /// </summary>
        /// <param name="line">Line read</param>
        /// <returns>true if success</returns>
        public bool readLn(ref string line)
        {
            byte[]? bytes = null;
            if (!readData(ref bytes, 4))
            {
                return false;
            }
            // Replies use the same framing as writeLn: a 4-byte length in host byte order, then
            // that many ASCII bytes. A length of zero yields an empty line.
            uint length = BitConverter.ToUInt32(bytes, 0);
            byte[] data = [];
            if (!readData(ref data, (int)length))
            {
                return false;
            }
            line = Encoding.ASCII.GetString(data);
            return true;
        }

        /// <summary>
        /// Read server data until we see ": "
        /// </summary>
        /// <returns>true if success</returns>
        private bool readDataUntilColonDetected()
        {
            if (this._socket == null)
            {
                return false;
            }
            
            byte[]? buffer = null;
            // Bytes before the first ':' are discarded. Success also requires the very next byte
            // to be a space (32).
            while (readData(ref buffer, 1))
            {
                byte fromData = buffer[0];
                if (fromData == 58)
                {
                    return readData(ref buffer, 1) && buffer[0] == 32;
                }
            }
            return false;
        }

        /// <summary>
        /// Get server/command status value
        /// </summary>
        /// <returns>status value</returns>
        public UInt16 getSocStatus()
        {
            if (this._socket == null)
            {
                return 0;
            }
            byte[]? bytes = null;
            if (!readData(ref bytes, 2))
            {
                return 0;
            }
            return BitConverter.ToUInt16(bytes, 0);
        }

        //-----------------------------------------------------------------
        // String escaping (i.e. for SQL query strings)
        //-----------------------------------------------------------------

        /// <summary>
        /// Escape a string like PHP's mysql_real_escape_string
        /// </summary>
        /// <param name="s">String to escape</param>
        /// <returns>Escaped version</returns>
        public static string escapeString(ref string s)
        {
            string str = "";
            for (int index = 0; index < s.Length; index++)
            {
                char ch;
                char ch2 = s[index];
                switch (ch2)
                {
                    case '\r':
                        ch = 'r';
                        break;
                    case '\n':
                        ch = 'n';
                        break;
                    case '\\':
                        ch = '\\';
                        break;
                    case '\0':
                        ch = '0';
                        break;
                    case '\t':
                        ch = 'b';
                        break;
                    case '\x001A':
                        ch = 'z';
                        break;
                    case '%':
                        ch = '%';
                        break;
                    case '_':
                        ch = '_';
                        break;
                    case '\'':
                        ch = 'q';
                        break;
                    case '"':
                        ch = 's';
                        break;
                    default:
                        str = $"{str}{ch2}";
                        continue;
                }
                str += "\\";
                str = $"{str}{ch}";
            }
            return str;
        }

        /// <summary>
        /// Unescape a string
        /// </summary>
        /// <param name="str"></param>
        /// <returns>Unescaped string</returns>
        public static string unescapeString(ref string str)
        {
            string text = "";
            string text2 = str;
            // After each escape the loop strips the escape letter from the remaining text, so the
            // next search starts just past it.
            for (int num = text2.IndexOf("\\"); num != -1 && num < text2.Length - 1; text2 = text2.Substring(1), num = text2.IndexOf("\\"))
            {
                if (num > 0)
                {
                    text += text2.Substring(0, num);
                }
                text2 = text2.Substring(num + 1);
                switch (text2[0])
                {
                    case '\\':
                        text += "\\";
                        break;
                    case 'n':
                        text += "\n";
                        break;
                    case 'r':
                        text += "\r";
                        break;
                    case '0':
                        text += "\0";
                        break;
                    case 'b':
                        text += "\t";
                        break;
                    case 'z':
                        text += "\x001A";
                        break;
                    case '%':
                        text += "%";
                        break;
                    case '_':
                        text += "_";
                        break;
                    case ('s'):
                        text += "\"";
                        break;
                    case 'q':
                        text += "'";
                        break;
                }
            }
            return text + text2;
        }

        //-----------------------------------------------------------------
        // Project management
        //-----------------------------------------------------------------

        /// <summary>
        /// Get list available projects
        /// </summary>
        /// <param name="projects">Project list</param>
        /// <returns>true if success</returns>
        public bool GetProjects(List<ProjectData> projects)
        {
            // The list is cleared first, so on failure the caller gets an empty list rather than
            // stale entries.
            projects.Clear();
            string query = "select * from projects";
            escapeString(ref query);
            CDatabaseResult dbRes = runQuery(ref query);
            if (dbRes == null)
            {
                return false;
            }
            if (!dbRes.error())
            { 
                // Rows are read starting from the current row, which is row 0 on a new result, and
                // next() advances until it runs past the end.
                if (dbRes.GetRowCount() > 0) do
                {
                    ProjectData pd = new ProjectData();

                    pd.name = dbRes.resultByName("name");
                    pd.mediaRoot = dbRes.resultByName("media");
                    pd.playlistRoot = dbRes.resultByName("scripts");
                    pd.helperRoot = dbRes.resultByName("helpers");
                    pd.ID = dbRes.resultByName("id");
                    pd.GUID = dbRes.resultByName("guid");
                    pd.notes = dbRes.resultByName("notes");

                    projects.Add(pd);
                }
                while (dbRes.next()==true);
            }
            else
            {
                errors += "GetProjects: error=" + dbRes.lastErrorMessage();
            }
            return (dbRes != null);   
        }

        /// <summary>
        /// Get number of projects on server
        /// </summary>
        /// <returns>Project count</returns>
        public int GetProjectCount()
        {
            // This counts rows by fetching the whole projects table.
            string query = "select * from projects";
            escapeString(ref query);
            CDatabaseResult dbRes = runQuery(ref query); 
            return dbRes != null ? dbRes.GetRowCount() : 0;
        }

        /// <summary>
        /// Create a project on the server
        /// </summary>
        /// <param name="GUID">Project guid</param>
        /// <param name="name">Project name</param>
        /// <param name="notes">Project notes</param>
        /// <param name="mediaRoot">Media root folder</param>
        /// <param name="scriptsRoot">Playlist scripts folder</param>
        /// <param name="helpersRoot">Helpers folder</param>
        /// <returns>Returns null if fails else created project</returns>
        public ProjectData? CreateProject(string GUID, string name, string notes,
                                          string mediaRoot, string scriptsRoot, string helpersRoot)
        {
            // An empty scripts folder becomes a "scripts" sibling of the media folder, e.g.
            // C:\P\media\ gives C:\P\scripts\. The media path must have a parent directory, or the
            // null-forgiving access throws.
            if (string.IsNullOrEmpty(scriptsRoot))
            {
                // Maintain behaviour prior to scriptsRoot being added by making scripts folder a subfolder of the media root
                scriptsRoot = Directory.GetParent(mediaRoot.TrimEnd('\\'))!.FullName + "\\scripts\\";
            }

            int parentID = 0;
            string scanSound = "";
            string acquirePath = CDatabaseUtils.findAcquireFolder();
            // Paths are stored with doubled backslashes, so these values go into the query already
            // converted.
            mediaRoot = CDatabaseUtils.PathHack(mediaRoot);
            scriptsRoot = CDatabaseUtils.PathHack(scriptsRoot);
            helpersRoot = CDatabaseUtils.PathHack(helpersRoot);
            string startStr = "Default.aqs";
            string ooostr = CDatabaseUtils.PathHack(acquirePath + @"gfx\ooo.jpg");
            string stillThereStr = CDatabaseUtils.PathHack(acquirePath + @"gfx\RUST.jpg");
            string noPageStr = CDatabaseUtils.PathHack(acquirePath + @"gfx\RUST.jpg");
            int startMode = 2;
            int noPageMode = 0;
            int stillThereMode = 0;
            int pageNotFoundTime = 5;
            int stillThereTime = 10;
            int transTime = 600;
            int projectSize = 0;
            int checkProjectSize = 0;
            int productWidth = 1920;
            int productHeight = 1080;
            int scanSoundAlways = 0;
            string note = escapeString(ref notes);
            string iconFile = "";
            int miscSettings=1;

            string query = "insert into projects(parentproject,scansound,guid,name,media,scripts,helpers,startstr,ooostr,nopagestr,stilltherestr,startmode,nopagemode,stilltheremode,pagenotfoundtime,stilltheretime,transtime,projectsize,checkprojectsize,productwidth,productheight,scansoundalways,notes,iconfile,miscsettings) values("+
                           parentID.ToString()+",\""+scanSound+"\",\""+GUID+"\",\""+escapeString(ref name)+"\",\""+mediaRoot+"\",\""+scriptsRoot+"\",\""+helpersRoot+"\",\""+startStr+"\",\""+ooostr+"\",\""+noPageStr+"\",\""+
                           stillThereStr+"\","+startMode.ToString()+","+noPageMode.ToString()+","+stillThereMode.ToString()+","+pageNotFoundTime.ToString()+","+
                           stillThereTime.ToString()+","+transTime.ToString()+","+projectSize.ToString()+","+checkProjectSize.ToString()+","+productWidth.ToString()+","+
                           productHeight.ToString()+","+scanSoundAlways.ToString()+",\""+ note+ "\",\""+ iconFile+ "\","+miscSettings.ToString()+")";
            escapeString(ref query);
            CDatabaseResult dbRes = runQuery(ref query);
            if (dbRes == null)
            {
                return null;
            }
            if (!dbRes.error())
            {
                // The row is fetched again by GUID to read back the id the server assigned, which
                // addDefaultPage needs.
                query = "select * from projects where guid=\""+GUID+"\"";
                escapeString(ref query);
                dbRes = runQuery(ref query);
                if (dbRes == null)
                {
                    return null;
                }
                if (!dbRes.error())
                {
                    ProjectData projectData = new ProjectData();

                    projectData.name = dbRes.resultByName("name");
                    projectData.mediaRoot = dbRes.resultByName("media");
                    projectData.playlistRoot = dbRes.resultByName("scripts");
                    projectData.helperRoot = dbRes.resultByName("helpers");
                    projectData.ID = dbRes.resultByName("id");
                    projectData.GUID = dbRes.resultByName("guid");
                    projectData.notes = dbRes.resultByName("notes");

                    // The default page is added before the folders are created.
                    makeProjectRequirements(projectData, true);
 
                    return projectData;
                }
                else
                {
                    errors += "CreateProject: Select from project error=" + dbRes.lastErrorMessage();
                }
            }
            else
            {
                errors += "CreateProject: Insert into projects error=" + dbRes.lastErrorMessage(); 
            }
            return null;
        }

        /// <summary>
        /// Make the folders required for a project
        /// </summary>
        /// <param name="project">Project details</param>
        public void makeProjectRequirements(ProjectData project, bool addPage)
        {
            // addDefaultPage returns early when the project already has products, so passing true
            // for an existing project adds nothing.
            if (addPage)
            {
                // If there are no pages in the project, need one to edit
                addDefaultPage(project);
            }

            // CreateDirectory does nothing when a folder already exists. Any failure, such as a
            // bad path or no rights, is ignored, so a missing folder is not reported.
            try
            {
                // Create library folder 
                Directory.CreateDirectory(project.mediaRoot);
                Directory.CreateDirectory(project.mediaRoot + @"\Always Send\");
                Directory.CreateDirectory(project.mediaRoot + @"\Never Send\");
                Directory.CreateDirectory(project.helperRoot);
                Directory.CreateDirectory(project.playlistRoot);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Add a default page to a project
        /// </summary>
        /// <param name="projectData">Project data</param>
        /// <returns>true if success</returns>
        public bool addDefaultPage(ProjectData projectData)
        {
            string query = "select * from products where project = " + projectData.ID;
            escapeString(ref query);
            CDatabaseResult dbRes = runQuery(ref query);
            if (dbRes == null)
            {
                return false;
            }
            // An existing project with any products keeps them untouched, and this counts as
            // success.
            if (dbRes.GetRowCount() > 0)
            {
                return true;
            }

            string newItemTitle = "DefaultPage";

            // The column list and the value list must match one for one. There are 19 leading
            // columns, MAX_TARGETS demo columns (32 now) and 8 trailing columns, giving 59. The
            // two loops keep the demo part aligned.
            query = "insert into products(approxlength,iconid,aireditorenable,title,info,background,time,"+
                "width,height,transin,category,bar,signedoff,signoffby,signoffdate,project,editdate,ontimeout,creationdate,";
            for (int index=0; index<MAX_TARGETS; index++)
            {
                query += @"demo" + ((index + 1).ToString()+",");
            }
            query += "adv_onkeypress,adv_onentry,adv_onexit,adv_ontimeout,pageguides,rules,miscsettings,transtime) values(10,0,0,\""+newItemTitle+"\",\""+
                     "\",\""+"\",5000,1920,1080,0,0,\""+"\",0,\""+"\",0,"+
                     projectData.ID+",0,\""+"\",0,";
            for (int index = 0; index < MAX_TARGETS; index++)
            {
                query += @"0,";
            }
            query += "\""+"\",\""+"\",\""+"\",\""+"\",\""+"\",\""+"\",\""+"\",0)";
            escapeString(ref query);
            dbRes = runQuery(ref query);
            if (dbRes != null && !dbRes.error())
            {
                // The result of this read-back is only checked for an error. The rows it returns
                // are not used.
                query = "select * from products where title=\"" + newItemTitle + "\"";
                escapeString(ref query);
                dbRes = runQuery(ref query);
                if (dbRes != null && !dbRes.error())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Delete a project from the server
        /// </summary>
        /// <param name="projectID">Project to delete</param>
        /// <returns></returns>
        public bool DeleteProject(string projectID)
        {
            string query = "delete from projects where id = " + projectID;
            escapeString(ref query);
            CDatabaseResult dbRes = runQuery(ref query);
            // The return value reflects only the project delete. The delete of its products is
            // attempted whatever happened before, and its outcome is ignored.
            bool result = dbRes != null && !dbRes.error();
            query = "delete from products where project = " + projectID;
            escapeString(ref query);
            runQuery(ref query);
            return result;
        }


        /// <summary>
        /// Update project on server
        /// </summary>
        /// <param name="project"></param>
        /// <param name="name"></param>
        /// <param name="notes"></param>
        /// <param name="mediaRoot"></param>
        /// <param name="scriptsRoot"></param>
        /// <param name="helpersRoot"></param>
        /// <returns></returns>
        public bool UpdateProject(ProjectData project, string name, string notes, string mediaRoot, string scriptsRoot, string helpersRoot)
        {
            if (string.IsNullOrEmpty(scriptsRoot))
            {
                // Maintain behaviour prior to scriptsRoot being added by making scripts folder a subfolder of the media root
                scriptsRoot = Directory.GetParent(mediaRoot.TrimEnd('\\'))!.FullName + "\\scripts\\";
            }

            // The server gets escaped text and doubled-backslash paths. The in-memory project
            // below keeps the plain values.
            string query = "update projects set name=\"" + escapeString(ref name) + "\", notes=\"" + escapeString(ref notes) + "\", media=\"" + 
                           CDatabaseUtils.PathHack(mediaRoot) + "\", scripts=\"" + CDatabaseUtils.PathHack(scriptsRoot) + "\", helpers=\"" + CDatabaseUtils.PathHack(helpersRoot) + "\" where id = " + project.ID;
            escapeString(ref query);
            CDatabaseResult dbRes = runQuery(ref query);
            if (dbRes == null)
            {
                return false;
            }
            if (!dbRes.error())
            {
                project.name = name;
                project.notes = notes;
                project.mediaRoot = mediaRoot;
                project.playlistRoot = scriptsRoot;
                project.helperRoot = helpersRoot;
                // Runs only on success, so the folders exist for the new paths. A default page is
                // added only if the project has none.
                makeProjectRequirements(project, true);
            }
            else
            {
                errors += "UpdateProject: error=" + dbRes.lastErrorMessage();
            }
            return !dbRes.error();
        }

        /// <summary>
        /// Get a project from the server using it's guid
        /// </summary>
        /// <param name="projectGUID">Project guid</param>
        /// <returns>Project details (string>empty on fail)</returns>
        public ProjectData? GetProject(string projectGUID)
        {
            List<ProjectData> projects = new List<ProjectData>();
            if (GetProjects(projects))
            {
                foreach (ProjectData project in projects)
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
