// =====================================================================================================
// Name: LoginDetails.xaml.cs
// Desc: Asks for a user name and password. With a verifyCallback, the dialogue closes only on details
//       the callback accepts; wrong ones are refused and asked for again. Cancel closes it with false.
// =====================================================================================================

using System.Windows;
using BraraRia;

namespace TorriTro
{
    namespace Dialogues
    {
        public partial class LoginDetails : Window
        {
            public delegate bool VerifyCallback(string UN, string PW);
            public VerifyCallback verifyCallback;

            public LoginDetails(string title, string prompt)
            {
                InitializeComponent();
                CThemes.setTheme(this);
                Title = title;
                lblPrompt.Content = prompt;
                edUserName.Focus();
            }

            private void btnOK_Click(object sender, RoutedEventArgs e)
            {
                if (verifyCallback != null && !verifyCallback(edUserName.Text, edPassword.Password))
                {
                    lblError.Visibility = Visibility.Visible;
                    edPassword.Clear();
                    edPassword.Focus();
                    return;
                }
                DialogResult = true;
            }
        }
    }
}
