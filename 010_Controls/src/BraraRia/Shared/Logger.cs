/*
 * Appends timestamped lines to a per-application text log and archives old logs into zip files. It
 * starts a new log file when the current one reaches a size limit or the date changes. LoggerOps
 * holds the settings, and Logger keeps a reference to that same object and reads it on every call,
 * so later edits to it take effect at once. The current file is identified only by its creation
 * time, which can be stored in the 32-bit view of the LocalMachine registry so that a restarted
 * process keeps appending to the same file. Shared constants, a tag-stripping helper and Win32
 * window-message declarations follow.
 */
using System;
using System.IO;
using System.Threading;
using System.IO.Compression;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Acquire;

namespace BraraRia.Classes
{
    /// <summary>
    /// Settings for Logger. logDir is concatenated directly with the file name, so it must end with
    /// a path separator. An empty logDir disables writing, because Directory.Exists returns false
    /// for an empty path.
    /// </summary>
    public class LoggerOps
    {
        public string logDir = "";
        public string appName = "";
        public string fileExt = ".log";
        /// <summary>
        /// Size limit in kilobytes, and 0 turns off size-based rollover. With 1024, a file rolls
        /// once it reaches 1,048,576 bytes.
        /// </summary>
        public uint maxKB = 1024;
        public bool newFilePerDay = true;
        /// <summary>
        /// Prefix format for each line. The '|' characters are literal in a .NET custom format, so
        /// each line starts with the date and time separated by bars, followed by the code and the
        /// message.
        /// </summary>
        public string dateFormat = "yyMMdd|HHmmss|";
        /// <summary>
        /// Only used when useUTC is true: when set, the local time in this format is appended after
        /// the UTC prefix.
        /// </summary>
        public string appendedLocalDateFormat = "";
        public bool logCode = true;
        public bool logStartEnd = true;
        public bool useUTC = true;
        /// <summary>
        /// Age in days, measured by last write time, beyond which zipLogs moves a .log file into an
        /// archive.
        /// </summary>
        public int zipDays = 60;
        public bool logPID = false;
        public bool debugMode = false;

        /// <summary>
        /// When this and registryCurrentLogFileName are both non-empty, the current file's creation
        /// time is persisted there as a Unix time.
        /// </summary>
        public string registryPath = "";
        public string registryCurrentLogFileName = "CurrentLogFileDate";
    }

    public class Logger
    {
        /// <summary>
        /// Codes prefixed to messages when logCode is true.
        /// </summary>
        public static ushort LOG_GENERIC_ERROR = 990;
        public static ushort LOG_GENERIC_INFO = 991;

        /// <summary>
        /// The options object is shared, not copied, so filling in appName here is visible to the
        /// caller. Without registry settings, _currentLogFileDate stays DateTime.MinValue, and the
        /// first Log call starts a new file unless a file with that name already exists.
        /// </summary>
        public Logger(ref LoggerOps loggerOps)
        {
            _ops = loggerOps;
            // _appName keeps the executable name with its extension for the start-of-file banner,
            // while the options get the name without the extension for building file names.
            _appName = System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName;
            _appVersion = "v" + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion;

            if (string.IsNullOrEmpty(_ops.appName)) {
                _ops.appName = Path.GetFileNameWithoutExtension(_appName);
            }

            if (string.IsNullOrEmpty(_ops.logDir) == false) {
                Directory.CreateDirectory(_ops.logDir);
            }

            if (string.IsNullOrEmpty(_ops.registryPath) == false && string.IsNullOrEmpty(_ops.registryCurrentLogFileName) == false) {
                long creationDate = 0;
                // A missing or unparsable value leaves creationDate at 0. When a value is read,
                // the same creation time rebuilds the same file name, so a restarted process
                // continues its previous file.
                long.TryParse(RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, 
                                                              _ops.registryPath, 
                                                              _ops.registryCurrentLogFileName, "0", 
                                                              RegistryView.Registry32), out creationDate);
                _currentLogFileDate = Utils.UnixToDateTime(creationDate);
            }
        }

        /// <summary>
        /// Builds the path from the stored creation time: logDir "C:\Logs\", appName "Tool" and
        /// ".log" give "C:\Logs\Tool dd-MM-yyyy HH-mm-ss.log" with the time filled in. Changing
        /// _currentLogFileDate is what switches writing to a new file.
        /// </summary>
        public string currentLogFile()
        {
            return _ops.logDir + _ops.appName + " " +
                   _currentLogFileDate.ToString("dd-MM-yyyy HH-mm-ss") + _ops.fileExt;
        }

