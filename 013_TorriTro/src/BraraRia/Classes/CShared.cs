/*
 * Holds values shared across the program: playlist and test-card enums, status message keys, tags
 * placed in messages to mark a process id or a TCP connection change, test-card folder and names,
 * and a documentation address. stripProcessId removes a process-id tag line from a message in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace BraraRia.Shared
{
    public class CShared
    {
        public enum PlaylistType
        {
            ptUnknown,
            ptNormal,
            ptTestCards,
            /// <summary>
            /// Aliases ptUnknown, so both names share the value 0 and compare equal.
            /// </summary>
            ptUnspecified = ptUnknown,
        }

        public enum TestCardType
        {
            tctTestCard,
            tctColourSwatch,
            tctVideo
        }

        public static bool DebugMode = false;


        public static string PLAYLIST_STATUS                                   = "PLAYLIST_STATUS";
        public static string PLAYLIST_STATUS_ONCE                              = "PLAYLIST_STATUS_ONCE";
        public static string PLAYER_STATUS                                     = "PLAYER_STATUS";


        public static string PROCESS_ID_TAG = "{{ProcessId}}";

        public static string TCP_CONNECTED = "{{TCPConnected}}";
        public static string TCP_CONNECTION_DROPPED = "{{TCPConDrop}}";


        public static string testCardsFolder = "~TestCards\\";
        public static string TestVideoFileName = "testvideo.mp4";


        public static string TestPlaylistName = "Test Cards";
        public static string TestPlaylistCardsRowName = "Cards";
        public static string TestPlaylistSwatchesRowName = "Swatches";
        public static string TestPlaylistVideoRowName = "Video";


        public static string DocumentationLink = "https://knowledge.vendor.example/studiodx-dx-player";

        /// <summary>
        /// Removes from the tag through the next newline inclusive, so "{{ProcessId}}42\nReady"
        /// becomes "Ready". With no tag, or no newline after it, the message is left unchanged.
        /// </summary>
        public static void stripProcessId(ref string message)
        {
            int pos = message.IndexOf(PROCESS_ID_TAG); 
            if (pos > -1)
            {
                int end = message.IndexOf('\n', pos);
                if (end > -1)
                {
                    message = message.Remove(pos, (end - pos) + 1);
                }
            }
        }

    }
}
