/*
 * Text box wrapper that raises OnTextChanged only for edits made while the box has focus, so text
 * set through SetText does not reach listeners.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraraRia.Controls
{
    public delegate void SearchTextChangeHandler(string text);

    /// <summary>
    /// Interaction logic for SearchBox.xaml
    /// </summary>
    public partial class SearchBox : UserControl
    {
        bool ignoreNextChange;

        public SearchBox()
        {
            InitializeComponent();
            tbValue.Text = "";
        }

        public void SetText(string text)
        {
            // Marks the coming TextChanged as programmatic; tbValue_TextChanged resets the flag
            // after every change it sees.
            ignoreNextChange = true;
            tbValue.Text = text;
        }

        public string GetText()
        {
            return tbValue.Text;
        }

        public event SearchTextChangeHandler OnTextChanged;

        private void tbValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (OnTextChanged != null && tbValue.IsFocused && !ignoreNextChange)
            {
                OnTextChanged(tbValue.Text);
            }
            ignoreNextChange = false;
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // Focusing first lets the clearing pass the focus check, so listeners are told the
            // text is now empty.
            tbValue.Focus();
            tbValue.Text = "";
        }
    }
}
