/*
 * Writes timestamped lines to a per-application log file and starts a new file when the current
 * one reaches a size limit or the day changes. LoggerOps carries the settings. Logger keeps the
 * creation time of the current file, which names the file. When a registry path is configured,
 * that time is also stored in the registry so a restarted process reopens the same file. Log
 * serialises callers under one lock, decides on rotation, writes any closing and header lines
 * through _Log, then the prefixed message. zipLogs separately moves old .log files into a zip
 * under an OldLogs folder.
 */
using System.IO;
using System.IO.Compression;
using Acquire;
using Microsoft.Win32;

namespace BraraRia.Classes;

public class LoggerOps
{
    /// <summary>
    /// When true, Log puts the process ID in front of each message, ahead of the code.
    /// </summary>
    public bool logPID = false;
    public bool debugMode = false;
    public string logDir = "";
    public string appName = "";
    public string fileExt = ".log";
    /// <summary>
    /// An empty registryPath, or an empty registryCurrentLogFileName, turns off storing and
    /// restoring the current file's creation time.
    /// </summary>
    public string registryPath = "";
    public string registryCurrentLogFileName = "CurrentLogFileDate";
    /// <summary>
    /// Size limit per file in KB; 0 turns off size-based rotation.
    /// </summary>
    public uint maxKB = 1024;
    public bool newFilePerDay = true;
    /// <summary>
    /// Custom date format for the line prefix; the '|' characters are written literally, so a line
    /// reads as date|time|message.
    /// </summary>
    public string dateFormat = "yyMMdd|HHmmss|";
    /// <summary>
    /// Only used when useUTC is true; it appends the local time after the UTC stamp.
    /// </summary>
    public string appendedLocalDateFormat = "";
    public bool logCode = true;
    public bool logStartEnd = true;
    public bool useUTC = true;
    /// <summary>
    /// A .log file must be older than this many days, by last write time, before zipLogs archives
    /// it.
    /// </summary>
    public int zipDays = 60;
};

public class Logger
{
    /// <summary>
    /// Shared message codes for callers of Log; Log only writes them as the line's code prefix.
    /// </summary>
    public static ushort LOG_GENERIC_ERROR = 990;
    public static ushort LOG_GENERIC_INFO = 991;

    private LoggerOps _ops;
    /// <summary>
    /// Creation time of the current file. It is part of the file name, so changing it moves all
    /// later writes to a new file. It keeps its default value until it is restored from the
    /// registry or set on the first rotation.
    /// </summary>
    private DateTime _currentLogFileDate;
    private string _appName = "";
    private string _appVersion = "";
    private readonly object _logLock = new object();

