/*
 * Holds shared enums and string constants for playlist status messages, connection markers and
 * test-card naming. It also provides one helper that removes a tagged line from a message.
 */
using System;

namespace BraraRia.Shared;

public class CShared
{
    public enum PlaylistType
    {
        ptUnknown,
        ptNormal,
        ptTestCards
    }

    public enum TestCardType
    {
        tctTestCard,
        tctColourSwatch,
        tctVideo
    }
    
    public CShared()
    {
    }

    public static bool DebugMode = false;
    public static string PLAYLIST_STATUS = "PLAYLIST_STATUS";
    public static string PLAYLIST_STATUS_ONCE = "PLAYLIST_STATUS_ONCE";
    public static string PLAYER_STATUS = "PLAYER_STATUS";
    public static string PROCESS_ID_TAG = "{{ProcessId}}";
    public static string TCP_CONNECTED = "{{TCPConnected}}";
    public static string TCP_CONNECTION_DROPPED = "{{TCPConDrop}}";
    public static string testCardsFolder = "~TestCards\\";
    public static string TestVideoFileName = "testvideo.mp4";
    public static string TestPlaylistName = "Test Cards";
    public static string TestPlaylistCardsRowName = "Cards";
    public static string TestPlaylistSwatchesRowName = "Swatches";
    public static string TestPlaylistVideoRowName = "Video";

    public static string DocumentationLink = "https://docs.vendor.example/studiodx-dx-player";

    // ReSharper disable once InconsistentNaming
    public static void stripProcessId(ref string message)
    {
        var beginNdx = message.IndexOf(PROCESS_ID_TAG, StringComparison.Ordinal);
        if (beginNdx > -1)
        {
            var endNdx = message.IndexOf('\n', beginNdx);
            if (endNdx > -1)
            {
                message = message.Remove(beginNdx, (endNdx - beginNdx + 1));
            }
        }
    }
}
