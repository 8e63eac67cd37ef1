/*
 * Asks for a width and height, either from a preset size with an orientation or typed freely into
 * two numeric editors; the last combo box entry stands for the free size. GetSelectedSize returns
 * the editor values after OK. ComboBox_SelectionChanged and neH_OnValueChanged set the editors and
 * the combo box from each other. They share the ignoreChanges flag so that a change made by one is
 * not treated as a change by the user in the other.
 */
using System.Windows;
using System.Windows.Controls;
using BraraRia;

namespace ZenmeLio.Dialogues
{
    /// <summary>
    /// Interaction logic for SizeSelector.xaml
    /// </summary>
    public partial class SizeSelectorDialogue : Window
    {
        /// <summary>
        /// Set while code itself changes the editors or the combo box, so the other handler does
        /// not react to that change.
        /// </summary>
        private bool ignoreChanges;
        /// <summary>
        /// Stays false while InitializeComponent runs, so ComboBox_SelectionChanged ignores
        /// selection events raised while the XAML loads.
        /// </summary>
        private bool initialized;

        public SizeSelectorDialogue(string title, string prompt, Size? dafaultSize = null)
        {
            InitializeComponent();
            CThemes.setTheme(this);

            FontFamily = BraraRia.Configuration.CConfigs.defaultFont;

            initialized = true;
            Title = title;
            lblPrompt.Content = prompt;

            neW.SetRange(BraraRia.Configuration.CConfigs.MinContentSize, BraraRia.Configuration.CConfigs.MaxContentSize);
            neW.SetValue(BraraRia.Configuration.CConfigs.DefMonitorSize.Width);
            neH.SetRange(BraraRia.Configuration.CConfigs.MinContentSize, BraraRia.Configuration.CConfigs.MaxContentSize);
            neH.SetValue(BraraRia.Configuration.CConfigs.DefMonitorSize.Width);
            ignoreChanges = false;

            // With a given size, the last (free size) entry is selected and the editors then take
            // that size, overwriting whatever the selection change loaded. The orientation box is
            // hidden because it does not apply to a free size.
            if (dafaultSize != null)
            {
                cbSize.SelectedIndex = cbSize.Items.Count - 1;
                neW.SetValue(dafaultSize.Value.Width);
                neH.SetValue(dafaultSize.Value.Height);
                cbOrientation.Visibility = Visibility.Hidden;
            }
            else
            {
                // Selecting Full HD loads 1920×1080, or 1080×1920 when the orientation is not the
                // first entry.
                cbSize.SelectedIndex = 1;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        public Size GetSelectedSize()
        {
            return new Size(neW.GetValue(), neH.GetValue());
        }

        /// <summary>
        /// Orientation index 0 means landscape, where width is the larger side. For example, index
        /// 2 in portrait gives 2160×3840. Any index above 3, including the last entry, falls back
        /// to DefMonitorSize.
        /// </summary>
        private Size GetStandardSize()
        {
            bool isLandscape = (cbOrientation.SelectedIndex == 0);            

            switch (cbSize.SelectedIndex)
            {
                case 0: //HD 720p
                    return new Size(isLandscape ? 1280 : 720, isLandscape ? 720 : 1280);
                case 1: //Full HD 1080p
                    return new Size(isLandscape ? 1920 : 1080, isLandscape ? 1080 : 1920);
                case 2: //4K ULTRA HD
                    return new Size(isLandscape ? 3840 : 2160, isLandscape ? 2160 : 3840);
                case 3: //8K ULTRA HD
                    return new Size(isLandscape ? 7680 : 4320, isLandscape ? 4320 : 7680);
                default:
                    return new Size(BraraRia.Configuration.CConfigs.DefMonitorSize.Width, BraraRia.Configuration.CConfigs.DefMonitorSize.Height);
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initialized)
            {
                // When the change came from neH_OnValueChanged, the editors are not overwritten
                // with a preset.
                if (!ignoreChanges)
                {
                    var size = GetStandardSize();
                    ignoreChanges = true;
                    neW.SetValue(size.Width);
                    neH.SetValue(size.Height);
                }
                // Reset here as well, so the flag is cleared even after neH_OnValueChanged
                // selected the free-size entry.
                ignoreChanges = false;
                cbOrientation.Visibility = (cbSize.SelectedIndex == cbSize.Items.Count - 1) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void neH_OnValueChanged(double value)
        {
            if (!ignoreChanges)
            {
                ignoreChanges = true;
                // Typing a height switches the combo box to the free-size entry. The flag stops
                // ComboBox_SelectionChanged from loading a preset over the typed value.
                cbSize.SelectedIndex = cbSize.Items.Count - 1;
                ignoreChanges = false;
            }
        }
    }
}
