/*
 * Edits one font record in a dialog. The constructor copies the record into the controls. OK
 * checks that the ID is unique across the font list, and only then writes every field back and
 * closes with a true result. Cancel closes and leaves the record unchanged.
 */
using BraraRia.Configuration;
using BraraRia.Dialogues;
using System.Windows;

namespace Text
{
    /// <summary>
    /// Interaction logic for FontEdit.xaml
    /// </summary>
    public partial class EditFontDlg : Window
    {
        private CSettingsFont font;
        private CConfigs configs;
        public EditFontDlg(CSettingsFont _font, CConfigs _configs, string title)
        {
            InitializeComponent();
            BraraRia.CThemes.setTheme(this);

            font = _font;
            configs = _configs;
            Title = title;

            edId.Text = font.id;
            edName.Text = font.name;

            // A NaN width lets the control size itself.
            numSize.Width = double.NaN;
            numSize.SetRange(8, 1000);
            numSize.SetValue(font.size);

            cbBold.IsChecked = font.bold;
            cbItalic.IsChecked = font.italic;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Comparing with the font's own current ID first lets a rename that only changes case,
            // e.g. Font 1 to font 1, pass instead of matching the font itself as a clash.
            if (edId.Text.ToLower() != font.id.ToLower() && 
                configs.GetFontById(edId.Text) != null)
            {
                HintBox.Show("Please enter a unique ID for this font.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            font.id = edId.Text;
            font.name = edName.Text;
            font.size = (int)numSize.GetValue();
            font.bold = cbBold.IsChecked.Value;
            font.italic = cbItalic.IsChecked.Value;

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
