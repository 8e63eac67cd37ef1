/*
 * Lets a WinForms form drive another application's main window, found by its class name and
 * caption, through Win32 window messages. The static methods post control codes to that window to
 * stop it, quit it or reload its settings. Quit can wait for the window to close and then
 * terminate its process. The instance methods send WM_COPYDATA packets to read a variable, set a
 * variable or write a log line, passing this form's handle so the target can answer. GetVariable
 * clears a shared field, sends its request, and returns whatever text WndProc stored from a
 * WM_COPYDATA that reached this form before the call returned.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Acquire
{
    public class PlayerInterface : Form
    {

        /// <summary>
        /// Used only by GetPlayerWindow; both the class name and the caption must match exactly, or
        /// IntPtr.Zero comes back.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Every copy-data send goes through this call, so a hung or slow target blocks the caller
        /// for at most SENDTIMEOUT rather than indefinitely.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(
            uint dwDesiredAccess,    
            bool bInheritHandle,      
            uint dwProcessId          
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(
            IntPtr hProcess,        
            uint uExitCode            
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(
            IntPtr hHandle,           
            uint dwMilliseconds        
        );

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Maps a window to its owning process id, which Quit needs because a process is terminated
        /// by id, not by window handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        public const uint WM_USER = 0x400;

        /// <summary>
        /// Private message id, 0x400 + 302 = 0x52E; its wParam and lParam carry the small control
        /// codes chosen in Quit and ReloadSettings.
        /// </summary>
        public const uint WM_ACQUIRECONTROL = WM_USER + 302;

        public const uint WM_COPYDATA = 0x4A;

        /// <summary>
        /// Tags placed in COPYDATASTRUCT.dwData to tell the receiver what kind of payload follows;
        /// LogMessage picks one of the three log tags from its LogLevel.
        /// </summary>
        public const uint COPYDATA_GETVARIABLE = 11;
        public const uint COPYDATA_LOGMESSAGE = 14;
        public const uint COPYDATA_BATCHSETVARIABLE = 15;
        public const uint COPYDATA_LOGMESSAGE_DEBUG = 18;
        public const uint COPYDATA_LOGMESSAGE_SMALLDEBUG = 19;

        public const uint SMTO_NORMAL = 0x0;
        public const uint SMTO_BLOCK = 0x1;
        public const uint SMTO_ABORTIFHUNG = 0x2;

        /// <summary>
        /// With SMTO_ABORTIFHUNG the send returns early if the target looks hung; SENDTIMEOUT is in
        /// milliseconds, so each send waits at most one second.
        /// </summary>
        public const uint SENDFLAGS = SMTO_ABORTIFHUNG;
        public const uint SENDTIMEOUT = 1000;

        /// <summary>
        /// KillProcessId asks for both rights: terminate to end the process, and SYNCHRONIZE so
        /// WaitForSingleObject can wait on the same handle.
        /// </summary>
        public const UInt32 PROCESS_TERMINATE = 0x0001;
        public const UInt32 SYNCHRONIZE = 0x00100000;

        public const string MainWindowCaption = "Acquire Control Screen";
        public const string MainWindowClassName = "TMainControl";

        /// <summary>
        /// Sequential layout matches the native COPYDATASTRUCT (pointer-sized tag, 32-bit byte
        /// count, data pointer); it is marshaled into unmanaged memory before each send and read
        /// back from lParam in WndProc.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// LogMessage maps llNormal, llDebug and llSmallDebug to the three COPYDATA_LOGMESSAGE
        /// tags.
        /// </summary>
        public enum LogLevel
        {
            llNormal,
            llDebug,
            llSmallDebug
        }

        /// <summary>
        /// Candidate codes for LogMessage; both fit in the two-byte little-endian code field it
        /// writes.
        /// </summary>
        public static UInt16 LOG_GENERIC_ERROR = 990;
        public static UInt16 LOG_GENERIC_INFO = 991;

        /// <summary>
        /// Returns false only when OpenProcess fails, for example for an unknown id; once a handle
        /// is obtained it returns true whatever TerminateProcess does, and the finally block closes
        /// the handle on every path.
        /// </summary>
        public static bool KillProcessId(uint processId)
        {
            IntPtr processHandle = OpenProcess(PROCESS_TERMINATE | SYNCHRONIZE, false, processId);
            if (processHandle == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                TerminateProcess(processHandle, 0);
                // Blocks for up to 10 seconds so callers such as Quit return after the process has
                // ended or the wait has run out.
                WaitForSingleObject(processHandle, 10000);
                return true;
            }
            finally
            {
                CloseHandle(processHandle);
            }
        }

        /// <summary>
        /// afterNextPage picks code 2 (quit) or 3 (stop) for both message parameters. Without
        /// waitAndKill the call returns right after posting. With it, the loop polls once a second
        /// while the window exists, up to 120 tries for quit or 30 for stop, then kills the owning
        /// process if the window is still there.
        /// </summary>
        public static void Quit(bool afterNextPage, bool waitAndKill)
        {
            var wnd = GetPlayerWindow();
            if (wnd != IntPtr.Zero)
            {
                const uint CONTROL_QUIT = 2;
                const uint CONTROL_STOP = 3;
                PostMessage(wnd, WM_ACQUIRECONTROL, new IntPtr(afterNextPage ? CONTROL_QUIT : CONTROL_STOP), new IntPtr(afterNextPage ? CONTROL_QUIT : CONTROL_STOP));
                if (waitAndKill)
                {
                    var tries = 0;
                    // For example Quit(false, true) checks at most 30 times, about 30 seconds,
                    // before falling back to KillProcessId.
                    while (IsWindow(wnd) && tries < (afterNextPage ? 120 : 30))
                    {
                        tries++;
                        Thread.Sleep(1000);
                        // In stop mode the stop code is posted again after each one-second sleep
                        // until the window closes or the tries run out.
                        if (!afterNextPage) PostMessage(wnd, WM_ACQUIRECONTROL, new IntPtr(CONTROL_STOP), new IntPtr(CONTROL_STOP));
                    }

                    if (IsWindow(wnd))
                    {
                        // still running: kill the process
                        GetWindowThreadProcessId(wnd, out uint processId);
                        KillProcessId(processId);
                    }
                }
            }        
        }

        /// <summary>
        /// wParam is always 1; lParam is 1 when afterNextPage is true and 2 otherwise. PostMessage
        /// queues the message and returns at once, so nothing here shows whether the target acted
        /// on it.
        /// </summary>
        public static void ReloadSettings(bool afterNextPage)
        {
            var wnd = GetPlayerWindow();
            if (wnd != IntPtr.Zero)
            {
                const uint CONTROL_RELOAD_SETTINGS_ONLY = 1;
                const uint CONTROL_RELOAD_SETTINGS_ACTIVATE = 2;
                PostMessage(wnd, WM_ACQUIRECONTROL, new IntPtr(CONTROL_RELOAD_SETTINGS_ONLY), new IntPtr(afterNextPage ? CONTROL_RELOAD_SETTINGS_ONLY : CONTROL_RELOAD_SETTINGS_ACTIVATE));
            }
        }

        public string GetVariable(string variableName)
        {
            // Reset first, so an empty result means no window was found or no reply text arrived
            // during the send.
            copyDataResonse = "";
            var wnd = GetPlayerWindow();
            if (wnd != IntPtr.Zero)
            {
                var copyData = new COPYDATASTRUCT();
                copyData.dwData = (IntPtr)COPYDATA_GETVARIABLE;
                // Byte count of the UTF-16 text without its terminator: "abc" gives 6.
                copyData.cbData = variableName.Length * 2;

                copyData.lpData = Marshal.StringToHGlobalUni(variableName);

                // Both unmanaged buffers must outlive the synchronous send and are freed right
                // after it returns.
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(copyData));
                Marshal.StructureToPtr(copyData, p, false);

                IntPtr result = IntPtr.Zero;
                // this.Handle goes in wParam so the target can answer with a WM_COPYDATA to this
                // form; reading Handle creates the form's window if it does not exist yet.
                SendMessageTimeout(wnd, WM_COPYDATA, this.Handle, p, SENDFLAGS, SENDTIMEOUT, out result);

                Marshal.FreeHGlobal(copyData.lpData);
                Marshal.FreeHGlobal(p);

            }

            return copyDataResonse;
        }

        /// <summary>
        /// Returns true when SendMessageTimeout reports that the send completed within the timeout;
        /// the receiver's own result in r is not examined.
        /// </summary>
        public bool SetVariable(string variableName, string varaiableValue)
        {
            bool result = false;
            var wnd = GetPlayerWindow();
            if (wnd != IntPtr.Zero)
            {
                //  =#1;
                var nameAndValue = variableName + '=' + varaiableValue + Convert.ToChar(1);
                // set global var
                if (nameAndValue.StartsWith("$$"))
                {
                    // Because the check runs on the whole packet, only names that begin with "$$"
                    // are affected: "$$Speed" and "5" are sent as "Speed=5" plus the code-1
                    // character.
                    nameAndValue = nameAndValue.Remove(0, 2);
                }

                var copyData = new COPYDATASTRUCT();
                copyData.dwData = (IntPtr)COPYDATA_BATCHSETVARIABLE;
                copyData.cbData = nameAndValue.Length * 2;

                copyData.lpData = Marshal.StringToHGlobalUni(nameAndValue);

                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(copyData));
                Marshal.StructureToPtr(copyData, p, false);

                IntPtr r = IntPtr.Zero;
                IntPtr retVal = SendMessageTimeout(wnd, WM_COPYDATA, this.Handle, p, SENDFLAGS, SENDTIMEOUT, out r);

                Marshal.FreeHGlobal(copyData.lpData);
                Marshal.FreeHGlobal(p);

                result = (int)retVal != 0;

            }

            return result;
        }

        /// <summary>
        /// Flattens the message to one line, encodes it as Windows-1252, prefixes a two-byte code,
        /// and sends it with the tag chosen by level. Returns true when the send completed within
        /// the timeout.
        /// </summary>
        public bool LogMessage(int code, string msg, LogLevel level)
        {
            bool result = false;
            var wnd = GetPlayerWindow();
            if (wnd != IntPtr.Zero)
            {

                // strip newlines
                msg = msg.Replace("\r\n", " ");
                msg = msg.Replace("\r", " ");
                msg = msg.Replace("\n", " ");
                // Runs once, so each pair of spaces becomes one: "a\r\n\r\nb" becomes "a  b" and
                // then "a b", but four spaces in a row still leave two.
                msg = msg.Replace("  ", " ");

                var bytes = System.Text.Encoding.GetEncoding(1252).GetBytes(msg);
                var bytes2 = new byte[2 + bytes.Length];

                // code

                bytes2[0] = (byte)(code & 0xFF);
                bytes2[1] = (byte)((code >> 8) & 0xFF);
                bytes.CopyTo(bytes2, 2);

                // Pinned so the array address handed over in lpData cannot move during the send;
                // released after it returns.
                var pinned = GCHandle.Alloc(bytes2, GCHandleType.Pinned);

                var copyData = new COPYDATASTRUCT();
                // llDebug selects tag 18, llNormal tag 14, and any other level tag 19.
                copyData.dwData = (IntPtr)(level == LogLevel.llDebug ? COPYDATA_LOGMESSAGE_DEBUG : (level == LogLevel.llNormal ? COPYDATA_LOGMESSAGE : COPYDATA_LOGMESSAGE_SMALLDEBUG));
                copyData.cbData = bytes2.Length;
                copyData.lpData = Marshal.UnsafeAddrOfPinnedArrayElement(bytes2, 0);

                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(copyData));
                Marshal.StructureToPtr(copyData, p, false);

                IntPtr r = IntPtr.Zero;
                IntPtr retVal = SendMessageTimeout(wnd, WM_COPYDATA, this.Handle, p, SENDFLAGS, SENDTIMEOUT, out r);

                Marshal.FreeHGlobal(p);
                pinned.Free();

                result = (int)retVal != 0;

            }

            return result;

        }

        /// <summary>
        /// Returns IntPtr.Zero when no matching window exists; every public method checks for that
        /// and does nothing in that case.
        /// </summary>
        private static IntPtr GetPlayerWindow()
        {
            return FindWindow(MainWindowClassName, MainWindowCaption);
        }

        /// <summary>
        /// Any WM_COPYDATA with a non-zero, even byte count replaces the stored reply with its
        /// UTF-16 text; odd or empty payloads leave the previous value, and every message still
        /// reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {

            if (m.Msg == WM_COPYDATA)
            {
                var data = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));

                if (data.cbData > 0 && ((data.cbData & 1) == 0))
                {
                    // The byte count halved is the character count: 10 bytes give 5 characters.
                    copyDataResonse = Marshal.PtrToStringUni(data.lpData, data.cbData/2);
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Written by WndProc, reset and returned by GetVariable; it is the only state shared
        /// between the two.
        /// </summary>
        string copyDataResonse = "";

    }
}
