/*
 * Edits one transition's settings in a dialog. The constructor reads command-line options, loads a
 * CConfigs from the named config file, and copies its values into the controls. btnOK_Click checks
 * the colour, copies the controls back into the same CConfigs and saves it, while Cancel closes
 * without saving. SelectByTag and GetSelectTag map between combo-box item tags and the integer
 * codes kept in the settings. m_shownSeconds remembers the rounded duration first shown, so OK can
 * tell whether the user changed it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TorriTro;

namespace BasicTransitions
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        CConfigs m_configs = null;
        /// <summary>
        /// Duration in whole seconds as first shown; OK compares against it so that an untouched
        /// duration keeps its exact millisecond value.
        /// </summary>
        int m_shownSeconds;

        public MainWindow()
        {
            InitializeComponent();

            BraraRia.CThemes.load(null);
            BraraRia.CThemes.setTheme(this);

            numDuration.SetRange(1, 999999);

            string ProjectMediaDir = "";
            string ConfigFile = "";
            string medIndex = "";
            string[] args = Environment.GetCommandLineArgs();
            // Each option takes the next argument as its value, and a flag in last position is
            // ignored. -md is joined to whatever -mr has been seen so far, so -mr must come before
            // -md for the media path to include it.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-mr" && (i + 1) < args.Length)
                {
                    ProjectMediaDir = args[i + 1];
                }
                if (args[i] == "-cf" && (i + 1) < args.Length)
                {
                    ConfigFile = args[i + 1];
                }
                if (args[i] == "-md" && (i + 1) < args.Length)
                {
                    medIndex = CConfigs.IncludeTrailingPathDelimiter(ProjectMediaDir) + args[i + 1];
                }
                if (args[i] == "-mw" && (i + 1) < args.Length)
                {
                    int width = int.Parse(args[i + 1]);
                }
                if (args[i] == "-gn" && (i + 1) < args.Length)
                {
                    string pageName = args[i + 1];
                }
            }

            // Without both a media path and a config file, the process exits with code 1 before
            // any settings are read.
            if (string.IsNullOrEmpty(medIndex) || string.IsNullOrEmpty(ConfigFile))
            {
                MessageBox.Show("This Transition App can only be run from within the Advanced Player Editor.", "Error");
                Environment.Exit(1);
            }

            m_configs = new CConfigs(medIndex, ConfigFile);
            // Rounds milliseconds to the nearest second, never below 1: 500 gives 1, 1499 gives 1,
            // and 1500 gives 2.
            m_shownSeconds = Math.Max(1, (m_configs.duration + 500) / 1000);
            numDuration.SetValue(m_shownSeconds);
            edColour.Text = m_configs.colour;
            SelectByTag(cbEffect, m_configs.effect);
            SelectByTag(cbDirection, m_configs.direction);
            SelectByTag(cbEasing, m_configs.easingMode);
            SelectByTag(cbEasingDirection, m_configs.easingDirection);
            cbOverlap.IsChecked = m_configs.overlap;
            cbFadeIn.IsChecked = m_configs.fadeIn;
            cbFadeOut.IsChecked = m_configs.fadeOut;
            cbFullScreen.IsChecked = m_configs.fullScreen;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if(BraraRia.Dialogues.CColourPicker.IsValidColour(edColour.Text) == false)
            {
                MessageBox.Show("Please enter a valid colour in this RGB format: #RRGGBB", "Error");
                return;
            }
            int seconds = (int)numDuration.GetValue();
            // A stored 1499 ms shows as 1 s. If the user leaves it at 1, duration stays 1499
            // rather than becoming 1000.
            if (seconds != m_shownSeconds)
            {
                m_configs.duration = seconds * 1000;
            }
            m_configs.colour = edColour.Text;
            m_configs.effect = GetSelectTag(cbEffect);
            m_configs.direction = GetSelectTag(cbDirection);
            m_configs.easingMode = GetSelectTag(cbEasing);
            m_configs.easingDirection = GetSelectTag(cbEasingDirection);
            m_configs.overlap = cbOverlap.IsChecked.Value;
            m_configs.fadeIn = cbFadeIn.IsChecked.Value;
            m_configs.fadeOut = cbFadeOut.IsChecked.Value;
            m_configs.fullScreen = cbFullScreen.IsChecked.Value;
            m_configs.Save();

            // A null sender lets code save the settings without closing the window.
            if(sender != null)
                this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string colour = edColour.Text;
            if (BraraRia.Dialogues.CColourPicker.Show("Select a colour", ref colour))
            {
                edColour.Text = colour;
            }
        }

        private void SelectByTag(ComboBox comboBox, int tag)
        {
            // If no item's tag matches the code, the previous selection is left in place.
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (item.Tag.Equals(tag.ToString()))
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }

        private int GetSelectTag(ComboBox comboBox)
        {
            // Any failure, including no selection or non-numeric text, yields 0, the same code
            // CConfigs uses as its default.
            try
            {
                return int.Parse(comboBox.SelectedValue.ToString());
            }
            catch { return 0; }
        }
    }
}
