/*
 * Modal editor for one CSettingsText. The constructor copies every field of the given object into
 * the controls and fills the font combo with the font ids from the shared CConfigs. OK copies the
 * controls back into that same object and sets DialogResult to true. Cancel leaves the object
 * unchanged, so a caller can pass in a new object and add it to its list only when ShowDialog
 * returns true. The position, padding and shadow checkboxes each show or hide their own grid of
 * number edits.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using System.Windows;

namespace Text
{
    /// <summary>
    /// Interaction logic for EditTextDlg.xaml
    /// </summary>
    public partial class EditTextDlg : Window
    {
        /// <summary>
        /// The object being edited; it is written to in place, and only by btnOK_Click.
        /// </summary>
        CSettingsText text;
        CConfigs configs;

        public EditTextDlg(CSettingsText _text, CConfigs _configs, string title)
        {
            InitializeComponent(); CThemes.setTheme(this);
            text = _text;
            configs = _configs;
            Title = title;

            // The combo holds only font ids, so cbFonts.SelectedItem is a string that can be
            // matched against text.font and written straight back to it.
            foreach (CSettingsFont font in configs.fonts)
                cbFonts.Items.Add(font.id);

            edContent.Text = text.content;
            cbWrap.IsChecked = text.wrap;
            cbEllipses.IsChecked = text.ellipses;
            cbFonts.SelectedItem = text.font;
            // If text.font names no configured font, the selection stays null and the first font
            // is picked instead; MainWindow checks that at least one font exists before opening
            // this dialogue.
            if (cbFonts.SelectedItem == null)
                cbFonts.SelectedIndex = 0;
            edColour.Text = text.colour;
            // The alignment and blur combos are bound by index, so their item order must match the
            // order of the HAlign, VAlign and ShadowBlur values.
            cbHAlign.SelectedIndex = (int)text.hAlign;
            cbVAlign.SelectedIndex = (int)text.vAlign;
            cbPosition.IsChecked = text.hasPosition();
            nePosLeft.SetValue(text.left);
            nePosTop.SetValue(text.top);
            nePosWidth.SetValue(text.width);
            nePosHeight.SetValue(text.height);
            cbPadding.IsChecked = text.hasPadding();
            nePadLeft.SetValue(text.paddingLeft);
            nePadTop.SetValue(text.paddingTop);
            nePadRight.SetValue(text.paddingRight);
            nePadBottom.SetValue(text.paddingBottom);
            cbShadow.IsChecked = text.shadowEnabled;
            edShadColour.Text = text.shadowColour;
            neShadX.SetValue(text.shadowX);
            neShadY.SetValue(text.shadowY);
            cbShadBlur.SelectedIndex = (int)text.shadowBlur;

            // Force number edits to stretch
            nePosLeft.Width = double.NaN;
            nePosTop.Width = double.NaN;
            nePosWidth.Width = double.NaN;
            nePosHeight.Width = double.NaN;
            nePadLeft.Width = double.NaN;
            nePadTop.Width = double.NaN;
            nePadRight.Width = double.NaN;
            nePadBottom.Width = double.NaN;
            neShadX.Width = double.NaN;
            neShadY.Width = double.NaN;

            // These handlers are called with null arguments only to match each grid's visibility
            // to the checkbox state just loaded; they read neither argument.
            cbPosition_Click(null, null);
            cbPadding_Click(null, null);
            cbShadow_Click(null, null);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Empty content is rejected before any field is written, so a refused OK leaves the
            // object as it was.
            if (string.IsNullOrEmpty(edContent.Text))
            {
                HintBox.Show("Please enter some content.", "Warning");
                return;
            }

            text.content = edContent.Text;
            text.wrap = cbWrap.IsChecked.Value;
            text.ellipses = cbEllipses.IsChecked.Value;
            text.font = (string)cbFonts.SelectedItem;
            text.colour = edColour.Text;
            text.hAlign = (HAlign)cbHAlign.SelectedIndex;
            text.vAlign = (VAlign)cbVAlign.SelectedIndex;
            // When Position is unchecked, left, top, width and height are all saved as 0 and the
            // values in the hidden edits are discarded; padding follows the same rule.
            text.left = cbPosition.IsChecked.Value ? (int)nePosLeft.GetValue() : 0;
            text.top = cbPosition.IsChecked.Value ? (int)nePosTop.GetValue() : 0;
            text.width = cbPosition.IsChecked.Value ? (int)nePosWidth.GetValue() : 0;
            text.height = cbPosition.IsChecked.Value ? (int)nePosHeight.GetValue() : 0;
            text.paddingLeft = cbPadding.IsChecked.Value ? (int)nePadLeft.GetValue() : 0;
            text.paddingTop = cbPadding.IsChecked.Value ? (int)nePadTop.GetValue() : 0;
            text.paddingRight = cbPadding.IsChecked.Value ? (int)nePadRight.GetValue() : 0;
            text.paddingBottom = cbPadding.IsChecked.Value ? (int)nePadBottom.GetValue() : 0;
            // Shadow offsets, colour and blur are saved even when the shadow is disabled, so they
            // come back if it is enabled again.
            text.shadowEnabled = cbShadow.IsChecked.Value;
            text.shadowColour = edShadColour.Text;
            text.shadowX = (int)neShadX.GetValue();
            text.shadowY = (int)neShadY.GetValue();
            text.shadowBlur = (ShadowBlur)cbShadBlur.SelectedIndex;

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnColour_Click(object sender, RoutedEventArgs e)
        {
            string colour = edColour.Text;
            if (CColourPicker.Show("Select a colour", ref colour))
            {
                edColour.Text = colour;
            }
        }

        private void cbPosition_Click(object sender, RoutedEventArgs e)
        {
            // Hidden, rather than Collapsed, keeps the grid's space in the layout, so the window
            // does not change size when the box is toggled.
            gridPosition.Visibility = cbPosition.IsChecked.Value ? Visibility.Visible : Visibility.Hidden;
        }

        private void cbPadding_Click(object sender, RoutedEventArgs e)
        {
            gridPadding.Visibility = cbPadding.IsChecked.Value ? Visibility.Visible : Visibility.Hidden;
        }

        private void cbShadow_Click(object sender, RoutedEventArgs e)
        {
            gridShadow.Visibility = cbShadow.IsChecked.Value ? Visibility.Visible : Visibility.Hidden;
        }

        private void btnShadow_Click(object sender, RoutedEventArgs e)
        {
            string colour = edShadColour.Text;
            if (CColourPicker.Show("Select a shadow colour", ref colour))
            {
                edShadColour.Text = colour;
            }

        }
    }
}
