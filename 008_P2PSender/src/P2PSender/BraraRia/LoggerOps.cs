/*
 * Mutable options shared with Logger, which fills appName when it is empty. maxKB 0 turns off
 * size-based new files, an empty logDir turns off writing, and an empty registryPath turns off
 * saving the start time.
 */
using System;

namespace BraraRia.Classes 
{
    public class LoggerOps
    {
        public String logDir = "";
        public String appName = "";
        public String fileExt = ".log";

        public bool logPID = false;

        public String registryPath = "";
        public String registryCurrentLogFileName = "CurrentLogFileDate";

        public UInt32 maxKB = 1024;
        public bool newFilePerDay = true;
        public bool debugMode = false;

        public String dateFormat = "yyMMdd|HHmmss|";
        public String appendedLocalDateFormat = "";
        public bool logCode = true;
        public bool logStartEnd = true;
        public bool useUTC = true;
        public int zipDays = 60;
    }
}
