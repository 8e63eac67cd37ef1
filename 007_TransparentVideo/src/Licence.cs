/*
 * Checks, installs and extends a signed XML licence file kept in the application folder, and
 * caches the results (key number, trial flag, expiry, licensed feature IDs and add-on serials) for
 * the rest of the application. CheckLicence loads the file and has ActivateLicence confirm or
 * perform activation. It then decodes the base64 Raw block through TLicenceKeyData, checks the
 * licence type and dates, and keeps only the features whose signature passes the native RSA check.
 * InstallLicence and InstallFeatures copy a chosen licence into place and merge a binary features
 * file into its XML through ProcessFeaturesFile and AddFeaturesToLicence. A last-check timestamp
 * stored in the registry lets CheckLicence refuse to run when the clock is a day or more behind
 * it. The query methods return empty or zero results until CheckLicence has succeeded.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using static Acquire.Licence;

namespace Acquire
{
    public class Licence
    {
        /// <summary>
        /// Receives every message Log forwards; error is true for failures and false for
        /// informational messages such as "Licence OK".
        /// </summary>
        public delegate void LogCallback(bool error, string msg);

        /// <summary>
        /// Selects which licence type codes CheckLicenceType accepts; EditorOrPlayer accepts the
        /// union of the Editor and Player sets, and Unknown accepts none.
        /// </summary>
        public enum ApplicationType
        {
            Unknown = 0,
            Editor = 1,
            Player = 2,
            EditorOrPlayer = 3,
        }

        /// <summary>
        /// Key number from the last licence CheckLicence accepted; it is reset to 0 at the start of
        /// each check, so 0 also means no licence is currently valid.
        /// </summary>
        private uint m_keyNumber;
        private bool m_isTrial;
        /// <summary>
        /// Licence expiry compared against UTC now; it stays at DateTime.MinValue when the licence
        /// has no end date, which makes DaysRemaining return 0.
        /// </summary>
        private DateTime m_endDate;
        private ApplicationType m_appType;
        private LogCallback m_logCallback;
        /// <summary>
        /// Time of the latest CheckLicence call; zero ticks equals DateTime.MinValue until the
        /// first check runs.
        /// </summary>
        private DateTime m_lastCheckLicence = new DateTime(0);
        /// <summary>
        /// Feature IDs and lower-cased add-on serials whose signatures verified during the last
        /// CheckLicence; both lists are cleared at the start of each check.
        /// </summary>
        private List<ushort> m_featureIDs = new List<ushort>();
        private List<string> m_featureSerials = new List<string>();

        /// <summary>
        /// Name of the installed licence, always resolved inside Utils.FindAcquireFolder(false);
        /// CheckLicence, InstallFeatures and ProcessFeaturesFile all look for it there.
        /// </summary>
        public static string LicenceFileName = "licence.cbk";

        /// <summary>
        /// Licence type codes that CheckLicenceType compares against TLicenceKeyData.LicenceType.
        /// </summary>
        public static int LICENCETYPE_ACQUIRE_FULL_DEMO = 5;
        public static int LICENCETYPE_ACQUIRE_FULL_LICENCE = 6;
        public static int LICENCETYPE_ACQUIRE_PLAYER = 7;
        public static int LICENCETYPE_ACQUIRE_LITE_LICENCE = 12;
        public static int LICENCETYPE_STUDIO_PRO_SUITE = 15;

        /// <summary>
        /// Feature ID that IsPro looks up among the verified feature IDs.
        /// </summary>
        public static ushort DONGLEFEATURE_BRARARIAPRO = 19;

        // Public Key of licence checker
        // Must equal what's in the licence checker RSA.Cxx file
        private static string PublicKeyMod = "AICvA2ePNhABJkkJr0Zzq/GG9cm7g5spSsuCOfQr+DDmx8+MJoAHZ98mQns+sMOHQ8XBkhClplIx2VANk1A3s49kQio2x8WbYe0aqsykiqO0GtTNEqr6iYO+4USmlyFlgyjWr3JqrecsuQd/vgTHHplkzGSRmIrt0MuMnfAMV21J";
        /// <summary>
        /// Both key parts are passed as text to the native RSAVerifyData on every signature check.
        /// </summary>
        private static string PublicKeyExp = "03VqEC2Qbs/uQZPC3liiWcH7aURzY+tzHQQDFngG6J2Dok2438D8V3D8Karquu0hyXyLbKaOhXtbrpt+yr8z5fXV1mC4i6rfMcsskrgAgOn15yKUuHPQgxkA8Obw0dgtaMqkCEximmfVEjx6qvB9sYevzrwvd+yLiCijTjbH90c";

        /// <summary>
        /// Registry location of the last-check timestamp, written by CheckLicence and read by
        /// BackToTheFuture, always in the 32-bit registry view.
        /// </summary>
        public static RegistryHive Registry_Hive = RegistryHive.LocalMachine;
        public static string Registry_SubKey = "Software\\Example Vendor\\Acquire\\";
        public static string Registry_BackToTheFuture = "datamode";

        /// <summary>
        /// Native signature check in cpp.dll; all four arguments are marshalled as ANSI C strings,
        /// and VerifyData treats the returned bool as the verification result.
        /// </summary>
        [DllImport("cpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RSAVerifyData([MarshalAs(UnmanagedType.LPStr)] string Modulus, [MarshalAs(UnmanagedType.LPStr)] string Exponent, [MarshalAs(UnmanagedType.LPStr)] string Data, [MarshalAs(UnmanagedType.LPStr)] string Signature);

        /// <summary>
        /// Stores the application type, which decides the accepted licence types, and an optional
        /// log sink; no licence is read until CheckLicence is called.
        /// </summary>
        public Licence(ApplicationType appType, LogCallback _logCallback = null)
        {
            m_appType = appType;
            m_logCallback = _logCallback;
        }

        /// <summary>
        /// Without a callback, messages are dropped silently.
        /// </summary>
        public void Log(bool error, string msg)
        {
            if (m_logCallback != null)
            {
                m_logCallback(error, msg);
            }
        }

        public uint KeyNumber()
        {
            return m_keyNumber;
        }

        public bool IsTrial()
        {
            return m_isTrial;
        }

        /// <summary>
        /// Whole days until m_endDate, rounded up: an end 10.2 days away gives 11, a result of 31
        /// is reported as 30, and an expired or missing end date gives 0.
        /// </summary>
        public int DaysRemaining()
        {
            try
            {
                var timeLeft = m_endDate - DateTime.UtcNow;
                int days = (int)Math.Ceiling(timeLeft.TotalDays);
                if (days == 31) days = 30; // Acquire displayed 3 months remaining 2010/11/11 when expires 2011/02/08
                if (days <= 0) days = 0;
                return days;
            }
            catch
            {
                // Any failure in the date arithmetic is reported as no days left.
                return 0;
            }
        }

        public DateTime LastCheckLicence()
        {
            return m_lastCheckLicence;
        }

        /// <summary>
        /// Re-reads the installed licence and refreshes every cached field; it returns true only
        /// when the file exists, is activated, has a suitable type and has not expired. On failure
        /// it fills reason with a message for the user, and on success reason is left empty.
        /// </summary>
        public bool CheckLicence(ref string reason)
        {
            // Recorded before the clock test, so LastCheckLicence reflects this attempt even when
            // it fails.
            m_lastCheckLicence = DateTime.UtcNow;
            // This test returns before the try block, so the finally below does not run and the
            // stored later timestamp is kept; the check keeps failing until the clock passes it
            // again.
            if (BackToTheFuture())
            {
                Log(true, "Check Licence: Checking *before* the last check! Clock turned back?");
                reason = "Licence check date\\time invalid.";
                // Technically this shouldn't ever happen,
                // because a user who starts back-to-the-future
                // can't get into acquire to check the licence
                // unless they reset back to the present again.
                return false;
            }

            // Write this back to registry at end
            // Write the number of seconds (UTC) since 1970/01/01 00:00:00 UTC
            try
            {

                // Everything cached is cleared first, so a failed check leaves key number 0, no
                // features and no trial flag from an earlier success.
                reason = "";
                m_keyNumber = 0;
                m_featureIDs.Clear();
                m_featureSerials.Clear();
                m_isTrial = false;
                m_endDate = DateTime.MinValue;
                var licenceKeyFile = Utils.FindAcquireFolder(false) + LicenceFileName;

                try
                {
                    if (File.Exists(licenceKeyFile))
                    {
                        // Activation is checked against the file path before the contents are
                        // parsed, so an unactivated file fails even when its content is otherwise
                        // correct.
                        if (!ActivateLicence(licenceKeyFile))
                        {
                            reason = "Licence key file is not activated.";
                            return false;
                        }

                        XmlDocument doc = new XmlDocument();
                        doc.Load(licenceKeyFile);
                        XmlElement? root = doc.DocumentElement;

                        if (root != null)
                        {
                            // Expected layout: a root element containing Software/Raw with the
                            // base64 key data, plus optional features and addons sections.
                            XmlNode? xnode = root.SelectSingleNode("Software");
                            if (xnode != null)
                            {
                                XmlNode? xserial = xnode.SelectSingleNode("Raw");
                                if (xserial != null)
                                {

                                    // TLicenceKeyData swallows read errors, so a truncated record
                                    // yields zero-valued fields, and CheckLicenceType rejects type
                                    // 0 because no accepted code is 0. Malformed base64, however,
                                    // throws and ends in the catch below.
                                    TLicenceKeyData data = new TLicenceKeyData(xserial.InnerText);
                                    if (CheckLicenceType(data.LicenceType))
                                    {
                                        // A LicenceUsage of 1 marks a trial licence; any other
                                        // value counts as a full one.
                                        m_isTrial = (data.LicenceUsage == 1);
                                        var now = DateTime.UtcNow;
                                        if (data.StartDateEnabled)
                                        {
                                            // Start and end dates are stored as OLE Automation
                                            // date doubles and compared with UTC now.
                                            DateTime startDate = DateTime.FromOADate(data.StartDate);
                                            if (now.CompareTo(startDate) < 0)
                                            {
                                                Log(true, "Check Licence: Licence key file hasn't started yet");
                                                reason = "Licence key file hasn't started yet.";
                                            }
                                        }

                                        if (data.EndDateEnabled)
                                        {
                                            // Assigned even when the licence has expired;
                                            // DaysRemaining then yields 0.
                                            m_endDate = DateTime.FromOADate(data.EndDate);
                                            if (now.CompareTo(m_endDate) > 0)
                                            {
                                                Log(true, "Check Licence: Licence key file has expired");
                                                reason = "Licence key file has expired.";
                                                return false;
                                            }
                                        }

                                        // Set only after the date checks pass, so an expired
                                        // licence leaves KeyNumber at 0.
                                        m_keyNumber = data.KeyNumber;

                                        // features
                                        XmlNode? xfeatures = root.SelectSingleNode("features");
                                        if (xfeatures != null)
                                        {
                                            // Each feature's signature must cover the featureID,
                                            // the key number and '!': for ID 19 on key 1234, the
                                            // signed text is "191234!". A feature entry therefore
                                            // verifies only for the key number it was issued for.
                                            // Entries that lack either child element are skipped.
                                            foreach (XmlNode xfeature in xfeatures.SelectNodes("feature"))
                                            {
                                                XmlNode? xid = xfeature.SelectSingleNode("featureID");
                                                XmlNode? xsignature = xfeature.SelectSingleNode("sign");

                                                if ((xid != null) && (xsignature != null))
                                                {
                                                    string id = xid.InnerText;
                                                    string signature = xsignature.InnerText;

                                                    if (VerifyData(id + data.KeyNumber.ToString() + '!', signature))
                                                    {
                                                        // featureID is the string representation of ushort 
                                                        // zero if this is licence feature
                                                        // non-zero if this is a dongle feature
                                                        try
                                                        {
                                                            // IDs whose signature verifies but which do not
                                                            // parse as a ushort are ignored.
                                                            m_featureIDs.Add(ushort.Parse(id));
                                                        }
                                                        catch { }
                                                    }
                                                }
                                            }
                                        }

                                        // addons
                                        XmlNode? xaddons = root.SelectSingleNode("addons");
                                        if (xaddons != null)
                                        {
                                            // Add-on signatures cover the key number, '@' and the
                                            // serial attribute, for example "1234@" followed by
                                            // the serial. The serial is cached in lower case so
                                            // HasSerialFeature can match it without regard to
                                            // case.
                                            foreach (XmlNode xaddon in xaddons.SelectNodes("addon"))
                                            {
                                                XmlNode? xsignature = xaddon.SelectSingleNode("sign");

                                                if (xsignature != null)
                                                {
                                                    string serial = xaddon.Attributes["serial"].Value;
                                                    string signature = xsignature.InnerText;

                                                    if (VerifyData(data.KeyNumber.ToString() + '@' + serial, signature))
                                                    {
                                                        // Save features to m_featureSerials
                                                        try
                                                        {
                                                            m_featureSerials.Add(serial.ToLower());
                                                        }
                                                        catch { }
                                                    }
                                                }
                                            }
                                        }

                                        // On this success path reason keeps the empty value set
                                        // above.
                                        Log(false, "Licence OK");
                                        return true;
                                    }
                                    else
                                    {
                                        Log(true, "Check Licence: Wrong licence key file for this app");
                                        reason = "Wrong licence key file for this app.";
                                    }
                                }
                                else
                                {
                                    Log(true, "Check Licence: Licence key file is invalid [1]");
                                    reason = "Licence key file is invalid.";
                                }
                            }
                            else
                            {
                                Log(true, "Check Licence: Licence key file is invalid [2]");
                                reason = "Licence key file is invalid.";
                            }
                        }
                        else
                        {
                            Log(true, "Check Licence: Licence key file is invalid [3]");
                            reason = "Licence key file is invalid.";
                        }
                    }
                    else
                    {
                        Log(true, "Check Licence: No file licence found");
                        reason = "No file licence found.";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from loading, parsing or activation ends here as a generic
                    // invalid-file result.
                    Log(true, "Check Licence: Licence key file is invalid [4]. " + ex.Message);
                    reason = "Licence key file is invalid.";
                }
                // Reached by every failure branch that did not return earlier.
                return false;
            }
            finally
            {
                // Runs on every exit after the clock test, success or failure. It stores this
                // check's time as a Unix-seconds string passed through Crypto.SubCipher with true,
                // which BackToTheFuture reverses with false.
                var biscuit = Crypto.SubCipher(Utils.DateTimeToUnix(m_lastCheckLicence).ToString(), true);
                RegistryUtils.SetRegistryValue(Registry_Hive, Registry_SubKey, Registry_BackToTheFuture, biscuit, RegistryView.Registry32);
            }
        }

        /// <summary>
        /// Editor accepts full, lite and suite licences; Player accepts demo and player licences;
        /// EditorOrPlayer accepts all five; Unknown falls through to false.
        /// </summary>
        private bool CheckLicenceType(uint licenceType)
        {
            if (m_appType == ApplicationType.Editor)
            {
                return (licenceType == LICENCETYPE_ACQUIRE_FULL_LICENCE || licenceType == LICENCETYPE_ACQUIRE_LITE_LICENCE || licenceType == LICENCETYPE_STUDIO_PRO_SUITE);
            }
            else if (m_appType == ApplicationType.Player)
            {
                return (licenceType == LICENCETYPE_ACQUIRE_FULL_DEMO || licenceType == LICENCETYPE_ACQUIRE_PLAYER);
            }
            else if (m_appType == ApplicationType.EditorOrPlayer)
            {
                return (licenceType == LICENCETYPE_ACQUIRE_FULL_LICENCE || licenceType == LICENCETYPE_ACQUIRE_LITE_LICENCE || licenceType == LICENCETYPE_STUDIO_PRO_SUITE ||
                   licenceType == LICENCETYPE_ACQUIRE_FULL_DEMO || licenceType == LICENCETYPE_ACQUIRE_PLAYER);
            }

            return false;
        }
        /// <summary>
        /// Every signature check in this class goes through here with the fixed public key.
        /// </summary>
        public bool VerifyData(string data, string signature)
        {
            return RSAVerifyData(PublicKeyMod, PublicKeyExp, data, signature);
        }

        /// <summary>
        /// Builds the identifier that ties a features file to a licence: "SW" plus the key number,
        /// so key 1234 gives "SW1234". A missing or unreadable file gives an empty string.
        /// </summary>
        public string GetUniqueHaspID(string licenceFile)
        {
            var data = LoadLicenceKeyData(licenceFile);
            return data != null ? "SW" + data.KeyNumber.ToString() : "";
        }

        /// <summary>
        /// A light test used before installing: the file parses, the key number is non-zero and the
        /// type suits this application. Signatures, dates and activation are not checked here.
        /// </summary>
        public bool IsLicenceValid(string licenceFile)
        {
            var data = LoadLicenceKeyData(licenceFile);
            return data != null && data.KeyNumber > 0 && CheckLicenceType(data.LicenceType);
        }

        /// <summary>
        /// Lets the user pick a .cbk licence or an .ash zip bundle, validates it, copies it over
        /// the installed licence, activates the copy and applies any bundled features file. It
        /// returns true only when both activation and feature processing succeed.
        /// </summary>
        public bool InstallLicence(string appName)
        {
            var licenceFile = "";
            var featureFile = "";

            try
            {
                try
                {
                    var openDialog = new Microsoft.Win32.OpenFileDialog();
                    openDialog.Title = appName + " - Select a licence file to install";
                    openDialog.Filter = "Licence Files|*.cbk;*.ash";
                    openDialog.Multiselect = false;
                    if (openDialog.ShowDialog() == true)
                    {
                        // The path is lower-cased, so the extension tests below match whatever
                        // case the user typed.
                        licenceFile = openDialog.FileName.ToLower();
                        // Check if it's an A-SHIELD 
                        if (Path.GetExtension(licenceFile) == ".ash" )
                        {
                            // The bundle is read as a zip archive; its .cbk and .aff entries are
                            // extracted beside the installed licence with ".tmp" appended, and
                            // licenceFile then points at the extracted copy.
                            using (ZipArchive archive = ZipFile.OpenRead(licenceFile))
                            {
                                foreach (var entry in archive.Entries)
                                {
                                    if (Path.GetExtension(entry.Name).ToLower() == ".cbk")
                                    {
                                        licenceFile = Utils.FindAcquireFolder(false) + Path.GetFileName(entry.Name) + ".tmp";
                                        entry.ExtractToFile(licenceFile, true); 
                                    }
                                    if (Path.GetExtension(entry.Name).ToLower() == ".aff")
                                    {
                                        featureFile = Utils.FindAcquireFolder(false) + Path.GetFileName(entry.Name) + ".tmp";
                                        entry.ExtractToFile(featureFile, true);
                                    }
                                }
                            }
                        }

                        if (!IsLicenceValid(licenceFile))
                        {
                            Log(true, "Install Licence: Licence key file is invalid");
                            return false;
                        }

                        // Validation comes before the copy, so an unsuitable file never replaces
                        // the installed licence.
                        var newName = Utils.FindAcquireFolder(false) + LicenceFileName;
                        try
                        {
                            File.Copy(licenceFile, newName, true);
                        }
                        catch
                        {
                            Log(true, "Install Licence: Could not copy the licence key file");
                            return false;
                        }

                        // Activation runs on the installed path, because LicenceIsActivated keys
                        // its registry markers on the exact path string that CheckLicence later
                        // uses.
                        var activateSuccess = ActivateLicence(newName);
                        var featuresSuccess = true;
                        if (!String.IsNullOrEmpty(featureFile))
                        {
                            // Features are processed only after the copy, because
                            // ProcessFeaturesFile derives its key from the installed licence, not
                            // from the selected file.
                            featuresSuccess = ProcessFeaturesFile(featureFile);
                        }
                        return activateSuccess && featuresSuccess;
                    }
                    else
                    {
                        Log(true, "Install Licence: No licence key file selected");
                        return false;
                    }
                }
                catch (Exception)
                {
                }

                // Exceptions from the dialog, the zip handling or validation are swallowed and
                // reported with this generic message.
                Log(true, "Install Licence: Unknown licence key file error");
                return false;
            }
            finally
            {
                // Only extracted temporary copies end in ".tmp"; a directly chosen .cbk keeps its
                // own extension and is not deleted.
                if (Path.GetExtension(licenceFile) == ".tmp" )
                {
                    File.Delete(licenceFile);
                }
                if (Path.GetExtension(featureFile) == ".tmp")
                {
                    File.Delete(featureFile);
                }
            }
        }

        /// <summary>
        /// Lets the user pick an .aff file and merges it into the installed licence. The installed
        /// licence must already be valid, since its key number is what the features file is keyed
        /// to.
        /// </summary>
        public bool InstallFeatures(string appName)
        {
            try
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog();
                openDialog.Title = appName + " - Select a features file to install.";
                openDialog.Filter = "Features Files|*.aff";
                openDialog.Multiselect = false;
                if (openDialog.ShowDialog() == true)
                {
                    if (!IsLicenceValid(Utils.FindAcquireFolder(false) + LicenceFileName))
                    {
                        Log(true, "Install Features: Licence key file is invalid");
                        return false;
                    }


                    return ProcessFeaturesFile(openDialog.FileName);
                }
                else
                {
                    Log(true, "Install Features: No features file selected");
                    return false;
                }
            }
            catch (Exception)
            {
            }

            Log(true, "Install Features: Unknown features file error");
            return false;
        }
        /// <summary>
        /// Returns true at once when the registry markers for this path and key number exist.
        /// Otherwise it runs the activation executable from the application folder with ACTIVATE
        /// and the quoted path. Success then needs both a successful run and markers that are
        /// present afterwards.
        /// </summary>
        public bool ActivateLicence(string licenceFile)
        {
            var data = LoadLicenceKeyData(licenceFile);
            // A file that cannot be parsed is checked under key number 0.
            if (LicenceIsActivated(licenceFile, data != null ? data.KeyNumber : 0))
            {
                return true;
            }

            if (!Utils.Execute(Utils.FindAcquireFolder(false) + "Genuine.exe", "ACTIVATE \"" + licenceFile + "\"", true))
            {
                Log(true, "Activate Licence: Unable to activate [1]");
                return false;
            }

            if (!LicenceIsActivated(licenceFile, data != null ? data.KeyNumber : 0))
            {
                Log(true, "Activate Licence: Unable to activate [2]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Follows a chain of three HKLM values in the 32-bit view, each under a subkey ending in
        /// the key number. Each value name is built with Crypto.MD5 from the licence path, and the
        /// chain stops as soon as a value is empty.
        /// </summary>
        public static bool LicenceIsActivated(string LicenceName, uint KeyNumber)
        {
            string licenceName = LicenceName;
            string firstValue = "";
            string result = "";
            string subKey = $"Software\\OBDELIA\\ImageManagement\\{KeyNumber}";

            // Reversed, upper case name
            string upperName = "";
            // The first value name comes from the path upper-cased and reversed: "c:\a.cbk"
            // becomes "KBC.A\:C".
            foreach (char ch in licenceName)
            {
                upperName = char.ToUpper(ch) + upperName;
            }
            string valueName = Crypto.MD5(upperName);
            firstValue = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, subKey, valueName, "", RegistryView.Registry32);

            // Upper case name
            upperName = "";
            // The second and third names use the upper-cased path in its normal order.
            foreach (char ch in licenceName)
            {
                upperName = upperName + char.ToUpper(ch);
            }

            // The second value's name mixes in the content of the first value, so it depends on
            // what the first value holds.
            if (firstValue.Length > 0)
            {
                subKey = $"Software\\AtomicOperations\\AutoLic\\{KeyNumber}";
                valueName = Crypto.MD5(firstValue + upperName);
                if (RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, subKey, valueName, "", RegistryView.Registry32).Length > 0)
                {
                    subKey = $"Software\\Example Vendor\\LicenceManager\\{KeyNumber}";
                    valueName = Crypto.MD5(upperName);
                    result = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, subKey, valueName, "", RegistryView.Registry32);
                }
            }
            // Activated only when the third value exists and is non-empty; an empty value at any
            // step leaves result empty.
            return result.Length > 0;
        }

        /// <summary>
        /// A missing file, a missing Software or Raw node, or any load or decode error gives null.
        /// </summary>
        public TLicenceKeyData? LoadLicenceKeyData(string licenceFile)
        {
            if (File.Exists(licenceFile))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(licenceFile);
                    XmlElement? root = doc.DocumentElement;
                    if (root != null)
                    {
                        XmlNode? xnode = root.SelectSingleNode("Software");
                        if (xnode != null)
                        {
                            XmlNode? xserial = xnode.SelectSingleNode("Raw");
                            if (xserial != null)
                            {
                                return new TLicenceKeyData(xserial.InnerText);
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// One licence feature read from a features file: its display name, numeric ID and ASCII
        /// signature text.
        /// </summary>
        public struct TFeature
        {
            public string? name;
            public ushort id;
            public ushort signatureSize;
            public string? signature;
        }

        /// <summary>
        /// One add-on read from a features file, identified by a 16-byte GUID serial instead of a
        /// numeric ID.
        /// </summary>
        public struct TSerialFeature
        {
            public string? name;
            public Guid serial;
            public ushort signatureSize;
            public string? signature;
        }

        /// <summary>
        /// Decodes a binary features file, checks that it belongs to the installed licence, and
        /// merges its features and add-ons into that licence's XML.
        /// </summary>
        public bool ProcessFeaturesFile(string featuresFile)
        {

            if (!File.Exists(featuresFile))
            {
                Log(true, "Process Features File: File not found. " + featuresFile);
                return false;
            }

            MemoryStream m = new MemoryStream(File.ReadAllBytes(featuresFile));
            BinaryReader r = new BinaryReader(m);
            // Check header
            string ver = Encoding.Default.GetString(r.ReadBytes("ACFSACTWFILE".Length));
            if ((ver != "ACFSACTWFILE") && (ver != "ACFSACTWF2LE"))
            {
                Log(true, "Process Features File: File is not for this licence");
                return false;
            }
            ushort noOfFeatures = r.ReadUInt16();
            r.ReadUInt16(); // Discard
            ushort noOfAddons = 0;
            if (ver == "ACFSACTWF2LE")
            {
                noOfAddons = r.ReadUInt16();
                r.ReadUInt16(); // Discard
            }

            // Key derived from the installed licence: "SW1234" gives the cipher key "[SW1234]",
            // and with no readable licence the key is "[]".
            string uniqueKey = GetUniqueHaspID(Utils.FindAcquireFolder(false) + LicenceFileName);
            ushort tempSize = (ushort)(m.Length - m.Position);
            byte[] packages = r.ReadBytes(tempSize);
            byte[] packagesPlain;
            try
            {
                packagesPlain = Blowfish.Cipher("[" + uniqueKey + "]", packages, false);
            }
            catch (Exception)
            {
                // Any exception from Blowfish.Cipher is reported as an invalid file.
                Log(true, "Process Features File: Invalid features file.");
                return false;
            }

            try
            {
                MemoryStream m2 = new MemoryStream();
                m2.Write(packagesPlain, 0, packagesPlain.Length);
                m2.Position = 0;
                BinaryReader r2 = new BinaryReader(m2);

                // BinaryReader.ReadString reads a 7-bit length prefix and then UTF-8 text. The
                // first string must equal the licence identifier; otherwise false is returned
                // without a log message.
                var test = r2.ReadString();
                if (test != uniqueKey)
                {
                    return false;
                }
                // The identifier sits in a fixed 35-byte slot made of one length byte plus 34
                // bytes. For "SW1234", ReadString consumes 7 bytes and the skip adds 28, landing
                // at offset 35. This holds while the length prefix is a single byte, that is, for
                // strings under 128 characters.
                m2.Position += 34 - test.Length;

                List<TFeature> features = new List<TFeature>();
                for (int f = 0; f < noOfFeatures; ++f)
                {
                    TFeature tFeature = new TFeature();
                    tFeature.name = r2.ReadString();
                    // Names use a 65-byte slot the same way: after a 10-character name the reader
                    // is 11 bytes in and skips 54 more. A ushort ID, a ushort signature length and
                    // that many ASCII signature bytes follow.
                    m2.Position += 64 - tFeature.name.Length;

                    tFeature.id = r2.ReadUInt16();
                    tFeature.signatureSize = r2.ReadUInt16();
                    tFeature.signature = ASCIIEncoding.ASCII.GetString(r2.ReadBytes(tFeature.signatureSize));
                    features.Add(tFeature);
                }

                List<TSerialFeature> serialFeatures = new List<TSerialFeature>();
                for (int f = 0; f < noOfAddons; ++f)
                {
                    TSerialFeature tFeature = new TSerialFeature();
                    tFeature.name = r2.ReadString();
                    m2.Position += 64 - tFeature.name.Length;
                    // Add-on records use the same name slot, followed by 16 raw GUID bytes, then
                    // the signature length and the signature.
                    tFeature.serial = new Guid(r2.ReadBytes(16));
                    tFeature.signatureSize = r2.ReadUInt16();
                    tFeature.signature = ASCIIEncoding.ASCII.GetString(r2.ReadBytes(tFeature.signatureSize));
                    serialFeatures.Add(tFeature);
                }

                // A file with no entries is rejected rather than treated as success.
                if (features.Count > 0  || serialFeatures.Count > 0)
                {
                    return AddFeaturesToLicence(Utils.FindAcquireFolder(false) + LicenceFileName, features, serialFeatures);
                }
                else
                {
                    Log(true, "Process Features File: No features found in file to add");
                    return false;
                }
            }
            catch
            {
                // Reading past the end of the block, or any other parse error, ends here.
                Log(true, "Process Features File: Invalid features file");
                return false;
            }
        }

        /// <summary>
        /// Merges parsed features and add-ons into the licence XML, creating the features and
        /// addons elements when they are absent. An entry whose ID (or serial) and signature both
        /// equal an existing one is only reported as already licensed.
        /// </summary>
        private bool AddFeaturesToLicence(string licenceFile, List<TFeature> features, List<TSerialFeature> serialFeatures)
        {
            try
            {
                if (File.Exists(licenceFile))
                {
                    string addedFeatureNames = "";
                    string alreadyLicensedFeatureNames = "";
                    string addedAddonNames = "";
                    string alreadyLicensedAddonNames = "";

                    XmlDocument doc = new XmlDocument();
                    doc.Load(licenceFile);
                    XmlElement? root = doc.DocumentElement;
                    if (root != null)
                    {
                        XmlNode? xfeatures = root.SelectSingleNode("features");
                        if (xfeatures == null)
                        {
                            xfeatures = doc.CreateElement("features");
                            root.AppendChild(xfeatures);
                        }

                        foreach (TFeature feature in features)
                        {
                            bool alreadyLicensed = false;
                            // Only exact duplicates are skipped; the same ID with a different
                            // signature is appended as another feature element.
                            foreach(XmlNode existingFeature in xfeatures.SelectNodes("feature"))
                            {
                                XmlNode? xid = existingFeature.SelectSingleNode("featureID");
                                XmlNode? xsignature = existingFeature.SelectSingleNode("sign");
                                
                                if ((xid != null) && (xsignature != null))
                                {
                                    string id = xid.InnerText;
                                    string signature = xsignature.InnerText;

                                    if (feature.id.ToString() == id && feature.signature == signature)
                                    {
                                        alreadyLicensedFeatureNames += feature.name + ", ";
                                        alreadyLicensed = true;
                                        break;
                                    }
                                }
                            }
                            if (!alreadyLicensed)
                            {
                                XmlElement newFeature = doc.CreateElement("feature");
                                xfeatures.AppendChild(newFeature);
                                XmlElement newFeatureID = doc.CreateElement("featureID");
                                newFeatureID.InnerText = feature.id.ToString();
                                newFeature.AppendChild(newFeatureID);
                                XmlElement newFeatureSignature = doc.CreateElement("sign");
                                newFeatureSignature.InnerText = feature.signature;
                                newFeature.AppendChild(newFeatureSignature);
                                addedFeatureNames += feature.name + ", ";
                            }

                        }

                        XmlNode? xaddons = root.SelectSingleNode("addons");
                        if (xaddons == null)
                        {
                            xaddons = doc.CreateElement("addons");
                            root.AppendChild(xaddons);
                        }

                        foreach (TSerialFeature feature in serialFeatures)
                        {
                            bool alreadyLicensed = false;
                            foreach (XmlNode existingFeature in xaddons.SelectNodes("addon"))
                            {
                                XmlNode? xsignature = existingFeature.SelectSingleNode("sign");

                                if (xsignature != null)
                                {
                                    // Existing addon elements must carry a serial attribute; if it
                                    // is absent this line throws and ends in the catch below.
                                    string serial = existingFeature.Attributes["serial"].Value;
                                    string signature = xsignature.InnerText;

                                    // Serials are written in GUID "N" form, 32 lowercase hex
                                    // digits without hyphens; this is the text that CheckLicence
                                    // verifies and caches.
                                    if ((feature.serial.ToString("N") == serial) && (feature.signature == signature))
                                    {
                                        alreadyLicensedAddonNames += feature.name + ", ";
                                        alreadyLicensed = true;
                                        break;
                                    }
                                }
                            }
                            if (!alreadyLicensed)
                            {
                                XmlElement newFeature = doc.CreateElement("addon");
                                xaddons.AppendChild(newFeature);
                                newFeature.SetAttribute("serial", feature.serial.ToString("N"));
                                XmlElement newFeatureSignature = doc.CreateElement("sign");
                                newFeatureSignature.InnerText = feature.signature;
                                newFeature.AppendChild(newFeatureSignature);
                                addedAddonNames += feature.name + ", ";
                            }
                        }
                    }

                    // The file is saved only when something new was added; true is still returned
                    // when every entry was already present.
                    if (!String.IsNullOrEmpty(addedFeatureNames) || !String.IsNullOrEmpty(addedAddonNames))
                    { 
                        doc.Save(licenceFile);
                        // Names are collected as "A, B, " and the trailing comma and space are
                        // trimmed, giving "A, B".
                        Log(false, "Add Features To Licence: Added " + (addedFeatureNames + addedAddonNames).TrimEnd(new char[] { ',', ' ' }));
                    }
                    if (!String.IsNullOrEmpty(alreadyLicensedFeatureNames) || !String.IsNullOrEmpty(alreadyLicensedAddonNames))
                    {
                        Log(false, "Add Features To Licence: Already licensed " + (alreadyLicensedFeatureNames + alreadyLicensedAddonNames).TrimEnd(new char[] { ',', ' ' }));
                    }

                    // New entries are not signature-checked here; CheckLicence verifies them on
                    // its next run.
                    return true;
                }
                else
                {
                    Log(true, "Add Features To Licence: Licence file not found. " + licenceFile);
                    return false;
                }
            }
            catch (Exception)
            {
                Log(true, "Add Features To Licence: Error adding features to licence. ");
            }

            return false;
        }

        /// <summary>
        /// Reflects only the last CheckLicence, so it is false before any successful check.
        /// </summary>
        public bool HasFeature(ushort featureID)
        {
            return m_featureIDs.IndexOf(featureID) > -1;
        }

        /// <summary>
        /// The query is lower-cased to match the lower-cased serials cached by CheckLicence.
        /// </summary>
        public bool HasSerialFeature(string serial)
        {
            return m_featureSerials.IndexOf(serial.ToLower()) > -1;
        }

        public bool IsPro()
        {
            return HasFeature(DONGLEFEATURE_BRARARIAPRO);
        }

        /// <summary>
        /// Reads the stored last-check time back through Crypto.SubCipher. A missing or unparsable
        /// value gives 0 and skips the test, so a first run is never flagged.
        /// </summary>
        private bool BackToTheFuture()
        {
            var lastCheck = Crypto.SubCipher(RegistryUtils.GetRegistryString(Registry_Hive, Registry_SubKey, Registry_BackToTheFuture, "", RegistryView.Registry32), false);
            long unixTime = 0;
            long.TryParse(lastCheck, out unixTime);
            if (unixTime > 0)
            {
                var backTime = Utils.UnixToDateTime(unixTime);
                // TimeSpan.Days truncates toward zero, so only a clock at least a full day behind
                // is flagged: 3 hours behind gives 0, and 25 hours behind gives -1.
                if ((DateTime.UtcNow - backTime).Days < 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decodes the base64 Raw field into a fixed-layout little-endian record read in
        /// declaration order. Each text field takes one discarded length byte plus its fixed size,
        /// so a complete record is 752 bytes.
        /// </summary>
        public class TLicenceKeyData
        {
            private BinaryReader? reader;

            public uint Salt;
            public uint LicenceType;
            public double Generated;
            public int MajorSoftwareVersion;
            public uint LicenceKeyVersion;
            public string RegisteredTo = "";

            /// <summary>
            /// Fixed field sizes exclude the length byte that ReadString discards.
            /// </summary>
            const int lenRegisteredTo = 40;

            public string GeneratedBy = "";

            const int lenGeneratedBy = 30;

            public string Address = "";

            const int lenAddress = 255;

            public string Country = "";

            const int lenCountry = 60;

            public uint KeyNumber;

            public uint NumberOfSeats;

            public string SerialString = "";

            const int lenSerialString = 38;

            /// <summary>
            /// OLE Automation date values, used by CheckLicence only when the matching Enabled flag
            /// is true.
            /// </summary>
            public double EndDate;

            public double StartDate;

            public bool EndDateEnabled;

            public bool StartDateEnabled;

            public int AcquireRequestID;

            public int ResellerID;

            public bool ReminderExpiredSent;

            public bool PlusAccountActivated;

            public long PlusAccountID;

            /// <summary>
            /// A value of 1 marks a trial licence in CheckLicence.
            /// </summary>
            public ushort LicenceUsage;

            public byte[]? RFU;

            const int lenRFU = 254;

            /// <summary>
            /// Pads raw with '=' to a multiple of four so Convert.FromBase64String accepts unpadded
            /// text: a 10-character value gets two '=', and a 12-character value gets none.
            /// </summary>
            public TLicenceKeyData(string raw)
            {
                var newLen = (4 - raw.Length % 4) % 4;
                for (int i = 0; i < newLen; i++)
                {
                    raw += "=";
                }
                MemoryStream m = new MemoryStream(Convert.FromBase64String(raw));
                reader = new BinaryReader(m);
                // Disposing the reader also closes the memory stream it wraps.
                using (reader)
                {
                    try
                    {
                        // If the data runs out, the catch keeps the fields read so far; later
                        // fields stay at their defaults, such as 0 for KeyNumber and false for the
                        // date flags.
                        Salt = reader.ReadUInt32();
                        LicenceType = reader.ReadUInt32();
                        Generated = reader.ReadDouble();
                        MajorSoftwareVersion = reader.ReadInt32();
                        LicenceKeyVersion = reader.ReadUInt32();
                        RegisteredTo = ReadString(lenRegisteredTo);
                        GeneratedBy = ReadString(lenGeneratedBy);
                        Address = ReadString(lenAddress);
                        Country = ReadString(lenCountry);
                        KeyNumber = reader.ReadUInt32();
                        NumberOfSeats = reader.ReadUInt32();
                        SerialString = ReadString(lenSerialString);
                        EndDate = reader.ReadDouble();
                        StartDate = reader.ReadDouble();
                        EndDateEnabled = reader.ReadBoolean();
                        StartDateEnabled = reader.ReadBoolean();
                        AcquireRequestID = reader.ReadInt32();
                        ResellerID = reader.ReadInt32();
                        ReminderExpiredSent = reader.ReadBoolean();
                        PlusAccountActivated = reader.ReadBoolean();
                        PlusAccountID = reader.ReadInt64();
                        LicenceUsage = reader.ReadUInt16();
                        RFU = reader.ReadBytes(lenRFU);
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Discards the length byte, reads the fixed-width field and strips trailing NUL
            /// padding, so shorter text stored in a zero-filled field comes back without the
            /// padding.
            /// </summary>
            private string ReadString(int numberOfBytes)
            {
                reader.ReadByte(); // Discard length
                var b = new byte[numberOfBytes];
                b = reader.ReadBytes(numberOfBytes);
                return Encoding.ASCII.GetString(b).TrimEnd('\0');
            }
        }
    }
}
