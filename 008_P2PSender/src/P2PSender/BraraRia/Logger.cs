/*
 * Appends timestamped lines to a log file whose name joins the log directory, the app name and the
 * time the current file was started. It starts a new file when the current one is missing, reaches
 * the size limit or the day changes. Log holds a lock while it decides whether to start a new file
 * and records the new start time, optionally in the registry so a later run can find the same
 * file. It then adds the code and process id prefixes and writes through _Log. zipLogs archives
 * and deletes old .log files. Everything is driven by the shared LoggerOps instance.
 */
using Acquire;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading;

namespace BraraRia.Classes 
{
    public class Logger 
    {
        public static ushort LOG_GENERIC_ERROR = 990;
        public static ushort LOG_GENERIC_INFO = 991;

        private LoggerOps _ops = null;

        /// <summary>
        /// Start time of the current file, and part of its name, so changing it switches files. It
        /// keeps the DateTime default unless it is read from the registry or set when a new file
        /// starts.
        /// </summary>
        private DateTime _currentLogFileDate;

        private string _appName = "";
        private string _appVersion = "";

        private readonly object _logLock = new object();

        /// <summary>
        /// logDir is used as a plain string prefix, so it needs a trailing separator to act as a
        /// directory. An empty appName is filled from the executable name without its extension, so
        /// P2PSender.exe gives P2PSender.
        /// </summary>
        public Logger(ref LoggerOps loggerOps) 
        {
            _ops = loggerOps;

            _appName = Process.GetCurrentProcess().MainModule.ModuleName;
            _appVersion = "v" + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion ;
            
            if (String.IsNullOrEmpty(_ops.appName)) 
            {
                _ops.appName = Path.GetFileNameWithoutExtension(_appName);
            }

            if (!String.IsNullOrEmpty(_ops.logDir)) 
            {
                Directory.CreateDirectory(_ops.logDir);
            }

            if (!String.IsNullOrEmpty(_ops.registryPath) && !String.IsNullOrEmpty(_ops.registryCurrentLogFileName)) 
            {
                long tm = 0;
                // If the registry value fails to parse, tm stays 0 and is still converted into the
                // start date.
                Int64.TryParse(RegistryUtils.GetRegistryString(Microsoft.Win32.RegistryHive.LocalMachine, _ops.registryPath, _ops.registryCurrentLogFileName, "0", Microsoft.Win32.RegistryView.Registry32), out tm);
                _currentLogFileDate = Utils.UnixToDateTime(tm);
            }
        }

        public String currentLogFile() 
        {
            // Gives logDir + appName + a space + the start time as dd-MM-yyyy HH-mm-ss + fileExt.
            // The time uses dashes because colons are not allowed in file names.
            return _ops.logDir + _ops.appName + " " + _currentLogFileDate.ToString("dd-MM-yyyy HH-mm-ss") + _ops.fileExt;
        }

        /// <summary>
        /// Writes one line without taking _logLock itself; Log calls it from inside the lock. If
        /// logDir does not exist, including when it is empty, nothing is written. A failed write is
        /// retried once after 10 ms, and a second failure is dropped.
        /// </summary>
        public void _Log(String message) 
        {
            bool localLog() 
            {
                StreamWriter stream = null;
                bool bRet = false;

                try 
                {
                    stream = File.AppendText(currentLogFile());
                    String tmpDateFormat = "";

                    // In UTC mode the optional local-time text follows the UTC stamp with no
                    // separator. The default dateFormat gives six date digits, a bar, six time
                    // digits, a bar, and then the message.
                    if (_ops.useUTC) 
                    {
                        tmpDateFormat = DateTime.UtcNow.ToString(_ops.dateFormat);
                        if (!String.IsNullOrEmpty(_ops.appendedLocalDateFormat)) 
                        {
                            tmpDateFormat += DateTime.Now.ToString(_ops.appendedLocalDateFormat);
                        }
                    } 
                    else 
                    {
                        tmpDateFormat = DateTime.Now.ToString(_ops.dateFormat);
                    }

                    stream.WriteLine(tmpDateFormat + message);
                    bRet = true;
                } 
                catch 
                {
                
                } 
                finally
                {
                    // Closing in finally releases the file handle even when the write threw.
                    if (stream != null) 
                    {
                        stream.Close();
                    }
                }

                return bRet;
            }

            if (Directory.Exists(_ops.logDir)) 
            {
                if (!localLog()) 
                {
                    // assume stream.write failed because another thread was logging at the same time
                    Thread.Sleep(10);
                    localLog();
                }
            }
        }

