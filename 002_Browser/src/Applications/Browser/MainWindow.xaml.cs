/*
 * Settings window for a widget. The constructor applies the theme, reads command-line switches and
 * exits unless both a media directory and a config file were given. It then loads CConfigs and
 * copies its values into the controls. OK writes the control values back into the same CConfigs
 * instance and saves it, while Cancel closes without writing. Duration is shown in seconds but
 * stored in milliseconds. The three error-handling checkboxes are derived from abortOnError and
 * backgroundMedia.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using BraraRia.Configuration;
using BraraRia;

namespace Browser
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor and written back only by btnOK_Click.
        /// </summary>
        private CConfigs m_configs;



        public MainWindow()
        {
            this.InitializeComponent();

            CThemes.load(null);
            CThemes.setTheme(this);
            

            string resourcesDir = "";
            string configFile = "";
            string mediaDir = "";
            string[] args = System.Environment.GetCommandLineArgs();
            // Each switch takes the following argument as its value. The i < args.Length - 1 guard
            // ignores a switch given as the last argument with no value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-mr" && i < args.Length - 1)
                    resourcesDir = args[i + 1];

                if (args[i] == "-cf" && i < args.Length - 1)
                    configFile = args[i + 1];

                // This joins with resourcesDir as already parsed, so -mr must appear before -md.
                // Otherwise the media path is built from an empty resources directory.
                if (args[i] == "-md" && i < args.Length - 1)
                    mediaDir = CConfigs.IncludeTrailingPathDelimiter(resourcesDir) + args[i + 1];

                if (args[i] == "-mw" && i < args.Length - 1)
                {
                    int widgetPossibleMaxWidth = int.Parse(args[i + 1]);
                }

                if (args[i] == "-gn" && i < args.Length - 1)
                {
                    string groupName = args[i + 1];
                }
            }

            // resourcesDir may still be empty here; only the media directory and the config file
            // are required.
            if (string.IsNullOrEmpty(mediaDir) || string.IsNullOrEmpty(configFile))
            {
                MessageBox.Show("This Widget App can only be run from within the Advanced Player Editor.", "Error");
                System.Environment.Exit(1);
            }

            m_configs = new CConfigs(resourcesDir, configFile);

            edURL.Text = m_configs.url;
            // One second to one week (604800 s). The stored duration is in milliseconds, so
            // integer division shows 90500 ms as 90.
            numDuration.SetRange(      1, 7 * 24 * 3600);
            numDuration.SetValue(m_configs.duration/1000);

            // Unlike duration, startEarly is shown and saved as stored, with no scaling.
            numStartEarly.SetRange(      0,   10 * 60   * 1000);
            numStartEarly.SetValue(m_configs.startEarly);

            edColour.Text = m_configs.colour;
            edBackgroundMedia.Text = m_configs.backgroundMedia;
            cbNoCaching.IsChecked = m_configs.noCaching;
            // Exactly one of the three boxes comes out checked. If abortOnError is set, only Abort
            // is checked. Otherwise an empty backgroundMedia selects Do Nothing and a non-empty
            // one selects Show Media.
            cbDoNothingOnError.IsChecked = !m_configs.abortOnError && string.IsNullOrEmpty(m_configs.backgroundMedia);
            cbAbortOnError.IsChecked = m_configs.abortOnError;
            cbShowMediaOnError.IsChecked = !m_configs.abortOnError && !string.IsNullOrEmpty(m_configs.backgroundMedia);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            m_configs.url = edURL.Text;
            // The cast truncates before scaling, so 2.7 becomes 2, which is saved as 2000.
            m_configs.duration = ((int)numDuration.GetValue())*1000;
            m_configs.startEarly = (int)(numStartEarly.GetValue());
            m_configs.colour = edColour.Text;
            // The media name is kept only when Show Media is chosen. Clearing it otherwise lets
            // the next load derive Do Nothing again.
            m_configs.backgroundMedia = cbShowMediaOnError.IsChecked.Value ? edBackgroundMedia.Text : "";
            m_configs.noCaching = cbNoCaching.IsChecked.Value;
            m_configs.abortOnError = cbAbortOnError.IsChecked.Value;

            m_configs.Save();
            // Passing a null sender saves the settings but leaves the window open.
            if (sender != null)
                this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnMedia_Click(object sender, RoutedEventArgs e)
        {
            // Only the base file name is stored. This button and btnBackgroundMedia both fill the
            // same text box.
            BraraRia.Dialogues.MediaSelectorDialogue dialogue = new BraraRia.Dialogues.MediaSelectorDialogue("Select a media file to show on web errors", 3/*Image | Video*/, false);
            dialogue.Owner = Application.Current.MainWindow;
            if (dialogue.ShowDialog() == true)
            {            
                string filename = dialogue.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(filename))
                    edBackgroundMedia.Text = Utils.baseFilename(filename);
            }
        }

        private void btnBackgroundMedia_Click(object sender, RoutedEventArgs e)
        {
            BraraRia.Dialogues.MediaSelectorDialogue dialogue = new BraraRia.Dialogues.MediaSelectorDialogue("Select a Background Media File", 3/*Image | Video*/, false);
            dialogue.Owner = Application.Current.MainWindow;
            if (dialogue.ShowDialog() == true)
            {
                string filename = dialogue.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(filename))
                    edBackgroundMedia.Text = Utils.baseFilename(filename);
            }
        }

        private void btnColour_Click(object sender, RoutedEventArgs e)
        {
            string colour = edColour.Text;
            // The colour goes in by ref, and the box is updated only when the picker returns true.
            if (BraraRia.Dialogues.CColourPicker.Show("Select a colour", ref colour))
                edColour.Text = colour;
        }

        private void cbAbortOnError_Checked(object sender, RoutedEventArgs e)
        {
            // This reads the Show Media box, not the Abort box, so the media field and its button
            // are enabled only while Show Media is checked.
            bool bEnabled = (bool)cbShowMediaOnError.IsChecked;
            edBackgroundMedia.IsEnabled = bEnabled;
            btnBackgroundMedia.IsEnabled = bEnabled;

        }
    }
}
