/*
 * Static helpers shared by a WPF application: file-type tests and dialog filters built from
 * extension lists, text, time and size formatting, password-based string encryption, generated
 * test-card and colour-swatch PNGs, thumbnails, widget config lookup, and grip and playback
 * mappings. Thumbnails are written beside their media as the full file name plus thumbExt. The
 * test card and swatch generators write their PNG and then call thumbFromMedia. thumbFromMedia
 * tries a shell thumbnail, then an external player executable, then a shell lookup that also
 * allows icons. Widget config lookups share one lazily created static cache keyed by path, which
 * is refreshed only through updateWidgetConfigDataCache. Preview requests reach a running player
 * window by WM_COPYDATA, or start the player when no such window is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Policy;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using System.Xml;
using Acquire;
using Microsoft.WindowsAPICodePack.Shell;
using BraraRia.Configuration;

namespace BraraRia
{
    public class Utils
    {
        /// <summary>
        /// Bit flags for media kinds. GetFileType returns the matching value, so callers can AND it
        /// with an allowed mask. FILE_TYPE_ALL_SUPPORTED is the three bits together, 7, and
        /// FILE_TYPE_ANY is 0, so it sets no bit.
        /// </summary>
        public const ushort FILE_TYPE_ANY = 0;
        public const ushort FILE_TYPE_VIDEO = 1;
        public const ushort FILE_TYPE_PICTURE = 2;
        public const ushort FILE_TYPE_WIDGET = 4;
        public const ushort FILE_TYPE_ALL_SUPPORTED = (1 + 2 + 4);

        /// <summary>
        /// Semicolon list of patterns used both in dialog filters and by IsVideo, which searches it
        /// for a file's extension. It also holds audio extensions such as .mp3, .wav and .mid, so
        /// those files count as video.
        /// </summary>
        public const string videoFileExts = "*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b";
        public const string pictureFileExts = "*.jpg;*.jpeg;*.png";
        public const string widgetFileExts = "*.dll;";

        /// <summary>
        /// Each filter is a "label|patterns" pair in the file-dialog filter syntax, and pairs are
        /// joined with "|". allFilters therefore offers four choices: media, video, pictures and
        /// All.
        /// </summary>
        public const string videoFilters = @"Video (*.avi;*.mov;*.mp4;...)|" + videoFileExts;
        public const string pictureFilters = @"Pictures|" + pictureFileExts;
        public const string mediaFilters = @"Media (*.*)|" + videoFileExts + ";" + pictureFileExts;
        public const string widgetFilters = @"Widgets|" + widgetFileExts;
        public const string allFilters = mediaFilters + "|" + videoFilters + "|" + pictureFilters + "|All|*.*";
        public const string modelFilters = "All|*.*";

        /// <summary>
        /// Window message number of WM_COPYDATA. The COPYDATA_ values go in the message's dwData so
        /// the receiving window can tell a preview request from a pause request.
        /// </summary>
        private const uint WM_COPYDATA = 74;
        public const int COPYDATA_PREVIEW_MEDIA = 61811;
        public const int COPYDATA_PREVIEW_PAUSE = 61812;
        public const int COPYDATA_TRANSITION_PRESET = 186036605;

        /// <summary>
        /// Turns hue, lightness and saturation, each on the 0 to 240 scale, into a Win32 COLORREF,
        /// which makeColourSwatch converts with ColorTranslator.FromWin32.
        /// </summary>
        [DllImport("shlwapi.dll")]
        public static extern int ColorHLSToRGB(int H, int L, int S);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out System.Windows.Point lpPoint);

        /// <summary>
        /// Managed mirror of the Win32 COPYDATASTRUCT, passed by reference with WM_COPYDATA; lpData
        /// is marshalled as a pointer to an ANSI copy of the string.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        public static string MakeUID()
        {
            // A new GUID's 36-character text with its four hyphens removed and upper-cased, so it
            // is always 32 hex digits; newWidgetConfig uses it to make config file names unique.
            return System.Guid.NewGuid().ToString().Replace("-", "").ToUpper();
        }

        public static int StrToInt(string value, int defaultValue = 0)
        {
            // Any failure of Int32.Parse gives defaultValue, whether the input is null, blank,
            // non-numeric or outside the int range. Parsing follows the current culture and
            // accepts surrounding spaces and a sign.
            try
            {
                return Int32.Parse(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Convert DateTime to Unix Seconds
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static long DateTimeToUnix(DateTime dateTime)
        {
            // The epoch value is built with an unspecified kind, and DateTime subtraction ignores
            // kinds, so dateTime's clock value is read as if it were UTC and a local time is not
            // converted first. The cast cuts fractional seconds toward zero.
            return (long)(dateTime - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// Convert Unix seconds to DateTime
        /// </summary>
        /// <param name="secondSinceEpoch"></param>
        /// <returns></returns>
        public static DateTime UnixToDateTime(long secondSinceEpoch)
        {
            // The DateTime of the offset holds the UTC clock value with an unspecified kind. That
            // matches how DateTimeToUnix reads its input, so the two round-trip whole seconds.
            return DateTimeOffset.FromUnixTimeSeconds(secondSinceEpoch).DateTime;
        }
        public static String IncludeTrailingPathDelimiter(string path)
        {
            // Only the platform separator is checked, so on Windows a path ending in "/" still
            // gains a backslash, and an empty path becomes just the separator.
            string delimiter = Path.DirectorySeparatorChar.ToString();
            if (!path.EndsWith(delimiter))
                path = path + delimiter;
            return path;
        }
        public static String ExcludeTrailingPathDelimiter(string path)
        {
            string delimiter = Path.DirectorySeparatorChar.ToString();
            // At most one trailing separator is removed, so a path ending in two keeps one.
            if (path.EndsWith(delimiter))
                path = path.Remove(path.Length - 1);
            return path;
        }
        public static string EllipseString(string text, int maxLength)
        {
            // Example: 15 characters with maxLength 10 gives the first 7 plus "...", exactly 10.
            // For maxLength below 3 the result is just "...", which is then longer than the limit.
            if (text.Length <= maxLength)
                return text;
            return text.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }
        public static List<string> SplitExact(string text, char seperator, int count, string defValue)
        {
            // Always returns count items. "a,b" split on ',' with count 3 and defValue "x" gives
            // a, b, x, and items past count are dropped.
            string[] items = text.Split(seperator);
            List<string> result = new List<string>();
            for (int i = 0; i < count; i++)
            {
                if (i < items.Length)
                    result.Add(items[i]);
                else
                    result.Add(defValue);
            }
            return result;
        }

        public static String NowUTC()
        {
            // Two-digit year and 24-hour clock. In a custom pattern ':' is the current culture's
            // time separator, so that character can differ by culture, while '-' is literal.
            return DateTime.UtcNow.ToString("yy-MM-dd HH:mm:ss");
        }

        public static string XmlHash(XmlDocument myDoc)
        {
            return Acquire.Crypto.XmlHash(myDoc);
        }
        public static string StringListToCommaString(List<string> items)
        {
            // Joins with ", " and then swaps the last ", " for " & ", so a, b and c give "a, b &
            // c". A single item comes back unchanged, and an empty list gives "".
            string result = "";
            foreach(string item in items)
            {
                if (result != "")
                    result += ", ";
                result += item;
            }
            // replace last comma with &
            int last_comma = result.LastIndexOf(", ");
            if (last_comma > -1)
                result = result.Remove(last_comma, 2).Insert(last_comma, " & ");

            return result;
        }
        // monitor: the screen the program is to show on; 0, the primary, is where Windows opens a program started without one
        public static bool execute(string fileName, string args, bool wait, EventHandler _exitCallback = null, int monitor = 0)
        {
            // Returns false only if setting up or starting the process throws, for example when
            // the file cannot be found. With wait set, the caller's thread blocks until the
            // program exits. The exit callback depends on EnableRaisingEvents; without it Exited
            // is never raised.
            try
            {
                Process prc = new Process();
                prc.StartInfo.FileName = fileName;
                prc.StartInfo.Arguments = args;
                if (_exitCallback != null)
                {
                    prc.EnableRaisingEvents = true;
                    prc.Exited += _exitCallback;
                }
                prc.Start();
                if (wait)
                    prc.WaitForExit();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static string md5(string value)
        {
            return Acquire.Crypto.MD5(value);
        }
        public static string getFileVersion(string fileName)
        {
            // Gives "" when the file is missing or has no version resource; otherwise it gives the
            // version text exactly as stored in the file.
            if (File.Exists(fileName))
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
                if (fileVersionInfo.FileVersion != null)
                    return fileVersionInfo.FileVersion;
            }
            return "";
        }
        public static bool isNumeric(string s)
        {
            // Every character must be a Unicode decimal digit, so signs, spaces and decimal points
            // fail. An empty string passes the loop and is then rejected by the final check, while
            // null makes the loop throw.
            foreach(char c in s)
            {
                if (!char.IsDigit(c))
                    return false;
            }
            return (!String.IsNullOrEmpty(s));
        }
        public static void setTextBoxTextAndResetUndo(TextBox textBox, string text)
        {
            // Setting UndoLimit to 0 empties the undo stack, so the new text is set with no undo
            // entry. Setting it back to -1 restores an unlimited history that starts from this
            // text.
            textBox.UndoLimit = 0;
            textBox.Text = text;
            textBox.UndoLimit = -1;
        }


        /// <summary>
        /// Suffix added to a media file's full name, extension included, to name its thumbnail PNG:
        /// clip.mp4 gets clip.mp4.thm.
        /// </summary>
        public static string thumbExt = ".thm";
        /// <summary>
        /// Fixed salt used only by decrypt, to read the older form that has no "$" mark.
        /// </summary>
        static byte[] encryptionSalt = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D };
        /// <summary>
        /// PBKDF2 iteration count for the "$" form, used by both encrypt and decrypt. Changing it
        /// gives a different key, so existing "$" values would no longer decrypt and would come
        /// back unchanged.
        /// </summary>
        const int encryptionIterations = 600000;
        static public string encrypt(string value, string password)
        {
            // An empty password leaves the value as plain text. decrypt does the same, so values
            // stored without a password are read back unchanged.
            if (password.Length == 0)
                return value;
            try
            {
                // A random salt and IV for each value; "$" marks this form, and the salt and IV lead the text.
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                // PBKDF2 with SHA-256 yields the 32-byte key, so AES runs with a 256-bit key. The
                // salt and IV written first become the 32 leading bytes that decrypt slices as
                // binData[..16] and binData[16..32]. Because "$" is not a Base64 character,
                // decrypt can tell the forms apart by the first character alone.
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, salt, encryptionIterations, HashAlgorithmName.SHA256);
                System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create();
                aes.Key = pdb.GetBytes(32);
                aes.IV = RandomNumberGenerator.GetBytes(16);
                aes.Padding = PaddingMode.PKCS7;
                MemoryStream stream = new MemoryStream();
                stream.Write(salt);
                stream.Write(aes.IV);
                CryptoStream crypt = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write);
                byte[] utfD1 = System.Text.Encoding.UTF8.GetBytes(value);
                crypt.Write(utfD1, 0, utfD1.Length);
                // FlushFinalBlock writes the last block with its PKCS7 padding; without it the
                // tail of the value would be missing from stream. On any exception the plain value
                // is returned unchanged.
                crypt.FlushFinalBlock();
                crypt.Close();
                pdb.Reset();
                return "$" + Convert.ToBase64String(stream.ToArray());
            }
            catch (Exception ex)
            {
                return value;
            }
        }
        static public string decrypt(string value, string password)
        {
            if (password.Length == 0)
                return value;
            try
            {
                // A value without "$" is in the earlier form: fixed salt, IV derived from the password.
                bool salted = value.StartsWith("$");
                // For text that was never encrypted, Base64 decoding usually throws. A wrong
                // password usually fails the padding check. In either case the catch hands the
                // input back unchanged, so unencrypted values pass through decrypt.
                byte[] binData = Convert.FromBase64String(salted ? value.Substring(1) : value);
                // The unmarked form uses this constructor's defaults, SHA-1 and 1000 iterations,
                // with the fixed salt. Its IV is the next 16 bytes of the same derived stream
                // after the 32-byte key, so the order of the two GetBytes calls matters.
                Rfc2898DeriveBytes pdb = salted ? new Rfc2898DeriveBytes(password, binData[..16], encryptionIterations, HashAlgorithmName.SHA256) : new Rfc2898DeriveBytes(password, encryptionSalt);
                System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create();
                aes.Key = pdb.GetBytes(32);
                aes.IV = salted ? binData[16..32] : pdb.GetBytes(16);
                aes.Padding = PaddingMode.PKCS7;
                MemoryStream stream = new MemoryStream();
                CryptoStream crypt = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Write);
                // In the "$" form the ciphertext starts after the 16-byte salt and the 16-byte IV,
                // at byte 32; in the old form it starts at byte 0.
                int start = salted ? 32 : 0;
                crypt.Write(binData, start, binData.Length - start);
                crypt.Flush();
                // Closing the CryptoStream finishes the final block and strips the padding before
                // the bytes are read back as UTF-8.
                crypt.Close();
                pdb.Reset();
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
            catch (Exception ex)
            {
                return value;
            }
        }

        /// <summary>
        /// Draws a calibration card of width by height pixels and writes it as a PNG, plus its
        /// thumbnail when makeThumb is set. Any exception gives false. For example, a shorter side
        /// under 5 makes the hatch spacing 0, the division in the first loop throws, and the result
        /// is false.
        /// </summary>
        public static bool makeTestCard(string fileName, string name, int width, int height, bool makeThumb = true)
        {
            try
            {
                Brush backgroundBrush = System.Windows.Media.Brushes.Black;               // test-card background fill
                Brush crossHatchBrush = System.Windows.Media.Brushes.Green;              // cross hatch pen
                int crossHatchSize = 2;                                 // cross hatch num
                Brush limitBoundaryBrush = System.Windows.Media.Brushes.Blue;            // limit safety boundary
                int limitBoundaryPercent = 5;                           // limit safety boundary percentage
                Brush lineBorderBrush = System.Windows.Media.Brushes.Red;               // red cross through
                Brush fontBrush = System.Windows.Media.Brushes.White;                    // font color
                int fontPercentMain = 10;                               // percentage (orientation height percentage) to use for title text
                int fontPercentDim = 5;                                 // size of (width x height) text

                // The shorter side drives every proportion below: hatch spacing, circle size and
                // text size.
                bool landscape = width >= height;

                int width_2 = width / 2;
                int height_2 = height / 2;

                Point screen_center = new Point(width_2, height_2);

                DrawingVisual drawingVisual = new DrawingVisual();
                DrawingContext drawingContext = drawingVisual.RenderOpen();

                drawingContext.DrawRectangle(backgroundBrush, null, new Rect(0, 0, width, height));

                // hatch lines
                int hatchSpacing = (landscape) ? height / limitBoundaryPercent : width / limitBoundaryPercent;
                // Hatch spacing is one fifth of the shorter side. Each loop starts at the centre
                // minus a whole number of spacings, so one line passes exactly through the centre.
                // Example 1920 x 1080: spacing is 216. 960 / 216 truncates to 4, so vertical lines
                // start at 96 and run 312, 528 and on up to 1824, passing through 960. 540 / 216
                // truncates to 2, so horizontal lines start at 108 and include 540.
                for (int x = width_2 - (int)(Math.Truncate((decimal)(width_2 / hatchSpacing)) * hatchSpacing); x <= width; x = x + hatchSpacing)
                {
                    drawingContext.DrawLine(new Pen(limitBoundaryBrush, crossHatchSize), new Point(x, 0), new Point(x, height));
                }
                for (int y = height_2 - (int)(Math.Truncate((decimal)height_2 / hatchSpacing)) * hatchSpacing; y <= height; y = y + hatchSpacing)
                {
                    drawingContext.DrawLine(new Pen(limitBoundaryBrush, crossHatchSize), new Point(0, y), new Point(width, y));
                }

                // cross hatch circles
                int maxbound = (landscape) ? height : width;
                // Each circle's diameter is the shorter side. Circles sit one diameter apart along
                // the longer axis, centred on its middle line, so the central one touches both
                // long edges. Example 1920 x 1080: diameter 1080, start 960 - ceil(960 / 1080) *
                // 1080 = -120, giving centres -120, 960 and 2040. The loop stops once a circle's
                // near edge passes 1920.
                int crossDiameterHalf = maxbound / 2;
                int xstart = (landscape) ?
                    width_2 - (int)(Math.Ceiling((decimal)(width_2) / maxbound) * maxbound) : height_2 - (int)(Math.Ceiling((decimal)(height_2) / maxbound) * maxbound);
                int xend = (landscape) ? width : height;
                for (int x = xstart; x - crossDiameterHalf <= xend; x = x + maxbound)
                {
                    drawingContext.DrawEllipse(null, new Pen(crossHatchBrush, crossHatchSize), (landscape) ? new Point(x, height_2) : new Point(width_2, x), crossDiameterHalf, crossDiameterHalf);
                }

                // red cross through (shows exact boundary edge)
                drawingContext.DrawLine(new Pen(lineBorderBrush, crossHatchSize), new Point(0, 0), new Point(width, height));
                drawingContext.DrawLine(new Pen(lineBorderBrush, crossHatchSize), new Point(width, 0), new Point(0, height));

                // title text centered
                int fontSizePercentMain = (landscape) ? height / 100 * fontPercentMain : width / 100 * fontPercentMain;
                // Text size is a percentage of the shorter side, with the integer division done
                // first: 1080 / 100 * 10 = 100, then scaled by 72 / 96 to an em size of 75. The
                // title starts one size above the centre, at 440 here, and the size line below
                // starts at the centre. Setting MaxTextWidth to the card width lets Center
                // alignment centre each line across the card.
                FormattedText ft = new FormattedText(name, CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), fontSizePercentMain * 72.0 / 96.0 /*format to pt*/, fontBrush, VisualTreeHelper.GetDpi(drawingVisual).PixelsPerDip);
                ft.MaxTextWidth = width;
                ft.MaxTextHeight = height;
                ft.TextAlignment = TextAlignment.Center;
                drawingContext.DrawText(ft, new Point(0, height_2 - fontSizePercentMain));

                // width height text center below main title
                int fontSizePercentDim = (landscape) ? height / 100 * fontPercentDim : width / 100 * fontPercentDim;
                // The dimension line uses the 5 percent size, 1080 / 100 * 5 = 50 before scaling,
                // and reads for example "1920px x 1080px".
                ft = new FormattedText(width.ToString() + "px x " + height.ToString() + "px", CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), fontSizePercentDim * 72.0 / 96.0 /*format to pt*/, fontBrush, VisualTreeHelper.GetDpi(drawingVisual).PixelsPerDip);
                ft.MaxTextWidth = width;
                ft.MaxTextHeight = height;
                ft.TextAlignment = TextAlignment.Center;
                drawingContext.DrawText(ft, new Point(0, height_2));

                drawingContext.Close();

                // Rendering at 96 DPI makes one drawing unit one pixel, matching the coordinates
                // above.
                RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(drawingVisual);

                FileStream outStream = new FileStream(fileName, FileMode.Create);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(outStream);
                outStream.Close();
                
                // The thumbnail is written beside the PNG as fileName plus thumbExt.
                if (makeThumb)
                    thumbFromMedia(fileName, true);

                return true;

            } catch
            {
                return false;
            }
        }
        /// <summary>
        /// Fills width by height with a grid of colour chips at full saturation, hue changing
        /// across the grid and lightness changing down it. It then writes the PNG and its
        /// thumbnail; any exception gives false.
        /// </summary>
        public static bool makeColourSwatch(string fileName, int width, int height)
        {
            try
            {
                Brush backgroundBrush = System.Windows.Media.Brushes.Black;               // test-card background fill
                int crossHatchSize = 1;                                 // cross hatch num
                double chips = 16.0f;

                bool landscape = width >= height;

                int width_2 = width / 2;
                int height_2 = height / 2;

                DrawingVisual drawingVisual = new DrawingVisual();
                DrawingContext drawingContext = drawingVisual.RenderOpen();

                double x_step, y_step;
                // The shorter side is cut into 16 chips. The longer side gets as many chips as
                // that size fits, rounded up, so chips are at most square and the columns fill the
                // width. Example 1920 x 1080: y_step is 67.5, 1920 / 67.5 = 28.4 rounds up to 29,
                // and x_step is about 66.2.
                if (landscape)
                {
                    y_step = height / chips;
                    x_step = width / Math.Ceiling(width / y_step);
                } else
                {
                    x_step = width / chips;
                    y_step = height / Math.Ceiling(height / x_step);
                }
                double x_count = width / x_step;
                double x_div = 1.0f / x_count;
                double y_count = (height / y_step);
                // Dividing by y_count + 6 and offsetting each row by 3 keeps lightness away from
                // both ends of the scale. With 16 rows the loop runs y from 0 to 16, so lightness
                // goes from 3 / 22 to 19 / 22 and never reaches black or white.
                double y_div = 1.0f / (y_count + 6);
                double draw_x = 0.0f;
                double draw_y = 0.0f;
                double light = 1.0f;

                for (int y = 0; y < y_count + 1; y++)
                {
                    double yy = (y + 3) * y_div;
                    for (int x = 0; x < x_count; x++)
                    {
                        double xx = x * x_div;
                        // Hue is x / x_count of 240, so columns go from 0 up to just below a full
                        // turn. ColorHLSToRGB takes all three values on its 0 to 240 scale, and
                        // the COLORREF is turned into a WPF colour through System.Drawing.
                        System.Drawing.Color c = System.Drawing.ColorTranslator.FromWin32(ColorHLSToRGB((int)(240 * xx), (int)(240 * yy), (int)(240 * light)));
                        // Each chip is outlined by a 1-unit black pen, which draws the grid lines
                        // between chips.
                        drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B)), new Pen(backgroundBrush, crossHatchSize), new Rect(draw_x, draw_y, x_step, y_step));
                        draw_x += x_step;
                    }
                    draw_x = 0.0f;
                    draw_y += y_step;
                }

                drawingContext.Close();

                RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(drawingVisual);

                FileStream outStream = new FileStream(fileName, FileMode.Create);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(outStream);
                outStream.Close();

                thumbFromMedia(fileName, true);

                return true;

            }
            catch
            {
                return false;
            }
        }
        public static string SafeFilename(string fileName)
        {
            // Every character that is invalid in a file name, path separators included, becomes
            // '_', so "a/b:c" gives "a_b_c". Valid names come back unchanged.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }
        public static void thumbFromIcon(string srcFile, string dstFile)
        {
            // Writes the icon the shell associates with srcFile as a PNG at dstFile plus thumbExt.
            // Any failure, such as a missing source, is ignored and leaves no thumbnail.
            try
            {
                string dstIcon = dstFile + thumbExt;
                BitmapSource myBitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
               System.Drawing.Icon.ExtractAssociatedIcon(srcFile).Handle,
               System.Windows.Int32Rect.Empty,
               BitmapSizeOptions.FromEmptyOptions());
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(myBitmapSource));
                using (Stream outStream = File.Create(dstIcon))
                {
                    encoder.Save(outStream);
                }
            }
            catch
            {

            }
        }
        public static bool thumbFromMedia(string fileName, bool retryMediaPlayer = true)
        {
            // A path the shell cannot open throws here, before the try, and the exception leaves
            // this method. On the first pass ThumbnailOnly asks the shell for a real thumbnail and
            // not an icon. The recursive pass keeps the default option, which lets the shell
            // return an icon.
            ShellFile shellFile = ShellFile.FromFilePath(fileName);
            if (retryMediaPlayer)
                shellFile.Thumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;
            try
            {
                // Reading MediumBitmapSource can throw when the shell has no thumbnail, and that
                // falls through to the player fallback below. The method returns true only when
                // this shell path writes the file.
                BitmapSource bitmapSource = shellFile.Thumbnail.MediumBitmapSource;
                if (bitmapSource != null)
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();

                        using (FileStream outStream = new FileStream(fileName + Utils.thumbExt, FileMode.Create))
                    {
                        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                        encoder.Save(outStream);
                        return true;
                    }
                }
            }
            catch
            {
            }

            // When the shell fails on the first pass, the external player is asked to make the
            // thumbnail. Only if that also fails does the method retry with icons allowed. The
            // second pass has retryMediaPlayer false, so it cannot recurse again.
            if (retryMediaPlayer && !ThumbnailMediaInMediaPlayer(fileName, 256, 256))
            {
                // as a last resort, get the built-in/user defined application icon
                return thumbFromMedia(fileName, false);
            }

            return false;
        }

        public static bool ThumbnailMediaInMediaPlayer(string fileName, int thumbWidth, int thumbHeight)
        {
            // result changes only in the Exited handler, where exit code 1 means the player wrote
            // the thumbnail. The call waits for the player to finish. If the executable or the
            // media file is missing, result stays false.
            bool result = false;
            string thumbnailExePath = Acquire.ExternalEvents.findAcquireFolder() + "Acquire Media Player.exe";
            if (File.Exists(thumbnailExePath) && File.Exists(fileName))
            {
                // Arguments are the quoted media path, then -mt with the thumbnail suffix and the
                // requested width and height, 256 x 256 when called from thumbFromMedia.
                execute(thumbnailExePath, "\"" + fileName + "\" -mt " + Utils.thumbExt + " " + thumbWidth.ToString() + " " + thumbHeight.ToString(), true, (_sender, _e) =>
                {
                    Process prc = (Process)_sender;
                    result = (prc.ExitCode == 1);
                });
            }
            return result;
        }
        public static bool controlPressed()
        {
            // True while either Ctrl key is down, but not when C, V, N, Z or S is also down, so
            // those Ctrl shortcuts do not count as a plain Ctrl press.
            bool retVal = false;
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (!(Keyboard.IsKeyDown(Key.C) || Keyboard.IsKeyDown(Key.V) || Keyboard.IsKeyDown(Key.N) || Keyboard.IsKeyDown(Key.Z) || Keyboard.IsKeyDown(Key.S)))
                    retVal = true;
            }
            return retVal;
        }

        public static bool shiftPressed()
        {
            return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        }

        public static bool IsVideo(string fileName)
        {
            // The lower-cased extension, dot included, is searched for as a substring of the
            // pattern list. A file without an extension gives "" and fails.
            string fileExt = System.IO.Path.GetExtension(fileName).ToLower();
            return (!string.IsNullOrEmpty(fileExt) && (videoFileExts.Contains(fileExt)));
        }

        public static bool IsPicture(string fileName)
        {
            string fileExt = System.IO.Path.GetExtension(fileName).ToLower();
            return (!string.IsNullOrEmpty(fileExt) && (pictureFileExts.Contains(fileExt)));
        }

        public static bool IsWidget(string fileName)
        {
            // Case-insensitive exact comparison with widgetExt, so any .dll counts as a widget;
            // IsWidgetConfig does the same with any .xml.
            return (System.IO.Path.GetExtension(fileName).ToLower() == widgetExt.ToLower());
        }
        public static bool IsWidgetConfig(string fileName)
        {
            return (System.IO.Path.GetExtension(fileName).ToLower() == widgetConfigExt.ToLower());
        }

        public static void PreviewMedia(string fileName)
        {
            // The player is found by its window class name. SendMessage does not return until that
            // window has handled the message. dwData carries the preview id and cbData the file
            // name's character count.
            IntPtr apiWindow = FindWindow("Acquire Media Player", null);
            if (apiWindow != IntPtr.Zero)
            {
                COPYDATASTRUCT cds;
                cds.dwData = new IntPtr(Utils.COPYDATA_PREVIEW_MEDIA);
                cds.cbData = fileName.Length;
                cds.lpData = fileName;
                SendMessage(apiWindow, Utils.WM_COPYDATA, IntPtr.Zero, ref cds);
            }
            else
            {
                // When no player window is found, the player is started with the quoted file path
                // and the call returns at once. Nothing happens if either file is missing.
                string acquireMediaPlayerExePath = Acquire.ExternalEvents.findAcquireFolder() + "Acquire Media Player.exe";
                if (File.Exists(acquireMediaPlayerExePath) && File.Exists(fileName))
                {
                    execute(acquireMediaPlayerExePath, "\"" + fileName + "\"", false);
                }
            }
        }

        // loads the whole image into memory so the file is not kept open
        public static BitmapImage loadBitmap(string fileName)
        {
            BitmapImage bitmapImage = new BitmapImage();
            FileStream imgFile = File.OpenRead(fileName);
            bitmapImage.BeginInit();
            // OnLoad makes EndInit read the whole image, and Freeze makes the bitmap read-only and
            // usable from other threads. A missing or unreadable file throws to the caller.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = imgFile;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            imgFile.Close();
            imgFile.Dispose();
            return bitmapImage;
        }

        [DllImport("user32.dll")]
        static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        // ownerHandle: a window kept disabled while the widget's editor runs; exitCallback: called when it exits
        public static bool editWidgetConfig(string mediaRoot, string mediaDir, string widgetConfigFilename, IntPtr windowHandle, string groupName, bool isTransition, IntPtr ownerHandle = default, EventHandler exitCallback = null)
        {
            // Runs the widget's editor executable for an existing config and waits for it to exit;
            // false when the config or the executable is missing. The widget name is read from the
            // config through the shared cache, and transitions are looked up in their own
            // repository.
            if (File.Exists(widgetConfigFilename))
            {
                string widgetFileName = widgetFromConfig(widgetConfigFilename, false);
                string scriptRepo = CConfigs.acquireWidgetsRepo;
                if (isTransition)
                    scriptRepo = CConfigs.acquireTransitionsRepo;
                // Two layouts are tried: repo + name + ".exe", then repo + name + "\" + name +
                // ".exe". The repository path is joined directly, so it has to end with a
                // separator.
                string widgetExePath = scriptRepo + widgetFileName + ".exe";
                if (!File.Exists(widgetExePath))
                {
                    // try full folder
                    widgetExePath = scriptRepo + widgetFileName + @"\" + widgetFileName + ".exe";
                }
                if (File.Exists(widgetExePath))
                {
                    try
                    {
                        // The owner is disabled before the blocking run and re-enabled in finally,
                        // so it comes back even if the launch throws. Trimming trailing
                        // backslashes keeps each quoted folder from ending in a backslash followed
                        // by a quote, which command-line parsing would read as an escaped quote.
                        if (ownerHandle != IntPtr.Zero)
                            EnableWindow(ownerHandle, false);
                        execute(widgetExePath, "-mr \"" + mediaRoot.TrimEnd(new char[] { '\\' }) + "\" -cf \"" + widgetConfigFilename + "\" -md \"" + mediaDir.TrimEnd(new char[] { '\\' }) + "\" -mw " + windowHandle.ToString() + " -gn \"" + groupName + "\"", true, exitCallback); ;
                        return true;
                    }
                    catch 
                    { 
                    }
                    finally
                    {
                        if (ownerHandle != IntPtr.Zero)
                            EnableWindow(ownerHandle, true);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// One cache entry: the widget name and hint read from a config file.
        /// </summary>
        public class WidgetConfigData
        {
            public string widgetName = "";
            public string hint = "";
        }

        /// <summary>
        /// Shared cache of config contents keyed by the exact path string and created on first use;
        /// the same file under a differently spelled path gets a separate entry.
        /// </summary>
        static Dictionary<string, WidgetConfigData> m_widgetConfigDataCache = null;

        public static string widgetExt = ".dll";
        public static string widgetConfigExt = ".xml";

        /// <summary>
        /// Returns the config's widget name, or its hint when hint is true. The file is read once,
        /// and later calls are served from the cache even if the file changes, until
        /// updateWidgetConfigDataCache refreshes it. A missing or unreadable file gives "" and is
        /// not cached, so a later call tries again.
        /// </summary>
        public static string widgetFromConfig(string widgetConfigFilename, bool hint = false)
        {
            if (m_widgetConfigDataCache == null)
                m_widgetConfigDataCache = new Dictionary<string, WidgetConfigData>();
            if (m_widgetConfigDataCache.ContainsKey(widgetConfigFilename))
            {
                if (!hint)
                    return m_widgetConfigDataCache[widgetConfigFilename].widgetName;
                return m_widgetConfigDataCache[widgetConfigFilename].hint;
            }
            else
            {
                if (File.Exists(widgetConfigFilename))
                {
                    XmlDocument xdoc = new XmlDocument();
                    try
                    {
                        xdoc.Load(widgetConfigFilename);
                        XmlElement xel = xdoc.DocumentElement;
                        WidgetConfigData dta = new WidgetConfigData();
                        dta.widgetName = XmlHelper.GetValue(xel, "widget", "");
                        dta.hint = XmlHelper.GetValue(xel, "hint", "");
                        m_widgetConfigDataCache.Add(widgetConfigFilename, dta);
                        return (hint) ? dta.hint : dta.widgetName;
                    }
                    catch
                    {
                    }
                }
            }
            return "";
        }

        public static void updateWidgetConfigDataCache(string widgetConfigFilename)
        {
            if (m_widgetConfigDataCache == null)
                m_widgetConfigDataCache = new Dictionary<string, WidgetConfigData>();
            // Only paths already in the cache are refreshed, so a config never read through
            // widgetFromConfig is left alone. Load errors here are not caught and reach the
            // caller.
            if (File.Exists(widgetConfigFilename) && m_widgetConfigDataCache.ContainsKey(widgetConfigFilename))
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(widgetConfigFilename);
                XmlElement xel = xdoc.DocumentElement;
                m_widgetConfigDataCache[widgetConfigFilename].widgetName = XmlHelper.GetValue(xel, "widget", "");
                m_widgetConfigDataCache[widgetConfigFilename].hint = XmlHelper.GetValue(xel, "hint", "");
            }
        }

        public static string newWidgetConfig(string widgetFileName)
        {
            string baseFileName = System.IO.Path.GetFileNameWithoutExtension(widgetFileName);
            // Example: Clock.dll becomes Clock_, then a 32-digit UID, then .xml, in the project
            // widgets folder. The folder string is joined directly, so it needs a trailing
            // separator. Save creates or overwrites the file, and its path is returned.
            string newWidgetConfigFilename = Configuration.CConfigs.projectWidgetsDir + baseFileName + "_" + Utils.MakeUID() + Utils.widgetConfigExt;
            XmlDocument xdoc = new XmlDocument();
            XmlHelper.makeBasicWidgetXML(xdoc, baseFileName);
            xdoc.Save(newWidgetConfigFilename);
            return newWidgetConfigFilename;
        }

        public static string bytesToSizeString(ulong bytes)
        {
            // Divides by 1024 at each step and picks the largest unit whose value is at least 1,
            // cutting to two decimals rather than rounding. 1536 gives "1.5 KB", 1610612736 gives
            // "1.5 GB", and anything under 1 MB, 0 included, is shown in KB. Decimal separators
            // follow the current culture.
            double kb = bytes / 1024f;
            double mb = (kb / 1024.0f);
            double gb = (mb / 1024.0f);
            if (gb >= 1.0)
                return (Math.Truncate(gb * 100.0) / 100.0f).ToString() + " GB";
            if (mb >= 1.0)
                return (Math.Truncate(mb * 100.0) / 100.0f).ToString() + " MB";
            return (Math.Truncate(kb * 100.0) / 100.0f).ToString() + " KB";
        }
        public static string durationString(long _seconds)
        {
            // Under 10 seconds, negatives included, the bare count is returned, such as "7s".
            if (_seconds < 10)
                return _seconds.ToString() + "s";

            int seconds = (int)(_seconds % 60);
            int minutes = (int)((_seconds / 60) % 60);
            int hours = (int)(_seconds / 3600);

            string sHours = hours.ToString();
            string sMinutes = minutes.ToString().PadLeft(2, '0');
            string sSeconds = seconds.ToString().PadLeft(2, '0');

            string result = "";
            if (hours > 0)
                result += sHours + "h ";
            // Zero parts are left out, but minutes are kept as "00m" between nonzero hours and
            // seconds. 3725 gives "1h 02m 05s", 3605 gives "1h 00m 05s", 3600 gives "1h" after
            // Trim, and 90 gives "01m 30s".
            if (minutes > 0 || (hours > 0 && seconds > 0))
                result += sMinutes + "m ";
            if (seconds > 0)
                result += sSeconds + "s";

            result = result.Trim();

            return result;
        }

        public static int GetFileType(string fileName)
        {
            // The values match the FILE_TYPE_ constants, and the first matching test wins: video,
            // then picture, then widget or widget config. 0 means none of them.
            int result = 0;
            if (Utils.IsVideo(fileName))
                result = 1;
            else if (Utils.IsPicture(fileName))
                result = 2;
            else if (Utils.IsWidget(fileName) || Utils.IsWidgetConfig(fileName))
                result = 4;
            return result;
        }

        public static string GetFileTypeFilter(ushort allowedTypes)
        {
            string filter = "";

            // Media comes first when both pictures and video are allowed, followed by the separate
            // picture and video entries. FILE_TYPE_ANY is 0, so the last test holds for every mask
            // and "All|*.*" always closes the list. A mask of 3 gives media, pictures, video and
            // All; 0 gives only All.
            if ((allowedTypes & Utils.FILE_TYPE_PICTURE) == Utils.FILE_TYPE_PICTURE && (allowedTypes & Utils.FILE_TYPE_VIDEO) == Utils.FILE_TYPE_VIDEO)
                filter += ((string.IsNullOrEmpty(filter)) ? "" : "|") + mediaFilters;
            if ((allowedTypes & Utils.FILE_TYPE_PICTURE) == Utils.FILE_TYPE_PICTURE)
                filter += ((string.IsNullOrEmpty(filter)) ? "" : "|") + pictureFilters;
            if ((allowedTypes & Utils.FILE_TYPE_VIDEO) == Utils.FILE_TYPE_VIDEO)
                filter += ((string.IsNullOrEmpty(filter)) ? "" : "|") + videoFilters;
            if ((allowedTypes & Utils.FILE_TYPE_WIDGET) == Utils.FILE_TYPE_WIDGET)
                filter += ((string.IsNullOrEmpty(filter)) ? "" : "|") + widgetFilters;
            if ((allowedTypes & Utils.FILE_TYPE_ANY) == Utils.FILE_TYPE_ANY)
                filter += ((string.IsNullOrEmpty(filter)) ? "" : "|") + "All|*.*";

            return filter;
        }

        /// <summary>
        /// A .dll path is reduced to its file name. A path under the project widgets or media
        /// folder loses that folder prefix, giving a name relative to it. Any other path is
        /// returned as is. The prefix tests are case-sensitive and apply only when the folder is
        /// set.
        /// </summary>
        public static string baseFilename(string fileName)
        {
            // standalone widget configuration
            if (Path.GetExtension(fileName).ToLower() == Utils.widgetExt.ToLower())
                return Path.GetFileName(fileName);
            // project widget configuration
            if (!string.IsNullOrEmpty(CConfigs.projectWidgetsDir) && fileName.StartsWith(CConfigs.projectWidgetsDir))
                return fileName.Remove(0, CConfigs.projectWidgetsDir.Length);
            // project media file
            if (!string.IsNullOrEmpty(CConfigs.projectMediaDir) && fileName.StartsWith(CConfigs.projectMediaDir))
                return fileName.Remove(0, CConfigs.projectMediaDir.Length);
            return fileName;
        }

        public static bool UpdatePlayerPlaylistOverlays(string playlistFileName, string groupName, string playlistName, string playerId, string overlayId)
        {
            // Finds the first group with a matching name, then the first playlist in it with a
            // matching name. Its overlays element is replaced by one holding a single player
            // element with id and overlay attributes, and the file is saved. Returns false when no
            // such playlist exists or loading or saving throws; later duplicates are left
            // untouched.
            XmlDocument xdoc = new XmlDocument();
            try
            {
                xdoc.Load(playlistFileName);
                XmlElement root = xdoc.DocumentElement;
                foreach (XmlElement group_element in root.SelectNodes("group"))
                {
                    if (groupName == XmlHelper.GetValue(group_element, "name", ""))
                    {
                        foreach (XmlNode playlistNode in group_element.SelectNodes("playlist"))
                        {
                            if (playlistName == XmlHelper.GetValue(playlistNode, "name", ""))
                            {
                                XmlNode overlaysNode = playlistNode.SelectSingleNode("overlays");
                                if (overlaysNode != null)
                                    playlistNode.RemoveChild(overlaysNode);
                                overlaysNode = xdoc.CreateElement("overlays");
                                playlistNode.AppendChild(overlaysNode);
                                XmlElement playerNode = xdoc.CreateElement("player");
                                overlaysNode.AppendChild(playerNode);
                                playerNode.SetAttribute("id", playerId);
                                playerNode.SetAttribute("overlay", overlayId);
                                xdoc.Save(playlistFileName);
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// True only for the four edge grips: top, right, bottom and left.
        /// </summary>
        public static bool GripIsSide(GripType gripType)
        {
            switch (gripType)
            {
                case GripType.gripT:
                case GripType.gripR:
                case GripType.gripB:
                case GripType.gripL:
                    return true;
            }
            return false;
        }
        public static bool GripIsRotate(GripType gripType)
        {
            return (gripType == GripType.gripRTL || gripType == GripType.gripRTR
                || gripType == GripType.gripRBL || gripType == GripType.gripRBR);
        }

        /// <summary>
        /// Returns a strip one unit thick along the chosen edge; the right and bottom strips start
        /// at rect.Right and rect.Bottom. Example: (10, 20, 100, 50) with right gives (110, 20, 1,
        /// 50). Any other side returns rect unchanged.
        /// </summary>
        public static System.Windows.Rect SideRect(System.Windows.Rect rect, Side side)
        {
            switch (side)
            {
                case Side.top:
                    return new System.Windows.Rect(rect.Left, rect.Top, rect.Width, 1);
                case Side.right:
                    return new System.Windows.Rect(rect.Right, rect.Top, 1, rect.Height);
                case Side.bottom:
                    return new System.Windows.Rect(rect.Left, rect.Bottom, rect.Width, 1);
                case Side.left:
                    return new System.Windows.Rect(rect.Left, rect.Top, 1, rect.Height);
            }
            return rect;
        }

        /// <summary>
        /// Matches names exactly and case-sensitively; any other string, null included, gives
        /// gripNone.
        /// </summary>
        public static GripType GetGripType(string gripName)
        {
            switch (gripName)
            {
                case ("gripTL"):
                    return GripType.gripTL;
                case ("gripT"):
                    return GripType.gripT;
                case ("gripTR"):
                    return GripType.gripTR;
                case ("gripR"):
                    return GripType.gripR;
                case ("gripBR"):
                    return GripType.gripBR;
                case ("gripB"):
                    return GripType.gripB;
                case ("gripBL"):
                    return GripType.gripBL;
                case ("gripL"):
                    return GripType.gripL;
                case ("gripRTL"):
                    return GripType.gripRTL;
                case ("gripRTR"):
                    return GripType.gripRTR;
                case ("gripRBL"):
                    return GripType.gripRBL;
                case ("gripRBR"):
                    return GripType.gripRBR;
                case ("gripV0"):
                    return GripType.gripV0;
                case ("gripV1"):
                    return GripType.gripV1;
                case ("gripV2"):
                    return GripType.gripV2;
                case ("gripV3"):
                    return GripType.gripV3;
                case ("gripRV0"):
                    return GripType.gripRV0;
                case ("gripRV1"):
                    return GripType.gripRV1;
                case ("gripRV2"):
                    return GripType.gripRV2;
                case ("gripRV3"):
                    return GripType.gripRV3;
                case ("gripRS"):
                    return GripType.gripRS;
            }
            return GripType.gripNone;
        }

        /// <summary>
        /// Maps the four edge grips to their own side, or to the side across from it when opposite
        /// is true; every other grip gives Side.unknown.
        /// </summary>
        public static Side GripSide(GripType gripType, bool opposite = false)
        {
            switch (gripType)
            {
                case (GripType.gripT):
                    return (opposite) ? Side.bottom : Side.top;
                case (GripType.gripR):
                    return (opposite) ? Side.left : Side.right;
                case (GripType.gripB):
                    return (opposite) ? Side.top : Side.bottom;
                case (GripType.gripL):
                    return (opposite) ? Side.right : Side.left;
            }
            return Side.unknown;
        }

        /// <summary>
        /// Each repeat moves an edge grip one step, T to R to B to L and back to T. Other grips
        /// come back unchanged, as does any grip when repeat is 0 or negative. Example: gripT with
        /// 3 gives gripL.
        /// </summary>
        public static GripType GripRotate90(GripType gripType, int repeat)
        {
            for (int i = 0; i < repeat; i++)
            {
                switch (gripType)
                {
                    case (GripType.gripT):
                        gripType = GripType.gripR;
                        break;
                    case (GripType.gripR):
                        gripType = GripType.gripB;
                        break;
                    case (GripType.gripB):
                        gripType = GripType.gripL;
                        break;
                    case (GripType.gripL):
                        gripType = GripType.gripT;
                        break;
                }
            }
            return gripType;
        }
        // ====================================================================================================
        // Player control: playback, how a value was set, keyboard modifiers (the Advanced Editor)
        // ====================================================================================================
        public enum Playback { Unknown, Play, Pause, Stop, Restart }
        /// <summary>
        /// These arrays are indexed by Playback values, so their order must follow the enum's, with
        /// index 0 for Unknown in each.
        /// </summary>
        public static string[] PlaybackCommands = { "", "PLAYER_PLAYBACK_PLAY", "PLAYER_PLAYBACK_PAUSE", "PLAYER_PLAYBACK_STOP", "PLAYER_PLAYBACK_RESTART" };
        public static string[] PlaybackIcons = { "", "\xE768", "\xE769", "\xE71A", "\xE72C" };
        public static string[] PlaybackName = { "Unknown", "Play", "Pause", "Stop", "Restart" };
        public static string[] PlaybackAltName = { "Unknown", "Start", "Pause", "Stop", "Restart" };
        public static string[] PlaybackStates = { "Unknown", "Playing", "Paused", "Stopped", "Restarting" };
        public static string[] PlaybackStatesPending = { "Unknown", "Play pending", "Pause pending", "Stop pending", "Restart pending" };

        // A player's playback word (its state, name or command) as Playback
        public static Playback StrToPlayback(string value)
        {
            // Compares case-insensitively against states, names and commands from index 1 onward,
            // so "" and "Unknown" fall through to Unknown. PlaybackAltName is not compared, so
            // "Start" gives Unknown, while "PLAYER_PLAYBACK_PLAY", "play" and "Playing" all give
            // Play.
            for (int i = 1; i < PlaybackName.Length; i++)
            {
                if (string.Equals(value, PlaybackStates[i], StringComparison.OrdinalIgnoreCase) || string.Equals(value, PlaybackName[i], StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, PlaybackCommands[i], StringComparison.OrdinalIgnoreCase))
                    return (Playback)i;
            }
            return Playback.Unknown;
        }

        public enum PlayerStatusMode { Unknown, Auto, Manual, Pending }

        // Who set a player's value: "auto", else the host that asked for it (manual)
        public static PlayerStatusMode StrToPlayerStatusMode(string value)
        {
            // Null or empty gives Unknown, "auto" in any case gives Auto, and any other text gives
            // Manual; Pending is never returned here.
            if (string.IsNullOrEmpty(value))
                return PlayerStatusMode.Unknown;
            return string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase) ? PlayerStatusMode.Auto : PlayerStatusMode.Manual;
        }

        public enum KeyModifier { NONE, CTRL, SHIFT, ALT }
        /// <summary>
        /// Indexed by KeyModifier values; NONE has an empty name.
        /// </summary>
        public static string[] KeyModifierName = { "", "Ctrl", "Shift", "Alt" };

        public static bool KeyModifierDown(KeyModifier modifier)
        {
            // Either the left or the right key counts; NONE, or any other value, gives false.
            switch (modifier)
            {
                case KeyModifier.CTRL:
                    return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                case KeyModifier.SHIFT:
                    return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                case KeyModifier.ALT:
                    return Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
            }
            return false;
        }

        // ====================================================================================================
        // Media checks and files (the Advanced Editor)
        // ====================================================================================================

        // Whether the file is of an allowed type (0: any) and, for a picture or video whose size is known, of the
        // allowed size (0: any); failedType names what is wrong
        public static bool CheckFileDimsAndType(string fileName, double width, double height, ushort allowedTypes, ref string failedType)
        {
            // The type check ANDs the allowed mask with GetFileType's single bit. With
            // allowedTypes 2, pictures only, an .mp4 gives 1, and 2 & 1 = 0, so it fails as
            // "type". A file of no known kind gives 0 and fails any nonzero mask.
            if (allowedTypes != 0 && (allowedTypes & GetFileType(fileName)) == 0)
            {
                failedType = "type";
                return false;
            }
            // Sizes come from shell properties: frame size for video, pixel size for pictures.
            // When either value is unknown, or reading throws, the file passes. Otherwise width
            // and height must both match exactly.
            if (width > 0 && height > 0 && File.Exists(fileName) && (IsPicture(fileName) || IsVideo(fileName)))
            {
                try
                {
                    ShellFile shellFile = ShellFile.FromFilePath(fileName);
                    uint? w = IsVideo(fileName) ? shellFile.Properties.System.Video.FrameWidth.Value : shellFile.Properties.System.Image.HorizontalSize.Value;
                    uint? h = IsVideo(fileName) ? shellFile.Properties.System.Video.FrameHeight.Value : shellFile.Properties.System.Image.VerticalSize.Value;
                    if (w.HasValue && h.HasValue && (w.Value != width || h.Value != height))
                    {
                        failedType = "size (" + width.ToString() + " x " + height.ToString() + ")";
                        return false;
                    }
                }
                catch
                {
                }
            }
            return true;
        }

        // A media file's play time in seconds: a video's own, a widget config's "duration" (ms); 0 when not known
        public static long getMediaDuration(string fileName)
        {
            try
            {
                if (IsWidgetConfig(fileName) && File.Exists(fileName))
                {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.Load(fileName);
                    // Widget config durations are in milliseconds and are cut to whole seconds, so
                    // 2500 gives 2.
                    return XmlHelper.GetValue(xdoc.DocumentElement, "duration", 0) / 1000;
                }
                if (IsVideo(fileName) && File.Exists(fileName))
                {
                    object duration = ShellFile.FromFilePath(fileName).Properties.GetProperty(Microsoft.WindowsAPICodePack.Shell.PropertySystem.SystemProperties.System.Media.Duration).ValueAsObject;
                    // The shell's media duration is in 100-nanosecond units, so dividing by
                    // 10,000,000 gives whole seconds: 905,000,000 gives 90. Any exception gives 0.
                    return duration == null ? 0 : (long)(Convert.ToUInt64(duration) / 10000000);
                }
            }
            catch
            {
            }
            return 0;
        }

        // Which transitions need media of their own on each output, and of which types
        public static bool TransitionRequiresOutputFiles(string transitionWidget, ref ushort fileTypes)
        {
            // Only the widget named exactly "TransparentVideo" needs output files, of video type.
            // Every other name sets fileTypes to 0 and returns false.
            fileTypes = transitionWidget == "TransparentVideo" ? FILE_TYPE_VIDEO : (ushort)0;
            return fileTypes != 0;
        }

        public static bool IsValidColour(string colour)
        {
            return BraraRia.Dialogues.CColourPicker.IsValidColour(colour);
        }

        // "None" then the folder's files, the one named by selected (a path or a name) chosen
        public static void PopulateFileSelectionCombo(ComboBox comboBox, string dir, string selected)
        {
            comboBox.Items.Clear();
            comboBox.Items.Add("None");
            if (Directory.Exists(dir))
            {
                // Files are listed by name in sorted path order, skipping thumbnails by their
                // lower-cased extension; subfolders are not listed.
                foreach (string file in Directory.GetFiles(dir).OrderBy(f => f))
                {
                    if (System.IO.Path.GetExtension(file).ToLower() != thumbExt)
                        comboBox.Items.Add(System.IO.Path.GetFileName(file));
                }
            }
            // The selection is matched by file name only. An empty selected value, or a name not
            // in the list, where IndexOf gives -1, selects "None" at index 0.
            int index = string.IsNullOrEmpty(selected) ? 0 : comboBox.Items.IndexOf(System.IO.Path.GetFileName(selected));
            comboBox.SelectedIndex = Math.Max(index, 0);
        }

        // Deletes the folder's files whose names are not among those kept (paths or names)
        public static void TidyDir(string dir, List<string> keep)
        {
            if (!Directory.Exists(dir))
                return;
            foreach (string file in Directory.GetFiles(dir))
            {
                // Kept entries are compared by file name only and case-insensitively, so a path
                // and a bare name work alike. An empty keep list deletes every file in the folder,
                // thumbnails too. Subfolders are untouched, and a file that cannot be deleted is
                // skipped.
                if (!keep.Exists(k => string.Equals(System.IO.Path.GetFileName(k), System.IO.Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public static string percentDecode(string value)
        {
            // Null becomes "", "%20" becomes a space, and "+" stays "+".
            return Uri.UnescapeDataString(value ?? "");
        }

        // Pauses the media preview, if the media player shows one
        public static void PreviewMediaPause()
        {
            // Same message path as PreviewMedia, but with the pause id and an empty payload. When
            // no player window is found, nothing is sent or started.
            IntPtr apiWindow = FindWindow("Acquire Media Player", null);
            if (apiWindow != IntPtr.Zero)
            {
                COPYDATASTRUCT cds;
                cds.dwData = new IntPtr(Utils.COPYDATA_PREVIEW_PAUSE);
                cds.cbData = 0;
                cds.lpData = "";
                SendMessage(apiWindow, Utils.WM_COPYDATA, IntPtr.Zero, ref cds);
            }
        }

        // The snapshot when the remote screen manager has no entry for the player. The remote screen viewer
        // needs the player's id and remote screen port as well as its name and server, and only that manager
        // holds them (Pro, TCP, the player enabled in RemoteScreen.xml): with name and server alone it could
        // not start, so no snapshot can be had and the caller says so.
        public static bool P2PPlayerSnapshot(string name, string server)
        {
            return false;
        }

        public static GripType GripRotateBenchmark(GripType gripType, int rotate)
        {
            // Only exact quarter turns of 90, 180 and 270 rotate, by one, two or three clockwise
            // steps. Any other value, 0, 360 and negatives included, returns gripType unchanged.
            // Example: gripL with 180 gives gripR.
            switch (rotate)
            {
                case 90:
                    gripType = GripRotate90(gripType, 1);
                    break;
                case 180:
                    gripType = GripRotate90(gripType, 2);
                    break;
                case 270:
                    gripType = GripRotate90(gripType, 3);
                    break;
            }
            return gripType;
        }
    }
}
