// =====================================================================================================
// Name: DialogueNotepad.xaml.cs
// Desc: Shows a text to read and copy, e.g. a group's status log, newest line first.
// =====================================================================================================

using System.Windows;

namespace TorriTro
{
    public partial class DialogueNotepad : Window
    {
        public DialogueNotepad(string title, string caption, string text)
        {
            InitializeComponent();
            BraraRia.CThemes.setTheme(this);
            Title = title;
            lblCaption.Content = caption;
            tbText.Text = text;
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(tbText.Text);
        }
    }
}
