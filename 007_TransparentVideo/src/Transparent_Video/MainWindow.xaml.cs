/*
 * Shows a settings dialog that reads its inputs from command-line flags and exits if the delivery
 * name or client code is missing. It fills its controls from a CConfigs object and from one group
 * of transition presets. On OK, it sends any chosen preset name to the window given by -mw through
 * a WM_COPYDATA message. It then writes the transition point and the force-alpha flag back and
 * saves them. The constructor sets messageWindow and m_configs, and btnOK_Click depends on both.
 */
using BraraRia;
using BraraRia.Configuration;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace TransparentVideo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        /// <summary>
        /// Windows message that hands a block of data to another window, which receives a
        /// COPYDATASTRUCT through lParam.
        /// </summary>
        private const UInt32 WM_COPYDATA = 0x004A;

        /// <summary>
        /// struct to pass to sendmessage
        /// </summary>
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// Tag that tells the receiver what kind of data follows; OK sets it to the
            /// transition-preset code.
            /// </summary>
            public IntPtr dwData;

            /// <summary>
            /// Size of the data in bytes; OK sets it from the string length.
            /// </summary>
            public int cbData;
            /// <summary>
            /// Marshals the string as a pointer to an ANSI copy for the duration of the call.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        /// <summary>
        /// SendMessage waits until the target window has handled the message, so the wait cursor
        /// covers the whole exchange.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Target window taken from -mw; it stays 0 when that flag is absent, and OK then skips
        /// sending.
        /// </summary>
        int messageWindow;

        /// <summary>
        /// Settings for this movie root and client code, loaded in the constructor and saved by OK.
        /// </summary>
        CConfigs m_configs;

        public MainWindow()
        {
            InitializeComponent();

            CThemes.load(null);
            CThemes.setTheme(this);
            string movieRoot ="";
            string clientCode = "";
            string messageDeliveryName = "";
            string groupName = "";
            // Get command line arguments
            string[] arg = Environment.GetCommandLineArgs();
            // Each flag takes the next argument as its value; the bound check ignores a flag given
            // last, and a repeated flag overwrites its earlier value.
            for (int i = 0; i < arg.Length; i++)
            {
                if (arg[i]=="-mr" && i < (arg.Length-1) )
                    movieRoot = arg[i + 1];
                if (arg[i] == "-cf" && i < (arg.Length - 1))
                    clientCode = arg[i + 1];
                // Joins the name to the root parsed so far, so -mr must come before -md or an
                // empty root is used.
                if (arg[i] == "-md" && i < (arg.Length - 1))
                    messageDeliveryName = CConfigs.IncludeTrailingPathDelimiter(movieRoot) + arg[i + 1];
                // Int32.Parse throws on a non-numeric value such as "-mw abc".
                if (arg[i] == "-mw" && i < (arg.Length - 1))
                    messageWindow = Int32.Parse(arg[i + 1]);
                if (arg[i] == "-gn" && i < (arg.Length - 1))
                    groupName = arg[i + 1];
            }
            // Both -md and -cf are required; without either, the process ends with exit code 1
            // before any config is read.
            if (string.IsNullOrEmpty(messageDeliveryName) == true || string.IsNullOrEmpty(clientCode) == true)
            {
                MessageBox.Show("This Transition App can only be run from within the Advanced Player Editor.", "Error");
                Environment.Exit(1);
            }

            m_configs = new CConfigs(movieRoot, clientCode);

            numTransitionPoint.SetRange(0.0, 100);
            numTransitionPoint.SetValue(m_configs.transitionPoint);
            cbForceAlpha.IsChecked = m_configs.forceAlpha;

            // Index 0 is a placeholder for no preset, and OK only sends when a later entry is
            // chosen.
            cbTranitioPresets.Items.Add("< No Change >");

            // Presets are read from the "Never Send" folder under the movie root.
            CTransitionMediaPresets presets = new CTransitionMediaPresets(CConfigs.IncludeTrailingPathDelimiter(movieRoot) + "Never Send\\");
            CTransitionPresetsGroup group = presets.GetGroup(groupName);
            // When GetGroup returns null, only the placeholder is listed.
            if(group != null)
            {
                var names = group.GetSortedNamesList();
                foreach (var preset in names)
                {
                    cbTranitioPresets.Items.Add(preset);
                }
            }
            // Starts on the placeholder, so OK by default saves settings without sending anything.
            cbTranitioPresets.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (cbTranitioPresets.SelectedIndex > 0 && messageWindow > 0)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                string toSend = cbTranitioPresets.SelectedItem.ToString();

                COPYDATASTRUCT cds = new COPYDATASTRUCT();
                cds.dwData = BraraRia.Utils.COPYDATA_TRANSITION_PRESET;
                cds.cbData = toSend.Length;
                cds.lpData = toSend;
                // The return value is ignored and wParam is zero.
                SendMessage(messageWindow, WM_COPYDATA, IntPtr.Zero, ref cds);

                Mouse.OverrideCursor = null;
            }

            // Settings are saved whether or not a preset was sent.
            m_configs.transitionPoint = (int)numTransitionPoint.GetValue();
            m_configs.forceAlpha = (bool)cbForceAlpha.IsChecked;
            m_configs.Save();

            // With a null sender, the settings are saved but the window stays open.
            if (sender != null)
                this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving settings or sending a preset.
            this.Close();
        }
    }
}
