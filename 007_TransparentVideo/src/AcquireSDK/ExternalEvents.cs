/*
 * Looks up install locations and a kiosk identifier from the 32-bit view of the local-machine
 * registry, and reads database connection settings from an ini file in the install folder. The ini
 * values are read through kernel32 profile calls. Folder lookups return the registry value
 * unchanged when it comes back null or empty, so callers can test for that.
 * LEGACY_getAcquireDBCredentials depends on findAcquireFolder having found a folder first.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32;


namespace Acquire
{
	///  
	///  CLASS USED FOR FRAMEWORK SPECIFIC CALLS  
	///  
	public class ExternalEvents
	{
		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		///  
		///  IDENTIFY THE TOP LEVEL FOLDER FOR ACQUIRE  
		///  
		public static string findAcquireFolder()
		{
			// The registry value is the path of the main executable. Only its directory is kept,
			// with a backslash added, so "C:\X\app.exe" becomes "C:\X\".
			var acquirePath = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\Acquire", "mainexe", "", RegistryView.Registry32);

			if (!string.IsNullOrEmpty(acquirePath))
			{
				acquirePath = Path.GetDirectoryName(acquirePath) + "\\";
			}

			return acquirePath;
		}

		public static string findAdvancedSharedFolder()
		{
			string sharedFolder = RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\BraraRia", "SharedFolder", "", RegistryView.Registry32);
			
			if (!string.IsNullOrEmpty(sharedFolder))
			{
				string trailingChar = System.IO.Path.DirectorySeparatorChar.ToString();
				// A separator is added only when missing, so "D:\Share" becomes "D:\Share\" and
				// "D:\Share\" stays as it is.
				if (!sharedFolder.EndsWith(trailingChar))
				{
					sharedFolder += trailingChar;
				}
			}

			return sharedFolder;
		}

		public static string findKioskId()
		{
			return RegistryUtils.GetRegistryString(RegistryHive.LocalMachine, "Software\\Working Solutions\\KioskNetwork", "kioskid", "", RegistryView.Registry32);
		}

		public static bool LEGACY_getAcquireDBCredentials(ref string server, ref string user, ref string password)
		{
			string topFolder = findAcquireFolder();
			if (string.IsNullOrEmpty(topFolder))
			{
				return false;
			}

			// The caller's current values are passed as defaults, so a key missing from the ini
			// leaves that value unchanged. Each read is limited by the 255-character buffer.
			StringBuilder sb = new StringBuilder(255);
			GetPrivateProfileString("database", "server", server, sb, 255, topFolder + "acquire_editor.ini");
			server = sb.ToString();
			GetPrivateProfileString("database", "user", user, sb, 255, topFolder + "acquire_editor.ini");
			user = sb.ToString();
			GetPrivateProfileString("database", "pass", password, sb, 255, topFolder + "acquire_editor.ini");
			password = sb.ToString();
			return true;
		}

	}
}