        public void Log(ushort code, String message) 
        {
            lock (_logLock) 
            {
                String startingNewMsg = "Starting new " + (_ops.useUTC ? "UTC" : "Local Time") + " Logfile.";

                // A missing file always starts a new one. This includes the first call when
                // _currentLogFileDate is still its default.
                bool startNewLog = !File.Exists(currentLogFile());

                if (!startNewLog && _ops.maxKB > 0) 
                {
                    // The size is compared in KB: with maxKB 1024, a file of 1,048,576 bytes gives
                    // 1024.0 and starts a new file. A maxKB of 0 skips this check.
                    startNewLog = (new FileInfo(currentLogFile()).Length / 1024.0) >= _ops.maxKB;
                    if (startNewLog && _ops.logStartEnd) 
                    {
                        // These closing notices are written before _currentLogFileDate changes, so
                        // they go into the old file.
                        _Log("Log file too large. Shutting down this log file and creating a new one.");
                        startingNewMsg += " Previous too large.";
                    }
                }

                if (_ops.newFilePerDay && !startNewLog) 
                {
                    DateTime compDate = _ops.useUTC ? DateTime.UtcNow : DateTime.Now;

                    // Compares the calendar date using the same clock (UTC or local) that stamped
                    // the file. The check is skipped once a new file has already been decided.
                    startNewLog = (compDate.Year != _currentLogFileDate.Year || compDate.Month != _currentLogFileDate.Month || compDate.Day != _currentLogFileDate.Day);
                    if (startNewLog && _ops.logStartEnd) 
                    {
                        _Log("New Day. Shutting down this log file and creating a new one.");
                        startingNewMsg += " New day.";
                    }
                }

                if (startNewLog) 
                {
                    _currentLogFileDate = _ops.useUTC ? DateTime.UtcNow : DateTime.Now;

                    if (!String.IsNullOrEmpty(_ops.registryPath) && !String.IsNullOrEmpty(_ops.registryCurrentLogFileName)) 
                    {
                        // Saving the new start time lets a later Logger built with the same
                        // registry settings reopen this file name.
                        RegistryUtils.SetRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, _ops.registryPath, 
                                                        _ops.registryCurrentLogFileName, Utils.DateTimeToUnix(_currentLogFileDate), Microsoft.Win32.RegistryView.Registry32);
                    }

                    if (_ops.logStartEnd) 
                    {
                        _Log(startingNewMsg + " Limit of " + _ops.maxKB.ToString() + "kb per file. " + _appName + " " + _appVersion);
                    }
                }

                if (_ops.logCode) 
                {
                    // The code prefix is added first and the PID prefix in front of it, so with
                    // both on the text reads PID=1234|990|message after the timestamp.
                    message = code.ToString() + "|" + message;
                }

                if (_ops.logPID) 
                {
                    message = "PID=" + Process.GetCurrentProcess().Id.ToString() + "|" + message;
                }

                _Log(message);

            }
        }

        public void DebugLog(ushort code, String message) 
        {
            if (_ops.debugMode) 
            {
                Log(code, message);
            }
        }

        /// <summary>
        /// Moves each .log file in logDir last written more than zipDays days ago into a new
        /// timestamped zip under logDir\OldLogs\, deleting each file once it is added. Returns the
        /// number archived. An empty zip is deleted, and any exception ends the pass and returns
        /// the count so far.
        /// </summary>
        public int zipLogs()
        {
            int zippedCount = 0;

            try
            {
                String zipDir = _ops.logDir + "OldLogs\\";
                Directory.CreateDirectory(zipDir);

                String zipFile = zipDir + DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss") + ".zip";

                if (Directory.Exists(zipDir)) 
                {
                    using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create)) 
                    {
                        string[] logFiles = Directory.EnumerateFiles(_ops.logDir, "*.log").ToArray();
                        foreach (var file in logFiles) 
                        {
                            var elapsed = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
                            if (elapsed.TotalDays > _ops.zipDays)  
                            {
                                string entryNameRel = Path.GetRelativePath(_ops.logDir, file);
                                archive.CreateEntryFromFile(file, entryNameRel);
                                zippedCount++;

                                File.Delete(file);
                            }
                        }
                    }
                }

                if (zippedCount == 0) File.Delete(zipFile);
            }
            catch (Exception)
            {
            }

            return zippedCount;
        }
    }
}
