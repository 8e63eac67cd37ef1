/*
 * Modal window that edits one font entry of a CConfigs in place. The constructor copies the font's
 * fields into the controls. OK writes them back only after checking that the id does not clash
 * with another font, then sets DialogResult to true, and Cancel closes without touching the font.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TextScroller
{
    /// <summary>
    /// Interaction logic for fontedit.xaml
    /// </summary>
    public partial class EditFontDlg : Window
    {
        private BraraRia.Configuration.CSettingsFont font;
        private BraraRia.Configuration.CConfigs configs;

        //================================================================
        public EditFontDlg(BraraRia.Configuration.CSettingsFont _font, BraraRia.Configuration.CConfigs _configs, string title)
        {
            InitializeComponent();
            BraraRia.CThemes.setTheme(this);

            font = _font;
            configs = _configs;
            base.Title = title;

            edId.Text = font.id;
            edName.Text = font.name;
            numSize.Width = double.NaN; // reset width to auto to override XAML design-time width
            // The range is set before the value, so the font's size is applied within the 8 to
            // 1000 limits.
            numSize.SetRange(8.0, 1000.0);
            numSize.SetValue(font.size);
            cbBold.IsChecked = font.bold;
            cbItalic.IsChecked = font.italic;
        }

        //================================================================
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // A changed id must not match another font's id, ignoring case. Keeping the current
            // id, or changing only its case, passes, because the first test compares against the
            // font's own id.
            if(edId.Text.ToLower() != font.id.ToLower() && configs.GetFontById(edId.Text) != null)
            {
                BraraRia.Dialogues.HintBox.Show("Please enter a unique ID for this font.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
                return;
            }
            // Fields are written only after validation passes, so a rejected OK leaves the font
            // unchanged.
            font.id = edId.Text;
            font.name = edName.Text;
            font.size = (int)numSize.GetValue();
            // IsChecked is a nullable bool, and .Value assumes the check box never reports the
            // indeterminate state.
            font.bold = cbBold.IsChecked.Value;
            font.italic = cbItalic.IsChecked.Value;

            this.DialogResult = true;
            Close();
        }

        //================================================================
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, and the font
            // keeps its values.
            Close();
        }
    }
}
