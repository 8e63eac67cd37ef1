/*
 * Modal prompt for one line of text, with optional rules that the text be a valid file name and
 * not be empty. Only OK sets DialogResult to true. Cancel or closing the window leaves it unset,
 * so ShowDialog returns false.
 */
using SharedResources;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace BraraRia.Dialogues
{
    public partial class InputBox : Window
    {
        bool _fileCharsOnly;
        bool _emptyNotAllowed;

        public InputBox(string title, string prompt, string defaultInput, bool fileCharsOnly = false, bool emptyNotAllowed = false)
        {
            InitializeComponent();

            CThemes.setTheme(this);

            _fileCharsOnly = fileCharsOnly;
            _emptyNotAllowed = emptyNotAllowed;

            this.Title = title;
            tbPrompt.Text = prompt;
            edInput.Text = defaultInput;

            if (_emptyNotAllowed)
            {
                btnOK.IsEnabled = !string.IsNullOrEmpty(edInput.Text);
            }

            edInput.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if(_fileCharsOnly)
            {
                // Typing is filtered below, but pasted text skips PreviewTextInput, so OK checks
                // again and simply keeps the box open if any character is invalid.
                if (edInput.Text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    return;
                }
            }

            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void edInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_fileCharsOnly)
            {
                if (e.Text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Keeps OK disabled while the box is empty, matching the check the constructor makes on
        /// the default input.
        /// </summary>
        private void edInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_emptyNotAllowed)
            {
                btnOK.IsEnabled = !string.IsNullOrEmpty(edInput.Text);
            }
        }
    }
}
