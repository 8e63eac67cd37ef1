using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using BraraRia.Shared;

namespace P2P
{
    /// <summary>
    /// The hidden top-level window that the editor finds by its title and posts its registered messages
    /// to (show, reset, stage only); it posts each player's deploy status back to the editor.
    /// </summary>
    public class MessageWindow
    {
        public const string MSG_WINDOW_TITLE = "Acquire_Point2Point_Sender_MessageWindow";

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int RegisterWindowMessage(string lpString);

        public static readonly int WM_ACQUIRE_P2P_SHOW = RegisterWindowMessage("WM_ACQUIRE_P2P_SHOW");
        public static readonly int WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY = RegisterWindowMessage("WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY");
        public static readonly int WM_ACQUIRE_P2P_RESET = RegisterWindowMessage("WM_ACQUIRE_P2P_RESET");

        // In the order the editor reads them (Acquire.P2P.EditorDeployStatus).
        public enum EditorDeployStatus
        {
            Deploying,
            Success,
            Error,
            Cancelled
        }

        private readonly MainWindow m_owner;
        private readonly IntPtr m_editorHwnd;
        private readonly HwndSource m_source;

        public MessageWindow(MainWindow owner, int editorHwnd)
        {
            m_owner = owner;
            m_editorHwnd = new IntPtr(editorHwnd);
            m_source = new HwndSource(new HwndSourceParameters(MSG_WINDOW_TITLE) { WindowStyle = 0, Width = 0, Height = 0 });
            m_source.AddHook(WndProc);
        }

        /// <summary>
        /// Tells the editor a player's deploy status: the player's (numeric) id in wParam, the status in lParam.
        /// </summary>
        public void PostDeployStatusToEditor(string playerId, EditorDeployStatus status)
        {
            if (long.TryParse(playerId, out long id))
            {
                WindowsMessages.PostMessage(m_editorHwnd, WindowsMessages.WM_ACQUIRE_P2P_DEPLOY_STATUS, new IntPtr(id), new IntPtr((int)status));
            }
        }

        public void DebugPostToSelf(int msg)
        {
            WindowsMessages.PostMessage(m_source.Handle, msg, IntPtr.Zero, IntPtr.Zero);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_ACQUIRE_P2P_SHOW)
            {
                m_owner.OnShowMessage();
                handled = true;
            }
            else if (msg == WM_ACQUIRE_P2P_RESET)
            {
                m_owner.Initialize(false);
                handled = true;
            }
            else if (msg == WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY)
            {
                _ = m_owner.DoDeploy(false, false);
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
