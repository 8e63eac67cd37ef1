/*
 * Holds the per-machine status shown in the group list: PCStatus is a plain bundle of cell style,
 * text and player readings, and LiveStatus wraps one with setters plus the time of the last style
 * or text change. Both are structs, so a LiveStatus changes only where it is stored, which is why
 * CGroupPlayer hands its two out by reference.
 */
using System;
using BraraRia.Configuration;
using TorriTro.Controls.Grouplist;
using static Acquire.P2P;
using static BraraRia.Utils;

namespace BraraRia.Classes
{
    /// <summary>
    /// Status of a PC, to work out what status icon is shown in Grouplist
    /// </summary>
    public struct PCStatus
    {
        public GrouplistCellControl.CellStyle style;
        public string text;
        public int brightness;
        public PlayerStatusMode brightnessMode;
        public int volume;
        public PlayerStatusMode volumeMode;
        public Playback playback;
        public PlayerStatusMode playbackMode;
        public EditorDeployStatus lastDeployStatus;

        /// <summary>
        /// -1 and Unknown mark readings not yet received, and deploy status starts as Success;
        /// default(PCStatus) or a new array element skips this constructor and gets zeroed fields
        /// with null text.
        /// </summary>
        public PCStatus()
        {
            style = GrouplistCellControl.CellStyle.sEmpty;
            text = "";
            brightness = -1; brightnessMode = PlayerStatusMode.Unknown;
            volume = -1; volumeMode = PlayerStatusMode.Unknown;
            playback = Playback.Unknown; playbackMode = PlayerStatusMode.Unknown;
            lastDeployStatus = EditorDeployStatus.Success;
        }
    }

    /// <summary>
    /// Container of Live status (and functions to manipulate it)
    /// </summary>
    public struct LiveStatus
    {
        PCStatus status;
        public PCStatus Status => status;
        private int lastStatusSet;

        /// <summary>
        /// As with PCStatus, default(LiveStatus) skips this constructor and leaves status zeroed.
        /// </summary>
        public LiveStatus()
        {
            lastStatusSet = 0;
            status = new PCStatus();
        }

        public void SetStatus(GrouplistCellControl.CellStyle style, string text)
        {
            status.style = style;
            status.text = text;
            lastStatusSet = Environment.TickCount;    // So we don't overwrite new status within CConfigGroups.LIVE_OVERWRITE_TIMEOUT
        }

        /// <summary>
        /// Unlike SetStatus, this setter and the ones below it leave LastStatusSet unchanged, so
        /// new readings don't count as a status update.
        /// </summary>
        public void SetBrightness(int brightness, PlayerStatusMode mode)
        {
            status.brightness = brightness;
            status.brightnessMode = mode;
        }

        public void SetVolume(int volume, PlayerStatusMode mode)
        {
            status.volume = volume;
            status.volumeMode = mode;
        }

        public void SetPlayback(Playback playback, PlayerStatusMode mode)
        {
            status.playback = playback;
            status.playbackMode = mode;
        }

        public void SetLastDeployStatus(EditorDeployStatus deployStatus)
        {
            status.lastDeployStatus = deployStatus;
        }

        public int LastStatusSet => lastStatusSet;

        public string displayStatusText()
        {
            // An sOK style always shows "OK", whatever text was stored; any other style shows its
            // stored text.
            if (status.style == GrouplistCellControl.CellStyle.sOK)
            {
                return "OK";
            }
            return status.text;
        }
    }
}
