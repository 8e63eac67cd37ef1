/*
 * A modal text prompt whose OK button can be gated on valid input. The constructor stores
 * validation flags, a preview handler blocks typed invalid file-name characters, and a
 * text-changed handler enables OK only for non-empty or e-mail input. OK sets DialogResult to
 * true, after which callers read edInput.Text. In password mode the entry is made in pbInput and
 * copied into edInput.Text on OK.
 */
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
        private bool _password;
        private bool _email;

        #region InputBox constructor
        public InputBox(string title, string prompt, string defaultInput = "", bool fileCharsOnly = false, bool emptyNotAllowed = false, bool password = false, bool email = false)
        {
            InitializeComponent(); 
            CThemes.setTheme(this);
            _fileCharsOnly = fileCharsOnly;
            _emptyNotAllowed = emptyNotAllowed;
            _password = password;
            _email = email;
            if (_password)
            {
                edInput.Visibility = Visibility.Collapsed;
                pbInput.Visibility = Visibility.Visible;
            }
            this.Title = title;
            this.tbPrompt.Text = prompt;
            this.edInput.Text = defaultInput;
            if (_emptyNotAllowed || _email)
            {
                // Runs the validation once by hand so that OK already starts disabled when the
                // default input is empty or is not an e-mail address.
                edInput_TextChanged(null, null);
            }
            this.edInput.Focus();
        }
        #endregion

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Checked again on OK because the default input never passes through the typing
            // filter. An invalid name leaves the dialog open.
            if (_fileCharsOnly && edInput.Text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                return;
            }
            if (_password)
            {
                edInput.Text = pbInput.Password;
            }
            this.DialogResult = true; 
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult stays unset here, so ShowDialog returns false.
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
            if (_email)
            {
                // When both flags are set, this check runs last and decides the result; an empty
                // string fails it as well.
                this.btnOK.IsEnabled = System.Net.Mail.MailAddress.TryCreate(edInput.Text, out _);
            }
        }
    }
}
