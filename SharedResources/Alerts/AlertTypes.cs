// =====================================================================================================
// Name: AlertTypes.cs
// Desc: What an alert is about and which of a group's players it watches. A player's status code
//       (PLAYER_STATUS:<id>,<code>,<text>) names the alert: AlertCodes[i] is Alert i, any other code
//       (a player's plain ERROR) is Other.
// =====================================================================================================

namespace BraraRia
{
    public static class AlertTypes
    {
        public enum Alert { OOC, FileError, PlaylistError, Other }
        public enum Player { Main, Backup, MainOrBackup, MainAndBackup }

        public static string[] AlertNames = { "Out of Contact", "File Error", "Playlist Error", "Other" };
        public static string[] PlayerNames = { "Main", "Backup", "Main or Backup", "Main and Backup" };
        public static string[] AlertCodes = { "OOC", "FILE_ERROR", "PLAYLIST_ERROR" };

        public static Alert CodeToType(string code)
        {
            int index = Array.IndexOf(AlertCodes, code);
            return index < 0 ? Alert.Other : (Alert)index;
        }
    }
}
