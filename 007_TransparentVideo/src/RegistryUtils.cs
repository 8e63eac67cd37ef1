/*
 * Static helpers that read or write one registry value under a hive and subkey, using the 32-bit
 * registry view unless another view is passed. The getters return the caller's default whenever
 * the key or value is missing or any step throws, and the setter silently does nothing in those
 * cases.
 */
using System.Windows;
using Microsoft.Win32;

namespace Acquire
{
    public class RegistryUtils
    {
        /// <summary>
        /// The subkey is opened for writing and is never created, so a missing key means no write.
        /// SetValue chooses the registry type from the value's .NET type. On 64-bit Windows the
        /// default Registry32 view reaches the redirected 32-bit branch of keys such as
        /// HKLM\Software.
        /// </summary>
        public static void SetRegistryValue(RegistryHive hive, string subKey, string name, object value, RegistryView view = RegistryView.Registry32)
        {
            try
            {
                var basekey = RegistryKey.OpenBaseKey(hive, view);
                if (basekey != null)
                {
                    var key = basekey.OpenSubKey(subKey, true);
                    if (key != null)
                    {
                        key.SetValue(name, value);
                    }

                }
            }
            catch
            {

            }

        }

        public static string GetRegistryString(RegistryHive hive, string subKey, string name, string defaultValue, RegistryView view = RegistryView.Registry32)
        {
            try
            {
                var basekey = RegistryKey.OpenBaseKey(hive, view);
                if (basekey != null)
                {
                    var key = basekey.OpenSubKey(subKey);
                    if (key != null)
                    {
                        // GetValue returns defaultValue when the name is absent, so that default
                        // usually comes back through the ToString below.
                        var value = key.GetValue(name, defaultValue);
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch
            {

            }

            return defaultValue;
        }

        /// <summary>
        /// Works for values stored as text or as DWORD, since both go through ToString: "42" or the
        /// DWORD 42 give 42; text that is not an integer throws and falls back to defaultValue.
        /// </summary>
        public static int GetRegistryInt(RegistryHive hive, string subKey, string name, int defaultValue, RegistryView view = RegistryView.Registry32)
        {
            try
            {
                var basekey = RegistryKey.OpenBaseKey(hive, view);
                if (basekey != null)
                {
                    var key = basekey.OpenSubKey(subKey);
                    if (key != null)
                    {
                        var value = key.GetValue(name, defaultValue);
                        if (value != null)
                        {
                            return int.Parse(value.ToString());
                        }
                    }
                }
            }
            catch
            {

            }

            return defaultValue;
        }

        /// <summary>
        /// The unboxing cast succeeds when the stored value is a DWORD (a boxed int) or when the
        /// default itself is returned; a string value throws and yields defaultValue. The number is
        /// not checked against the enum's defined members.
        /// </summary>
        public static WindowState GetRegistryWindowState(RegistryHive hive, string subKey, string name, WindowState defaultValue, RegistryView view = RegistryView.Registry32)
        {
            try
            {
                var basekey = RegistryKey.OpenBaseKey(hive, view);
                if (basekey != null)
                {
                    var key = basekey.OpenSubKey(subKey);
                    if (key != null)
                    {
                        var value = key.GetValue(name, defaultValue);
                        if (value != null)
                        {
                            return (WindowState)value;
                        }
                    }
                }
            }
            catch
            {

            }

            return defaultValue;
        }
    }
}
