/*
 * Runs the settings dialog for one transition effect. The constructor reads command-line flags and
 * exits unless both a media file and a config file were given. It then loads a CConfigs from the
 * config file and copies its values into the controls, converting units where needed. btnOK_Click
 * copies the controls back into the same CConfigs instance and saves it. cbEffect_SelectionChanged
 * shows only the setting groups the chosen effect uses, using the same CConfigs.SettingRequired
 * test that Save uses to decide which attributes to write, and resets some numeric ranges for each
 * effect.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace AdvancedTransitions
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The settings loaded in the constructor; btnOK_Click writes the edited values back into
        /// this same instance before saving.
        /// </summary>
        CConfigs m_configs;
        /// <summary>
        /// Duration as it was first shown, in whole seconds; btnOK_Click compares against it so an
        /// unchanged field does not overwrite the stored millisecond value.
        /// </summary>
        int m_shownSeconds;

        public MainWindow()
        {
            InitializeComponent();

            CThemes.load(null);
            CThemes.setTheme(this);

            // These ranges are the defaults for effects with no special case;
            // cbEffect_SelectionChanged replaces some of them for ROLLERS, FLOP and GLITCH.
            neDuration.SetRange(1, 999999);
            neZoomOut.SetRange(0, 10);
            neNumberOfSegments.SetRange(2, 10);
            neCols.SetRange(5, 100);
            neRows.SetRange(5, 100);
            neMaxDelay.SetRange(0.1, 0.5);
            neSwings.SetRange(2, 500);

            string mediaRoot = "";
            string configFile = "";
            int mediaWrapper = 0;
            string groupWrapper = "";
            string mediaFile = "";

            // Parse the command line
            string[] args = System.Environment.GetCommandLineArgs();

            // Each flag takes the argument after it; a flag given as the last argument is ignored,
            // and a repeated flag overwrites the earlier value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-mr")
                {
                    if (i < args.Length - 1) mediaRoot = args[i + 1];
                }

                if (args[i] == "-cf")
                {
                    if (i < args.Length - 1) configFile = args[i + 1];
                }

                if (args[i] == "-md")
                {
                    // The media root is read at the moment -md is seen, so -mr must come before
                    // -md on the command line or the path is built from an empty root.
                    if (i < args.Length - 1) mediaFile = CConfigs.IncludeTrailingPathDelimiter(mediaRoot) + args[i + 1];
                }

                if (args[i] == "-mw")
                {
                    // int.Parse throws on a non-numeric value, which ends startup.
                    if (i < args.Length - 1) mediaWrapper = int.Parse(args[i + 1]);
                }

                if (args[i] == "-gn")
                {
                    if (i < args.Length - 1) groupWrapper = args[i + 1];
                }
            }

            // Both -md and -cf are required; if either is missing or empty, the process exits with
            // code 1 after the message.
            if(string.IsNullOrEmpty(mediaFile) || string.IsNullOrEmpty(configFile))
            {
                MessageBox.Show("This Transition App can only be run from within the Advanced Player Editor.", "Error");
                System.Environment.Exit(1);
            }

            // Besides loading the settings, this sets CConfigs' static directory paths from the
            // media root and creates the media directory.
            m_configs = new CConfigs(mediaRoot, configFile);

            // Milliseconds are rounded to the nearest second with a minimum of 1: 1499 gives
            // (1999)/1000 = 1, 1500 gives 2, and 200 gives 0, which is raised to 1.
            m_shownSeconds = Math.Max(1, (m_configs.duration + 500) / 1000);
            neDuration.SetValue(m_shownSeconds);
            edColour.Text = m_configs.colour;
            // Stored fxaa values 2, 3 and 4 map to slider positions 1 to 3; any other value,
            // including the default 1, maps to position 0. btnOK_Click applies the reverse
            // mapping.
            switch(m_configs.fxaa)
            {
                case 2: sFXAA.Value = 1; break;
                case 3: sFXAA.Value = 2; break;
                case 4: sFXAA.Value = 3; break;
                default: sFXAA.Value = 0; break;
            }
            // msaa uses the same scheme with sample counts 2, 4 and 8; for example, msaa 4 puts
            // the slider at 2.
            switch (m_configs.msaa)
            {
                case 2: sMSAA.Value = 1; break;
                case 4: sMSAA.Value = 2; break;
                case 8: sMSAA.Value = 3; break;
                default: sMSAA.Value = 0; break;
            }

            cbOverlap.IsChecked = m_configs.overlap;
            cbFullScreen.IsChecked = m_configs.fullScreen;
            // A stored name that is not among the combo box values leaves SelectedValue null, so
            // the first entry is selected instead; the same fallback is used for direction.
            cbEffect.SelectedValue = m_configs.effect;
            if(cbEffect.SelectedValue == null)
            {
                cbEffect.SelectedIndex = 0;
            }
            cbDirection.SelectedValue = m_configs.direction;
            if(cbDirection.SelectedValue == null)
            {
                cbDirection.SelectedIndex = 0;
            }
            neZoomOut.SetValue(m_configs.zoomOut);
            edHalfSideImage.Text = m_configs.halfSideImage;
            edSegmentSideImage.Text = m_configs.segmentSideImage;
            edSegmentSideColour.Text = m_configs.segmentSideColour;
            neNumberOfSegments.SetValue(m_configs.numberOfSegments);
            neCols.SetValue(m_configs.cols);
            neRows.SetValue(m_configs.rows);
            neMaxDelay.SetValue(m_configs.maxDelay);
            neSwings.SetValue(m_configs.swings);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The duration is written only if the user changed the seconds, so a stored 1500 ms
            // shown as 2 is not rewritten to 2000 when left alone.
            int seconds = (int)neDuration.GetValue();
            if (seconds != m_shownSeconds)
            {
                m_configs.duration = seconds * 1000;
            }
            m_configs.colour = edColour.Text;
            switch(sFXAA.Value)
            {
                case 1: m_configs.fxaa = 2; break;
                case 2: m_configs.fxaa = 3; break;
                case 3: m_configs.fxaa = 4; break;
                default: m_configs.fxaa = 1; break;
            }
            switch (sMSAA.Value)
            {
                case 1: m_configs.msaa = 2; break;
                case 2: m_configs.msaa = 4; break;
                case 3: m_configs.msaa = 8; break;
                default: m_configs.msaa = 1; break;
            }
            m_configs.overlap = (bool)cbOverlap.IsChecked;
            m_configs.fullScreen = (bool)cbFullScreen.IsChecked;
            // Relies on the constructor's fallback to index 0 having left a selection in both
            // combo boxes.
            m_configs.effect = cbEffect.SelectedValue.ToString();
            m_configs.direction = cbDirection.SelectedValue.ToString();
            m_configs.zoomOut = neZoomOut.GetValue();
            m_configs.halfSideImage = edHalfSideImage.Text;
            m_configs.segmentSideImage = edSegmentSideImage.Text;
            m_configs.segmentSideColour = edSegmentSideColour.Text;
            m_configs.numberOfSegments = (int)neNumberOfSegments.GetValue();
            m_configs.cols = (int)neCols.GetValue();
            m_configs.rows = (int)neRows.GetValue();
            m_configs.maxDelay = neMaxDelay.GetValue();
            m_configs.swings = (int)neSwings.GetValue();

            // Save writes the effect-specific attributes only for the settings the current effect
            // needs, so values in hidden fields are not written.
            m_configs.Save();
            // A call with a null sender saves without closing the window.
            if (sender != null) Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the colour picker with the current text and updates the field only when the picker
        /// returns true; the reference argument carries the chosen colour back.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string col = edColour.Text;
            if (BraraRia.Dialogues.CColourPicker.Show("Select a colour", ref col))
            {
                edColour.Text = col;
            }
        }

        /// <summary>
        /// Each group's visibility uses the same SettingRequired test as Save. The ranges change
        /// per effect: ROLLERS allows zoom out from 0 to 1 and 3 to 40 segments; FLOP allows 1 to
        /// 500 columns and 1 to 100 rows; GLITCH allows 3 to 100 rows. All other effects get the
        /// constructor's default ranges.
        /// </summary>
        private void cbEffect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null)
            {
                if(cbEffect.SelectedValue != null)
                {
                    string effect = cbEffect.SelectedValue.ToString();
                    gDirection.Visibility = CConfigs.SettingRequired("direction", effect) ? Visibility.Visible : Visibility.Collapsed;
                    gZoomout.Visibility = CConfigs.SettingRequired("zoomout", effect) ? Visibility.Visible : Visibility.Collapsed;
                    if(effect == "ROLLERS")
                    {
                        neZoomOut.SetRange(0, 1);
                    } else
                    {
                        neZoomOut.SetRange(0, 10);
                    }
                    gHalfSideImage.Visibility = CConfigs.SettingRequired("halfside", effect) ? Visibility.Visible : Visibility.Collapsed;
                    gSegmentSideImage.Visibility = CConfigs.SettingRequired("segmentside", effect) ? Visibility.Visible : Visibility.Collapsed;
                    gSegmentSideColour.Visibility = CConfigs.SettingRequired("segmentsidecolor", effect) ? Visibility.Visible : Visibility.Collapsed;
                    gNumberOfSegments.Visibility = CConfigs.SettingRequired("numsegments", effect) ? Visibility.Visible : Visibility.Collapsed;
                    if (effect == "ROLLERS")
                    {
                        neNumberOfSegments.SetRange(3, 40);
                    }
                    else
                    {
                        neNumberOfSegments.SetRange(2, 10);
                    }
                    gCols.Visibility = CConfigs.SettingRequired("cols", effect) ? Visibility.Visible : Visibility.Collapsed;
                    if(effect == "FLOP")
                    {
                        neCols.SetRange(1, 500);
                    } else
                    {
                        neCols.SetRange(5, 100);
                    }
                    gRows.Visibility = CConfigs.SettingRequired("rows", effect) ? Visibility.Visible : Visibility.Collapsed;
                    if(effect == "FLOP")
                    {
                        neRows.SetRange(1, 100);
                    }
                    else if(effect == "GLITCH")
                    {
                        neRows.SetRange(3, 100);
                    }
                    else
                    {
                        neRows.SetRange(5, 100);
                    }
                    gMaxDelay.Visibility = CConfigs.SettingRequired("maxdelay", effect) ? Visibility.Visible : Visibility.Collapsed;
                    gSwings.Visibility = CConfigs.SettingRequired("swings", effect) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private void btnHalfSideImage_Click(object sender, RoutedEventArgs e)
        {
            // The field receives Utils.baseFilename of the selection, not the selection itself.
            // Cancelling the dialog or selecting nothing leaves the text unchanged.
            MediaSelectorDialogue dlg = new MediaSelectorDialogue("Select a Half Side Media File", 2, false);
            // Makes the main window the owner of the modal dialog.
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                string mediaFilename = dlg.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(mediaFilename))
                {
                    edHalfSideImage.Text = Utils.baseFilename(mediaFilename);
                }
            }
        }

        private void btnSegmentSideImage_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same pattern as the half side picker, for the segment side media.
            MediaSelectorDialogue dlg = new MediaSelectorDialogue("Select a Segment Side Media File", 2, false);
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                string mediaFilename = dlg.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(mediaFilename))
                {
                    edSegmentSideImage.Text = Utils.baseFilename(mediaFilename);
                }
            }
        }

        /// <summary>
        /// Uses the same colour picker pattern as Button_Click, applied to the segment side colour
        /// field.
        /// </summary>
        private void btnSegmentSideColour_Click(object sender, RoutedEventArgs e)
        {
            string col = edSegmentSideColour.Text;
            if (BraraRia.Dialogues.CColourPicker.Show("Select a colour", ref col))
            {
                edSegmentSideColour.Text = col;
            }
        }
    }
}
