/*
 * Wraps the user32 calls used to send and post window messages, and defines the message ids and
 * copy-data layout that processes use to talk to each other. Registered ids are obtained once, at
 * type initialisation.
 */
using System;
using System.Runtime.InteropServices;

namespace BraraRia.Shared
{
    public class WindowsMessages
    {
        public const uint WM_COPYDATA = 0x4A;
        public const Int32 WM_USER = 1024;

        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        public const Int32 WM_SETTINGCHANGE = 0x001a;

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
        static extern Int32 RegisterWindowMessage(String lpString);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so
        /// sender and receiver agree without a fixed number.
        /// </summary>
        public static readonly int WM_THEME_CHANGED = RegisterWindowMessage("StudioDXThemeChanged");
        public static readonly int WM_ACQUIRE_P2P_DEPLOY_STATUS = RegisterWindowMessage("WM_ACQUIRE_P2P_DEPLOY_STATUS");
        public const int WM_OVERLAYS_SHOWN = 0x0400 + 100;

        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
    }
}
