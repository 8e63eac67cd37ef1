/*
 * Modal window that edits one text item of a CConfigs in place and offers the ids of the
 * configured fonts in a combo box. The constructor fills the controls from the item. OK requires
 * non-empty content before copying the values back and setting DialogResult to true, and Cancel
 * closes without changes. The colour button passes the current colour text to a picker and keeps
 * the result only when the picker reports success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TextScroller
{
    /// <summary>
    /// Interaction logic for textedit.xaml
    /// </summary>
    public partial class EditTextDlg : Window
    {
        private BraraRia.Configuration.CSettingsText text;
        private BraraRia.Configuration.CConfigs configs;

        //================================================================
        public EditTextDlg(BraraRia.Configuration.CSettingsText _text, BraraRia.Configuration.CConfigs _configs, string title)
        {
            InitializeComponent();
            BraraRia.CThemes.setTheme(this);

            text = _text;
            configs = _configs;
            base.Title = title;

            // The combo holds font ids as strings, the same form the text item stores in its font
            // field.
            foreach(BraraRia.Configuration.CSettingsFont font in configs.fonts)
                cbFonts.Items.Add(font.id);
            // Selection matches by string equality. An id that differs only in case, or names a
            // font no longer in the list, is not found, and the first font is selected instead.
            cbFonts.SelectedItem = text.font;
            if(cbFonts.SelectedItem == null)
                cbFonts.SelectedIndex = 0;

            edColour.Text = text.colour;

            // Allowed end space runs from 0 to 9999.
            numEndSpace.SetRange(0.0, 9999.0);
            numEndSpace.SetValue(text.endspace);
            numEndSpace.Width = double.NaN; // reset width to auto to override XAML design-time width
            edContent.Text = text.content;
        }

        //================================================================
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Only empty content is rejected; content made only of spaces is accepted.
            if(String.IsNullOrEmpty(edContent.Text))
            {
                BraraRia.Dialogues.HintBox.Show("Please enter some content.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
                return;
            }
            // The item stores the selected id string, not a reference to the font, so renaming a
            // font later in EditFontDlg does not update the texts that use it.
            text.font = (string)cbFonts.SelectedItem;
            text.colour = edColour.Text;
            text.endspace = (int)numEndSpace.GetValue();
            text.content = edContent.Text;

            this.DialogResult = true;
            Close();
        }

        //================================================================
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //================================================================
        private void btnColour_Click(object sender, RoutedEventArgs e)
        {
            // clr carries the current text in and the picked colour out. The field changes only
            // when Show returns true, so cancelling the picker keeps the typed value.
            string clr = edColour.Text;
            if(BraraRia.Dialogues.CColourPicker.Show("Select a colour", ref clr))
                edColour.Text = clr;
        }
    }
}