        /// <summary>
        /// Appends one line to the current file without locking or checking for rollover, which is
        /// why Log calls it only inside its lock. If the first attempt fails, for example because
        /// the file is briefly held elsewhere, it waits 10 ms and tries once more, and a second
        /// failure is dropped silently.
        /// </summary>
        public void _Log(string message)
        {
            bool localLog() 
            {
                StreamWriter file = null;
                bool ok = false;
                try {
                    // File.AppendText creates the file when it does not exist, which is how the
                    // new file appears after a rollover.
                    file = File.AppendText(currentLogFile());
                    string m;
                    if (_ops.useUTC) {
                        m = DateTime.UtcNow.ToString(_ops.dateFormat);
                        if (string.IsNullOrEmpty(_ops.appendedLocalDateFormat) == false) {   
                            m += DateTime.Now.ToString(_ops.appendedLocalDateFormat);
                        }
                    }
                    else {
                        m = DateTime.Now.ToString(_ops.dateFormat);
                    }
                    file.WriteLine(m + message);
                    ok = true;
                }
                catch {} 
                finally { if(file != null) file.Close();}
                return ok;
            }

            // When logDir does not exist, nothing is written and no exception escapes.
            if (Directory.Exists(_ops.logDir) && localLog() == false) {
                Thread.Sleep(10);
                localLog();
            }
        }

        /// <summary>
        /// Checks size first, then date, and only the first reason found is added to the start
        /// message. The closing notice is written while _currentLogFileDate still names the old
        /// file, so it ends up in the old file. The start banner is written after the date changes,
        /// so it opens the new file.
        /// </summary>
        public void Log(ushort code, string message)
        {
            lock (_logLock) {
                string startMessage = "Starting new " + (_ops.useUTC ? "UTC" : "Local Time") + " Logfile.";
                bool newLogFile = !File.Exists(currentLogFile());

                if (newLogFile == false && _ops.maxKB > 0) {
                    newLogFile = (new FileInfo(currentLogFile()).Length / 1024f) >= _ops.maxKB;
                    if (newLogFile) {
                        if (_ops.logStartEnd) {
                            _Log("Log file too large. Shutting down this log file and creating a new one.");
                        }

                        startMessage += " Previous too large.";
                    }
                }

                // Compares year, month and day in the same clock (UTC or local) that names the
                // file, so a file started late in the day rolls on the first message after
                // midnight.
                if (_ops.newFilePerDay && newLogFile == false) {
                    var now = _ops.useUTC ? DateTime.UtcNow : DateTime.Now;
                    newLogFile = (now.Year != _currentLogFileDate.Year) ||
                                 (now.Month != _currentLogFileDate.Month) ||
                                 (now.Day != _currentLogFileDate.Day);

                    if (newLogFile) {
                        if (_ops.logStartEnd) {
                            _Log("New Day. Shutting down this log file and creating a new one.");
                        }

                        startMessage += " New day.";
                    }
                }

                if (newLogFile) {
                    // Setting the new creation time is what redirects currentLogFile(), and
                    // persisting it lets a restarted process resume this file.
                    _currentLogFileDate = _ops.useUTC ? DateTime.UtcNow : DateTime.Now;
                    if (string.IsNullOrEmpty(_ops.registryPath) == false && 
                        string.IsNullOrEmpty(_ops.registryCurrentLogFileName) == false) {
                        RegistryUtils.SetRegistryValue(RegistryHive.LocalMachine, 
                                                       _ops.registryPath, 
                                                       _ops.registryCurrentLogFileName, 
                                                       Utils.DateTimeToUnix(_currentLogFileDate), 
                                                       RegistryView.Registry32);
                    }
                    if (_ops.logStartEnd) {
                        _Log(startMessage + " Limit of " + _ops.maxKB + "kb per file. " + _appName + " " + _appVersion);
                    }
                }

                if (_ops.logCode) {
                    message = code.ToString() + "|" + message;
                }

                // The PID is prepended after the code, so the text after the timestamp reads
                // "PID=1234|990|message".
                if (_ops.logPID) {
                    message = "PID=" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + "|" + message;
                }

                _Log(message);
            }

        }

        /// <summary>
        /// Same as Log, but writes only while the options' debugMode is set.
        /// </summary>
        public void DebugLog(ushort code, string message)
        {
            if (_ops.debugMode) {
                Log(code, message);
            }
        }

