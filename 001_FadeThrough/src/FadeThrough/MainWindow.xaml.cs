/*
 * Shows a settings dialog for a cross-fade transition, taking its paths from command-line
 * arguments. The constructor parses -mr, -cf and -md, and exits when the media directory or config
 * file is missing. It then loads CConfigs and fills the duration, overlap and colour controls. The
 * OK handler checks the colour, copies the edited values into the same CConfigs and saves it.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using BraraRia;

namespace FadeThrough
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private TorriTro.CConfigs m_configs;
        /// <summary>
        /// Duration in whole seconds as first shown, compared on OK so that an untouched field
        /// keeps the original millisecond value.
        /// </summary>
        private int m_shownSeconds;
        public MainWindow()
        {
            InitializeComponent();
            CThemes.load(null);
            CThemes.setTheme(this);
            numDuration.SetRange(1, 999999);
            string mediaRoot = "";
            string configFile = "";
            string projectMediaDir = "";

            // Check the command line arguments for the media log and other settings.
            string[] args = System.Environment.GetCommandLineArgs();
            // -md is built from mediaRoot as it stands when -md is reached, so a -mr given after
            // -md leaves the directory without its root.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-mr" && i < args.Length - 1)
                {
                    mediaRoot = args[i + 1];
                }
                if (args[i] == "-cf" && i < args.Length - 1)
                {
                    configFile = args[i + 1];
                }
                if (args[i] == "-md" && i < args.Length - 1)
                {
                    projectMediaDir = TorriTro.CConfigs.IncludeTrailingPathDelimiter(mediaRoot) + args[i + 1];
                }
                if (args[i] == "-mw" && i < args.Length - 1)
                {
                    int x = int.Parse(args[i + 1]);
                }
                if (args[i] == "-gn" && i < args.Length - 1)
                {
                    string groupName = args[i + 1];
                }
            }

            // If we do not have the required settings then inform the user and get out.
            if (String.IsNullOrEmpty(projectMediaDir) || String.IsNullOrEmpty(configFile))
            {
                MessageBox.Show("This Transition App can only be run from within the Advanced Player Editor.", "Error");
                Environment.Exit(1);
            }

            m_configs = new TorriTro.CConfigs(projectMediaDir, configFile);
            // Rounds to the nearest second with a floor of 1: 2600 ms gives (2600+500)/1000 = 3,
            // and 200 ms gives 0, raised to 1.
            m_shownSeconds = Math.Max(1, (m_configs.duration + 500) / 1000);
            numDuration.SetValue(m_shownSeconds);
            cbOverlap.IsChecked = m_configs.overlap;
            edColour.Text = m_configs.colour;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            System.Drawing.Color colour;

            try
            {
                // ConvertFrom throws on text it cannot parse; the parsed colour only serves as a
                // check, and the raw text is what gets saved.
                colour = (System.Drawing.Color)new System.Drawing.ColorConverter().ConvertFrom(edColour.Text);
            }
            catch
            {
                MessageBox.Show("Please enter a valid colour in this RGB format: #RRGGBB", "Error");
                return;
            }

            int seconds = (int)numDuration.GetValue();
            // Only a changed value is written, so a stored 2600 ms shown as 3 and left alone stays
            // 2600 rather than becoming 3000.
            if (seconds != m_shownSeconds)
            {
                m_configs.duration = seconds * 1000;
            }
            m_configs.overlap = (bool)cbOverlap.IsChecked;
            m_configs.colour = edColour.Text;
            m_configs.Save();
            // A null sender saves without closing the window.
            if(sender != null)
            {
                Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            String colour = edColour.Text;
            if (BraraRia.Dialogues.CColourPicker.Show("Select a colour", ref colour))
            {
                edColour.Text = colour;
            }
        }
    }
}