    /// <summary>
    /// _ops refers to the caller's LoggerOps object itself, so later changes to it affect this
    /// logger. An empty appName is filled in on that object from the executable name.
    /// </summary>
    public Logger(ref LoggerOps loggerOps)
    {
        _ops = loggerOps;
        _appName = System.Diagnostics.Process.GetCurrentProcess().MainModule!.ModuleName!;
        _appVersion = "v" + System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileVersionInfo.FileVersion;

        if (string.IsNullOrEmpty(_ops.appName))
        {
            _ops.appName = Path.GetFileNameWithoutExtension(_appName);
        }

        if (!string.IsNullOrEmpty(_ops.logDir))
        {
            Directory.CreateDirectory(_ops.logDir);
        }

        if (!string.IsNullOrEmpty(_ops.registryPath) && !string.IsNullOrEmpty(_ops.registryCurrentLogFileName))
        {
            long val = 0;
            // long.TryParse leaves val at 0 when the stored string is not a number; "0" is passed
            // as the default argument.
            long.TryParse(RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, _ops.registryPath, _ops.registryCurrentLogFileName, "0", RegistryView.Registry32), out val);
            _currentLogFileDate = Utils.UnixToDateTime(val);
        }
    }

    /// <summary>
    /// The path is built by plain concatenation, so logDir must end with a directory separator.
    /// Example: appName "App" and a creation time of 14:05:09 give "App &lt;dd-MM-yyyy&gt;
    /// 14-05-09.log" inside logDir.
    /// </summary>
    public string currentLogFile()
    {
        return _ops.logDir + _ops.appName + " " + _currentLogFileDate.ToString("dd-MM-yyyy HH-mm-ss") + _ops.fileExt;
    }

    /// <summary>
    /// Appends one line to the current file and takes no lock of its own; Log calls it inside
    /// _logLock. Nothing is written when logDir does not exist, and Directory.Exists returns false
    /// for an empty logDir. Write failures are swallowed after one retry.
    /// </summary>
    public void _Log(string message)
    {
        bool localLog()
        {
            StreamWriter? writer = null;
            var result = false;
            try
            {
                // AppendText creates a missing file, so the first write after a rotation creates
                // the new file.
                writer = File.AppendText(currentLogFile());

                var logStr = "";
                // write the message to it.
                if (_ops.useUTC)
                {
                    logStr = DateTime.UtcNow.ToString(_ops.dateFormat);
                    if (!string.IsNullOrEmpty(_ops.appendedLocalDateFormat))
                    {
                        logStr += DateTime.Now.ToString(_ops.appendedLocalDateFormat);
                    }
                }
                else
                {
                    logStr = DateTime.Now.ToString(_ops.dateFormat);
                }

                writer.WriteLine(logStr + message);
                result = true;
            }
            catch
            {
            }
            finally
            {
                // Ensure that the writer gets closed.
                if (writer != null) writer.Close();
            }

            return result;
        }

        if (Directory.Exists(_ops.logDir))
        {
            if (localLog() == false)
            {
                Thread.Sleep(10);   // Wait and retry in case the log file's drive was briefly unavailable
                localLog();
            }
        }
    }

    /// <summary>
    /// Rotation is decided before writing. A new file starts when the file is missing, when it has
    /// reached maxKB, or, if newFilePerDay is set, when the year, month or day differs from
    /// _currentLogFileDate.
    /// </summary>
    public void Log(ushort code, string message)
    {
        lock (_logLock)
        {
            var log_text = "Starting new " + (_ops.useUTC ? "UTC" : "Local Time") + " Logfile.";

            var doNewLogFile = !File.Exists(currentLogFile());
            if (!doNewLogFile && _ops.maxKB > 0)
            {
                FileInfo f = new FileInfo(currentLogFile());
                // Example: with maxKB 1024, a file of 1,048,576 bytes gives 1024.0, which triggers
                // rotation.
                doNewLogFile = f.Length / 1024.0f >= _ops.maxKB;
                if (doNewLogFile && _ops.logStartEnd)
                {
                    // This is written before _currentLogFileDate changes, so the closing note
                    // lands in the old file.
                    _Log("Log file too large. Shutting down this log file and creating a new one.");
                    log_text += " Previous too large.";
                }
            }
            if (_ops.newFilePerDay && !doNewLogFile)
            {
                // Uses the same time basis, UTC or local, that stamps _currentLogFileDate, so the
                // day comparison matches.
                var now = _ops.useUTC ? DateTime.UtcNow : DateTime.Now;
                doNewLogFile = (now.Year != _currentLogFileDate.Year ||
                            (now.Month != _currentLogFileDate.Month ||
                            now.Day != _currentLogFileDate.Day));
                if (doNewLogFile && _ops.logStartEnd)
                {
                    _Log("New Day. Shutting down this log file and creating a new one.");
                    log_text += " New day.";
                }
            }

            if (doNewLogFile)
            {
                // From here on, currentLogFile() names the new file; the registry copy lets a
                // restarted process keep appending to it.
                _currentLogFileDate = _ops.useUTC ? DateTime.UtcNow : DateTime.Now;
                if (!string.IsNullOrEmpty(_ops.registryPath) && !string.IsNullOrEmpty(_ops.registryCurrentLogFileName))
                {
                    RegistryUtils.SetRegistryValue(RegistryHive.LocalMachine, _ops.registryPath, _ops.registryCurrentLogFileName, Utils.DateTimeToUnix(_currentLogFileDate), RegistryView.Registry32);
                }
                if (_ops.logStartEnd)
                {
                    // The header goes through _Log directly, so it has no code or PID prefix.
                    _Log(log_text + " Limit of " + _ops.maxKB.ToString() + "kb per file. " + _appName + " " + _appVersion);
                }
            }

            // The code is added first and the PID is put in front of it, giving for example
            // "PID=1234|991|text" after the timestamp.
            if (_ops.logCode)
            {
                message = code.ToString() + "|" + message;
            }
            if (_ops.logPID)
            {
                message = "PID=" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + "|" + message;
            }
            _Log(message);
        }
    }

    public void DebugLog(ushort code, string message)
    {
        if (_ops.debugMode) Log(code, message);
    }

    /// <summary>
    /// Returns how many files were archived. Only top-level files matching *.log are checked,
    /// whatever fileExt is set to. A file qualifies when its age by last write time is strictly
    /// greater than zipDays: with zipDays 60, 61 days qualifies and exactly 60.0 does not. Each
    /// qualifying file is added under its relative name and then deleted. Any exception ends the
    /// run and returns the count reached so far.
    /// </summary>
    public int zipLogs()
    {
        var result = 0;
        try
        {
            var oldDir = _ops.logDir + @"OldLogs\";
            Directory.CreateDirectory(oldDir);

            var zipFile = oldDir + @"" + DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss") + ".zip";

            if (Directory.Exists(oldDir))
            {
                using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                {
                    string[] bigFiles = Directory.EnumerateFiles(_ops.logDir, @"*.log").ToArray();

                    foreach (string file in bigFiles)
                    {
                        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalDays > _ops.zipDays)
                        {
                            var entryName = Path.GetRelativePath(_ops.logDir, file);
                            // Add the file to the archive  
                            archive.CreateEntryFromFile(file, entryName);
                            result++;
                            File.Delete(file);
                        }
                    }
                }
            }

            // An archive with no entries is removed, so a run that finds nothing leaves no empty
            // zip behind.
            if (result == 0) File.Delete(zipFile);
        }
        catch { }
        return result;
    }
}
