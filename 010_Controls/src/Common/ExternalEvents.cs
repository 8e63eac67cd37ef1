/*
 * Looks up install locations and an identifier in the 32-bit view of the local-machine registry.
 * It also reads legacy database connection settings from an INI file in the folder those lookups
 * find. The folder lookups return the registry result unchanged when it is null or empty;
 * otherwise they return a path ending in a separator, so callers can append file names to it
 * directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Acquire
{
	class ExternalEvents
	{
		#region Legacy DLLImports
		[DllImport("kernel32")]
		static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

		[DllImport("kernel32")]
		static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
		#endregion
		public static string findAcquireFolder()
		{
			// The registry value holds the full executable path, so only its directory is kept,
			// plus a backslash: "C:\App\main.exe" becomes "C:\App\".
			string acquireExe = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\Acquire", "mainexe", "", RegistryView.Registry32);
			if (!string.IsNullOrEmpty(acquireExe))
				acquireExe = Path.GetDirectoryName(acquireExe) + "\\";
			return acquireExe;
		}

		public static string findAdvancedSharedFolder()
		{
			string sharedFolder = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\BraraRia", "SharedFolder", "", RegistryView.Registry32);
			if (!string.IsNullOrEmpty(sharedFolder))
			{
				string seperator = Path.DirectorySeparatorChar.ToString();
				if (!sharedFolder.EndsWith(seperator))
					sharedFolder += seperator;
			}
			return sharedFolder;
		}

		public static string findKioskId()
		{
			return RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\KioskNetwork", "kioskid", "", RegistryView.Registry32);
		}

		/// <summary>
		/// Returns false only when the folder lookup fails. Each ref argument is passed as the
		/// default, so a missing INI key leaves that argument's incoming value in place. Values are
		/// cut to 254 characters by the 255-character buffer.
		/// </summary>
		public static bool LEGACY_getAcquireDBCredentials(ref string server, ref string user, ref string password)
		{
			string acquireFolder = ExternalEvents.findAcquireFolder();
			if (string.IsNullOrEmpty(acquireFolder)) return false;
			StringBuilder retVal = new StringBuilder(255);
			// get server
			GetPrivateProfileString("database", "server", server, retVal, 255, acquireFolder + "acquire_editor.ini");
			server = retVal.ToString();
			// get user
			GetPrivateProfileString("database", "user", user, retVal, 255, acquireFolder + "acquire_editor.ini");
			user = retVal.ToString();
			// get password
			GetPrivateProfileString("database", "pass", password, retVal, 255, acquireFolder + "acquire_editor.ini");
			password = retVal.ToString();

			return true;
		}
	}
}