        /// <summary>
        /// Moves .log files in logDir whose last write is more than zipDays old into a new archive
        /// under logDir\OldLogs, named after the current local time, and deletes each original once
        /// it is added. The pattern is fixed to "*.log" whatever fileExt is. Any exception is
        /// swallowed and the number archived so far is returned. An archive that received no files
        /// is deleted.
        /// </summary>
        public int zipLogs()
        {
            int zipped = 0;
            try
            {
                string oldLogs = _ops.logDir + "OldLogs\\";
                Directory.CreateDirectory(oldLogs);

                var zg = oldLogs + DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss") + ".zip";
                if (Directory.Exists(oldLogs)) {
                    using (var archive = ZipFile.Open(zg, ZipArchiveMode.Create))
                    {
                        foreach (string f in Directory.EnumerateFiles(_ops.logDir, "*.log")) {
                            if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalDays > _ops.zipDays) {
                                String fn = System.IO.Path.GetRelativePath(_ops.logDir, f);
                                archive.CreateEntryFromFile(f, fn);
                                ++zipped;
                                File.Delete(f);
                            }
                        }
                    }
                }
                if (zipped == 0) {
                    File.Delete(zg);
                }
            }
            catch { }

            return zipped;
        }

        private LoggerOps _ops;

        private DateTime _currentLogFileDate;
        private string _appName = "";
        private string _appVersion = "";

        /// <summary>
        /// Serialises Log calls so that rollover decisions and writes from different threads do not
        /// interleave.
        /// </summary>
        private readonly object _logLock = new object();
    }
}

namespace BraraRia.Shared
{
    public class CShared
    {
        public enum PlaylistType
        {
            ptUnknown,
            ptNormal,       
            ptTestCards
        };

        public enum TestCardType
        {
            tctTestCard,
            tctColourSwatch,
            tctVideo
        }

        public static bool DebugMode = false;

        public static string PLAYLIST_STATUS = "PLAYLIST_STATUS";       // Log data when we read Player status
        public static string PLAYLIST_STATUS_ONCE = "PLAYLIST_STATUS_ONCE"; // Log The playlist info (only when we find a new playlist)
        public static string PLAYER_STATUS = "PLAYER_STATUS";    // Log player a atus (only when we find a new player state)

        public static string PROCESS_ID_TAG = "{{ProcessId}}";
        public static string TCP_CONNECTED = "{{TCPConnected}}";
        public static string TCP_CONNECTION_DROPPED = "{{TCPConDrop}}";

        public static string testCardsFolder = "~TestCards\\";
        public static string TestVideoFileName = "testvideo.mp4";
        public static string TestPlaylistName = "Test Cards";
        public static string TestPlaylistCardsRowName = "Cards";
        public static string TestPlaylistSwatchesRowName = "Swatches";
        public static string TestPlaylistVideoRowName = "Video";

        public static string DocumentationLink = "https://knowledge.example/studiodx-dx-player";

        /// <summary>
        /// Removes the text from the process-id tag up to and including the next newline, so
        /// "A{{ProcessId}}42\nB" becomes "AB". If the tag is missing, or no newline follows it, the
        /// message is left unchanged.
        /// </summary>
        public static void stripProcessId(ref string message)
        {
            var procIDIndex = message.IndexOf(CShared.PROCESS_ID_TAG);
            if (procIDIndex > -1) {
                var endLineIndex = message.IndexOf('\n', procIDIndex);
                if (endLineIndex > -1) {
                    // Process ID and terminator...
                    message = message.Remove(procIDIndex, endLineIndex - procIDIndex + 1);
                }
            }
        }
        
    }

#region Application message handling
    public class WindowsMessages
    {
        // based off: http://www.pinvoke.net/default.aspx/user32/findwindowex.html

        public const uint WM_COPYDATA = 0x004A;
        public const int WM_USER = 0x0400;
        public const int WM_SETTINGCHANGE = 0x001A;
        public const int WM_OVERLAYS_SHOWN = 0x0464;
        
        /// <summary>
        /// Win32 broadcast handle: messages sent to it go to all top-level windows.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        /// <summary>
        /// RegisterWindowMessage returns the same number to every process that registers the same
        /// string, so these ids can be exchanged between applications. They are assigned when the
        /// class is first used.
        /// </summary>
        public static readonly int WM_THEME_CHANGED = RegisterWindowMessage("StudioDXThemeChanged");
        public static readonly int WM_ACQUIRE_P2P_DEPLOY_STATUS = RegisterWindowMessage("WM_ACQUIRE_P2P_DEPLOY_STATUS");

        [System.Runtime.InteropServices.DllImport("User32.DLL", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// Managed layout of the Win32 COPYDATASTRUCT carried by WM_COPYDATA: an
        /// application-defined value, the payload size in bytes, and a pointer to the payload.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
    }
#endregion
}
