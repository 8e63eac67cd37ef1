/*
 * Edits a widget's saved settings in a window. The constructor reads launch arguments, loads a
 * CConfigs from the media root and config file, and fills the controls from it. If the media
 * directory or config file argument is missing, it shows an error and ends the process. OK copies
 * every control value back into the same CConfigs and saves it; Cancel closes without saving. The
 * media buttons open a selector dialog and put Utils.baseFilename of the chosen file into the
 * matching text box.
 */
using System;
using BraraRia.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using BraraRia;
using Acquire;
using BraraRia.Dialogues;

namespace LiveVideo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor. btnOK_Click writes the edited values into it before
        /// calling Save.
        /// </summary>
        private CConfigs m_configs;

        public MainWindow()
        {
            InitializeComponent();

            CThemes.load(null);
            CThemes.setTheme(this);

            string run_mediaroot = "";
            string run_configFile = "";
            string run_mediaDir = "";
            int run_playerWidth = 0;
            string run_gridName = "";

            //pull the launch parameters from the cmd line
            string[] cargs = System.Environment.GetCommandLineArgs();
            // Each flag takes the next argument as its value. A flag in the last position is
            // ignored because no value follows it. If a flag is repeated, the later value
            // overwrites the earlier one.
            for (int i = 0; i < cargs.Length; i++)
            {
                if (cargs[i] == "-mr")
                {
                    if (i < cargs.Length - 1)
                    {
                        run_mediaroot = cargs[i + 1];
                    }
                }

                if (cargs[i] == "-cf")
                {
                    if (i < cargs.Length - 1)
                    {
                        run_configFile = cargs[i + 1];
                    }
                }

                if (cargs[i] == "-md")
                {
                    if (i < cargs.Length - 1)
                    {
                        // This combines with whatever media root has been read so far, so -mr must
                        // come before -md for the root to be part of the path.
                        run_mediaDir = CConfigs.IncludeTrailingPathDelimiter(run_mediaroot) + cargs[i + 1];
                    }
                }

                if (cargs[i] == "-mw")
                {
                    if (i < cargs.Length - 1)
                    {
                        // int.Parse throws FormatException for a non-numeric value, so the
                        // constructor does not finish.
                        run_playerWidth = int.Parse(cargs[i + 1]);
                    }
                }

                if (cargs[i] == "-gn")
                {
                    if (i < cargs.Length - 1)
                    {
                        run_gridName = cargs[i + 1];
                    }
                }
            }

            // Only the media directory and config file are required; -mr, -mw and -gn may be
            // absent.
            if (string.IsNullOrEmpty(run_mediaDir) || string.IsNullOrEmpty(run_configFile))
            {
                MessageBox.Show("This Widget App can only be run from within the Advanced Player Editor.", "Error");
                // Exit ends the process immediately, so the window is never shown and m_configs is
                // never created.
                System.Environment.Exit(1);
            }

            m_configs = new CConfigs(run_mediaroot, run_configFile);

            edURL.Text = m_configs.url;
            edBufferingMedia.Text = m_configs.bufferingMedia;
            edBackgroundMedia.Text = m_configs.backgroundMedia;
            cbAspect.IsChecked = m_configs.aspect;

            numStartEarly.SetRange(0, 600000);
            numStartEarly.SetValue(m_configs.startEarly);

            // The timeout's lower bound comes from CConfigs.MIN_TIMEOUT, whereas start-early
            // allows zero.
            numTimeout.SetRange(CConfigs.MIN_TIMEOUT, 600000);
            numTimeout.SetValue(m_configs.timeout);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            m_configs.url = edURL.Text;
            m_configs.bufferingMedia = edBufferingMedia.Text;
            m_configs.backgroundMedia = edBackgroundMedia.Text;
            // IsChecked is a nullable bool, and .Value throws if it is null.
            m_configs.aspect = cbAspect.IsChecked.Value;
            // The cast to int drops any fractional part, so for example 1500.9 becomes 1500.
            m_configs.startEarly = (int)numStartEarly.GetValue();
            m_configs.timeout = (int)numTimeout.GetValue();
            m_configs.Save();

            // A null sender lets code call this handler to save without closing the window.
            if (sender != null)
                this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnMedia_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves both media buttons. The sender chooses the title text and which
            // text box receives the result.
            MediaSelectorDialogue dlg = new MediaSelectorDialogue("Select a " + (sender == btnBufferingMedia ? "Buffering" : "Background") + " Media File", 3, false);
            dlg.Owner = Application.Current.MainWindow;
            // ShowDialog returns a nullable bool, and only true goes on to read the selection.
            if (dlg.ShowDialog().Value == true)
            {
                string filename = dlg.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(filename))
                {
                    // A sender that is neither button changes neither box, although the title
                    // still says Background.
                    if (sender == btnBufferingMedia)
                        edBufferingMedia.Text = BraraRia.Utils.baseFilename(filename);
                    if (sender == btnBackgroundMedia)
                        edBackgroundMedia.Text = BraraRia.Utils.baseFilename(filename);
                }
            }
        }

        /// <summary>
        /// Handles the background button alone. It does the same as the background branch of
        /// btnMedia_Click.
        /// </summary>
        private void btnBackgroundMedia_Click(object sender, RoutedEventArgs e)
        {
            MediaSelectorDialogue dlg = new MediaSelectorDialogue("Select a Background Media File", 3, false);
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog().Value == true)
            {
                string filename = dlg.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(filename))
                {
                    edBackgroundMedia.Text = BraraRia.Utils.baseFilename(filename);
                }
            }
        }
    }
}
