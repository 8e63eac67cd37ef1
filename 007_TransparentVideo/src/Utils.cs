/*
 * Static helpers used across the program: display names for an app enum, file size and Unix-time
 * conversions, starting processes and URLs, copying WPF resources to disk, finding the main
 * install folder from the registry, timestamped backups with pruning, text wrapping, turning a
 * small tag markup into styled WPF Runs, point parsing and conversion, and write-access probes for
 * directories. Most helpers swallow exceptions and return a default, so callers must read failure
 * from the return value: false, zero, an empty string or the passed default.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Resources;
using Microsoft.Win32;

namespace Acquire
{
    public class Utils
    {
        public enum AppType
        {
            TorriTro,
            ZenmeLio,
            BraraRiaOverlays
        }

        /// <summary>
        /// Any value outside the three cases returns an empty string.
        /// </summary>
        public static string GetAppName(AppType appType)
        {
            switch (appType)
            {
                case AppType.TorriTro:
                    return "StudioDX Editor";

                case AppType.ZenmeLio:
                    return "StudioDX Setup";

                case AppType.BraraRiaOverlays:
                    return "StudioDX Overlays";
            }

            return "";
        }

        /// <summary>
        /// Returns 0 for a missing or inaccessible file as well as for an empty one;
        /// SaveResourceFile relies on this to rewrite missing targets.
        /// </summary>
        public static long GetFileLength(string fileName)
        {
            long length = 0;
            try
            {
                var f = new FileInfo(fileName);
                length = f.Length;
            }
            catch
            {

            }
            return length;
        }

        public static long DateTimeToUnix(DateTime dateTime)
        {
            // The epoch has Kind Unspecified and dateTime.Kind is ignored, so only UTC input gives
            // true Unix seconds; fractions are truncated, so 1970-01-01 00:01:30.9 gives 90.
            return (long)(dateTime - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static DateTime UnixToDateTime(long secondSinceEpoch)
        {
            // Returns UTC clock time with Kind Unspecified: 90 gives 1970-01-01 00:01:30, the
            // inverse of DateTimeToUnix for UTC input.
            return DateTimeOffset.FromUnixTimeSeconds(secondSinceEpoch).DateTime;
        }

        /// <summary>
        /// Returns false only if starting or waiting throws; true says nothing about the child's
        /// exit code. When wait is true the call blocks until the child exits.
        /// </summary>
        public static bool Execute(string fileName, string args, bool wait, EventHandler? _exitCallback = null)
        {
            try
            {
                var p = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = args,
                    }
                };

                if (_exitCallback != null)
                {
                    // The Exited handler fires only with EnableRaisingEvents set, and it is
                    // attached before Start so a process that ends at once still raises it.
                    p.EnableRaisingEvents = true;
                    p.Exited += _exitCallback;
                }
                p.Start();

                if (wait)
                {
                    p.WaitForExit();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static void OpenUrlInBrowser(string url)
        {
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler; failures
                // are ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// With onlyIfDifferent the check compares lengths only, so a same-sized file with other
        /// content is kept, while a missing target (length 0) is written unless the resource is
        /// empty. Any failure is silently ignored.
        /// </summary>
        public static void SaveResourceFile(string srcUri, string dstFileName, bool onlyIfDifferent)
        {
            try
            {
                var info = System.Windows.Application.GetResourceStream(new Uri(srcUri, UriKind.Relative));
                if (info != null && info.Stream != null)
                {
                    if (!onlyIfDifferent || GetFileLength(dstFileName) != info.Stream.Length)
                    {
                        using (var fs = new FileStream(dstFileName, FileMode.Create))
                        {
                            var data = new byte[info.Stream.Length];
                            info.Stream.Read(data, 0, data.Length);

                            fs.Write(data, 0, data.Length);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        public static string FindAcquireFolder(bool defaultToExeDir=false)
        {
            // Looks up the registered path of the main executable in the 32-bit view of HKLM.
            var path = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, @"Software\Working Solutions\Acquire", "mainexe", "");
            
            if (!string.IsNullOrEmpty(path))
            {
                // Keeps the directory and adds a trailing backslash: a stored path "C:\X\main.exe"
                // becomes "C:\X\".
                path = Path.GetDirectoryName(path) + "\\";

                return path;
            }

            if (defaultToExeDir)
            {
                return AppContext.BaseDirectory;
            }

            // Reached only when nothing is registered and defaultToExeDir is false, so the result
            // is an empty string.
            return path;
        }

        /// <summary>
        /// Does nothing when backupDir does not exist. backupDir is joined by plain concatenation,
        /// so it must end with a separator. Copy and delete failures are not caught here and reach
        /// the caller.
        /// </summary>
        public static void BackupFile(string fileName, string backupDir, int maxBackups = 50, string ext = ".xml")
        {
            if (Directory.Exists(backupDir))
            {
                // creates a backup with a name based on the current datetime
                var _fileName = Path.GetFileNameWithoutExtension(fileName);
                // The timestamp has one-second resolution and Copy overwrites, so two backups in
                // the same second leave one file.
                string backupFile = backupDir + _fileName + " " + DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss") + ext;

                File.Copy(fileName, backupFile, true);

                // retrieve all the files in the backup directory
                var files = Directory.GetFiles(backupDir).Where(file => Path.GetFileName(file).StartsWith(_fileName, StringComparison.OrdinalIgnoreCase) &&
                                                               Path.GetExtension(file).Equals(ext, StringComparison.OrdinalIgnoreCase))
                                                              .OrderBy(file => File.GetLastWriteTime(file)).ToList();

                // delete the oldest backup files
                while (files.Count > maxBackups)
                {
                    var file = files[0];
                    File.Delete(file);
                    files.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Wraps a string after a certain numer of characers.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="interval"></param>
        /// <param name="breakChar">If not empty only break lines on this characer, otherwise break lines on any characer</param>
        /// <returns></returns>
        public static string WrapString(string input, int interval, string breakChar)
        {
            // Null, empty input or a non-positive interval returns the input unchanged.
            if (string.IsNullOrEmpty(input) || interval <= 0)
            {
                return input;
            }

            string result = "";
            int counter = 0;

            foreach (char c in input)
            {
                result += c;
                counter++;

                if (counter >= interval)
                {
                    // After interval characters the counter keeps rising until a character equal
                    // to breakChar[0] appears, so lines can run longer; "ab cd ef" with interval 3
                    // and " " gives "ab \ncd \nef". Newlines already in the input do not reset the
                    // counter.
                    if (string.IsNullOrEmpty(breakChar) || c == breakChar[0])
                    {
                        result += "\n";
                        counter = 0;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Clears the TextBlock and rebuilds it from text with b, i, u, color and size tags plus
        /// tab and br shortcuts. Each opening tag saves the current state on its stack, and each
        /// closing tag restores it, or the plain default when nothing is left to restore. Tags are
        /// case-sensitive, and unrecognised tags stay as literal text.
        /// </summary>
        public static void SetFormattedTextBlockText(System.Windows.Controls.TextBlock tb, string input)
        {
            tb.Inlines.Clear();

            input = input.Replace("<tab/>", "    ");
            input = input.Replace("<tab>", "    ");
            input = input.Replace("<br/>", "\n");
            input = input.Replace("<br>", "\n");
            // The capturing group makes Split keep each tag as its own element, with empty strings
            // between adjacent tags: "a<b>b</b>" gives "a", "<b>", "b", "</b>", "".
            string[] parts = System.Text.RegularExpressions.Regex.Split(input, "(</?b>|</?i>|</?u>|<color=[^>]+>|</color>|<size=[^>]+>|</size>)");

            Stack<bool> boldStack = new Stack<bool>();
            Stack<bool> italicStack = new Stack<bool>();
            Stack<bool> underlineStack = new Stack<bool>();
            Stack<System.Windows.Media.Brush> colorStack = new Stack<System.Windows.Media.Brush>();
            Stack<double?> fontSizeStack = new Stack<double?>();

            bool isBold = false;
            bool isItalic = false;
            bool isUnderline = false;
            System.Windows.Media.Brush? currentColor = null;
            double? currentFontSize = null;

            foreach (string part in parts)
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }

                if (part == "<b>")
                {
                    boldStack.Push(isBold);
                    isBold = true;
                    continue;
                }
                else if (part == "<i>")
                {
                    italicStack.Push(isItalic);
                    isItalic = true;
                    continue;
                }
                else if (part == "<u>")
                {
                    underlineStack.Push(isUnderline);
                    isUnderline = true;
                    continue;
                }
                else if (part == "</b>")
                {
                    isBold = (boldStack.Count > 0) ? boldStack.Pop() : false;
                    continue;
                }
                else if (part == "</i>")
                {
                    isItalic = (italicStack.Count > 0) ? italicStack.Pop() : false;
                    continue;
                }
                else if (part == "</u>")
                {
                    isUnderline = (underlineStack.Count > 0) ? underlineStack.Pop() : false;
                    continue;
                }

                // Since tags were split out, a part that matches here is a whole opening color
                // tag.
                var regexColor = System.Text.RegularExpressions.Regex.Match(part, @"<color=([^>]+)>");
                if (regexColor.Success)
                {
                    colorStack.Push(currentColor);

                    try
                    {
                        // BrushConverter accepts named colors and hex forms such as "#FF0000";
                        // anything else gives black, and the previous color is still pushed so
                        // "</color>" restores it.
                        currentColor = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(regexColor.Groups[1].Value);
                    }
                    catch
                    {
                        currentColor = System.Windows.Media.Brushes.Black;
                    }
                    continue;
                }
                
                if (part == "</color>")
                {
                    currentColor = (colorStack.Count > 0) ? colorStack.Pop() : null;
                    continue;
                }

                var regexFontSize = System.Text.RegularExpressions.Regex.Match(part, @"<size=([^>]+)>");
                if (regexFontSize.Success)
                {
                    fontSizeStack.Push(currentFontSize);

                    // Parsed with the current culture; an unparseable size keeps the current size,
                    // but a value is still pushed so the matching "</size>" pops correctly.
                    if (double.TryParse(regexFontSize.Groups[1].Value, out double fontSize))
                    {
                        currentFontSize = fontSize;
                    }
                    continue;
                }

                if (part == "</size>")
                {
                    currentFontSize = (fontSizeStack.Count > 0) ? fontSizeStack.Pop() : null;
                    continue;
                }

                // Only properties that were set are applied, so unstyled text inherits the
                // TextBlock's own font and color.
                var run = new Run(part);
                if (isBold)
                    run.FontWeight = System.Windows.FontWeights.Bold;
                if (isItalic)
                    run.FontStyle = System.Windows.FontStyles.Italic;
                if (isUnderline)
                    run.TextDecorations = System.Windows.TextDecorations.Underline;
                if (currentColor != null)
                    run.Foreground = currentColor;
                if (currentFontSize != null && currentFontSize.HasValue)
                    run.FontSize = currentFontSize.Value;

                tb.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Expects exactly "x,y" in invariant culture: "1.5,2" gives (1.5, 2), while "1,5,2" or
        /// "a,2" keep both defaults, because X and Y are assigned only after both parse.
        /// </summary>
        public static System.Windows.Point ParsePoint(string str, double defaultX, double defaultY)
        {
            var point = new System.Windows.Point(defaultX, defaultY);

            if (!string.IsNullOrWhiteSpace(str))
            {
                var pointParts = str.Split(',');
                if (pointParts.Length == 2)
                {
                    if (double.TryParse(pointParts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                        double.TryParse(pointParts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double y))
                    {
                        point.X = x;
                        point.Y = y;
                    }
                }
            }

            return point;
        }

        /// <summary>
        /// Same format and fallback rules as the double overload, with each part parsed as an int.
        /// </summary>
        public static System.Drawing.Point ParsePoint(string str, int defaultX, int defaultY)
        {
            var point = new System.Drawing.Point(defaultX, defaultY);

            if (!string.IsNullOrWhiteSpace(str))
            {
                var pointParts = str.Split(',');
                if (pointParts.Length == 2)
                {
                    if (int.TryParse(pointParts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out int x) &&
                        int.TryParse(pointParts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out int y))
                    {
                        point.X = x;
                        point.Y = y;
                    }
                }
            }

            return point;
        }

        public static System.Drawing.Point ToDrawingPoint(System.Windows.Point point)
        {
            // Math.Round uses banker's rounding by default: 2.5 becomes 2 and 3.5 becomes 4.
            return new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
        }

        public static System.Windows.Point ToWindowsPoint(System.Drawing.Point point)
        {
            return new System.Windows.Point(point.X, point.Y);
        }

        /// <summary>
        /// Parses with the current culture; null, non-numeric or out-of-range text returns
        /// defaultValue.
        /// </summary>
        public static int StrToInt(string value, int defaultValue = 0)
        {
            try
            {
                return int.Parse(value);
            }
            catch
            {
                return defaultValue;
            }

        }

        public static bool DirHasWriteAccess(string dir)
        {
            try
            {
                // A GUID in the name keeps concurrent probes from colliding with each other or
                // with existing files.
                var filePath = Path.Combine(dir, ".p2p_write_test_" + Guid.NewGuid().ToString("N"));

                // DeleteOnClose removes the probe file when the using declaration disposes the
                // stream at method exit; any failure, including a missing directory, returns
                // false.
                using var _ = File.Create(filePath, 1, FileOptions.DeleteOnClose);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks up to the nearest existing ancestor and tests that: for "C:\a\b\new" where only
        /// "C:\a" exists, "C:\a" is probed. It returns false if even the root does not exist.
        /// </summary>
        public static bool ParentDirHasWriteAccess(string dir)
        {
            var fullPath = Path.GetFullPath(dir);
            var parentDir = fullPath;
            while (!Directory.Exists(parentDir))
            {
                parentDir = Path.GetDirectoryName(parentDir);
                if (parentDir == null)
                    return false; // we couldn't find a parent dir that exists
            }

            return DirHasWriteAccess(parentDir);
        }

        /// <summary>
        /// Entries with the value false mark read-only directories. The check is a case-insensitive
        /// prefix match, so a read-only "C:\data" also matches "C:\data2\x".
        /// </summary>
        public static bool IsUnderReadOnlyParent(ConcurrentDictionary<string, bool> knownDirs, string dir)
        {
            foreach (var knownDir in knownDirs)
            {
                if (!knownDir.Value)
                {
                    // its a read-only dir, see if its a parent
                    if (dir.StartsWith(knownDir.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

    }
}
