using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BraraRia.Dialogues
{
    /// <summary>
    /// Interaction logic for InputBox.xaml
    /// </summary>
    public partial class InputBox : Window
    {
        private bool _fileCharsOnly;
        private bool _emptyNotAllowed;

        #region InputBox constructor
        public InputBox(string title, string prompt, string defaultInput = "", bool fileCharsOnly = false, bool emptyNotAllowed = false)
        {
            InitializeComponent(); 
            CThemes.setTheme(this);
            _fileCharsOnly = fileCharsOnly;
            _emptyNotAllowed = emptyNotAllowed;
            this.Title = title;
            this.tbPrompt.Text = prompt;
            this.edInput.Text = defaultInput;
            if (_emptyNotAllowed)
            {
                this.btnOK.IsEnabled = !string.IsNullOrEmpty(edInput.Text);
            }
            this.edInput.Focus();
        }
        #endregion

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (_fileCharsOnly && edInput.Text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                return;
            }
            this.DialogResult = true; 
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void edInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_fileCharsOnly && e.Text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                e.Handled = true;
            }
        }

        private void edInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_emptyNotAllowed)
            {
                this.btnOK.IsEnabled = !string.IsNullOrEmpty(edInput.Text);
            }
        }
    }
}
