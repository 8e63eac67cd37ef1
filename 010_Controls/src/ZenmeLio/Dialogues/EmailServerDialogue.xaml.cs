/*
 * Edits the email alert settings held in the owner window's alertsManager.servers, which covers
 * both SMTP and Graph mail. The constructor copies the stored values into the controls, and
 * nothing is written back until OK is clicked, which writes them into the shared object in place.
 * Test copies the current control values into a fresh AlertsServers and passes it to
 * SendTestEmail, so a test never alters the stored settings. tbHost_TextChanged enables Test only
 * when every required field of the selected mode is filled. RadioButton_Checked switches the
 * visible tab and re-runs that check.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using TorriTro.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZenmeLio.Dialogues
{
    /// <summary>
    /// Interaction logic for EmailServer.xaml
    /// </summary>
    public partial class EmailServerDialogue : System.Windows.Window
    {
        MainWindow owner;

        public EmailServerDialogue(MainWindow _owner)
        {
            InitializeComponent();

            FontFamily = CConfigs.defaultFont;

            CThemes.setTheme(this);

            owner = _owner;

            // When servers is null the controls keep their XAML defaults, and OK later writes
            // nothing back.
            if (owner.alertsManager.servers != null)
            {
                rbSMTP.IsChecked = owner.alertsManager.servers.emailType == EmailType.SMTP;
                rbGraph.IsChecked = owner.alertsManager.servers.emailType == EmailType.Graph;

                if (owner.alertsManager.servers.smtpServer != null)
                {
                    tbSMTPHost.Text = owner.alertsManager.servers.smtpServer.host;
                    tbSMTPUserName.Text = owner.alertsManager.servers.smtpServer.userName;
                    pbSMTPPassword.Password = owner.alertsManager.servers.smtpServer.password;
                    tbSMTPSenderEmail.Text = owner.alertsManager.servers.smtpServer.senderEmail;
                    neSMTPPort.SetValue(owner.alertsManager.servers.smtpServer.port);
                    cbSMTPSSLEnabled.IsChecked = owner.alertsManager.servers.smtpServer.enabledSSL;
                }

                if (owner.alertsManager.servers.graphMailServer != null)
                {
                    tbGraphSenderEmail.Text = owner.alertsManager.servers.graphMailServer.senderEmail;
                    tbGraphTenantID.Text = owner.alertsManager.servers.graphMailServer.tenantID;
                    tbGraphClientID.Text = owner.alertsManager.servers.graphMailServer.clientID;
                    pbGraphClientSecret.Password = owner.alertsManager.servers.graphMailServer.clientSecret;
                }
            }

            // Called directly with null arguments so the Test button starts in the right enabled
            // state for the loaded values; the handler never reads its arguments.
            tbHost_TextChanged(null, null);
        }

        /// <summary>
        /// Writes both the SMTP and the Graph fields whatever type is chosen, so switching type
        /// keeps the other settings. smtpServer and graphMailServer are dereferenced without
        /// checks, so the caller must pass an object with both set.
        /// </summary>
        void controlsToData(AlertsServers server)
        {
            // Any state other than SMTP checked is saved as Graph.
            server.emailType = rbSMTP.IsChecked.Value ? EmailType.SMTP : EmailType.Graph;

            server.smtpServer.host = tbSMTPHost.Text;
            server.smtpServer.userName = tbSMTPUserName.Text;
            server.smtpServer.password = pbSMTPPassword.Password;
            server.smtpServer.senderEmail = tbSMTPSenderEmail.Text;
            server.smtpServer.port = (int)neSMTPPort.GetValue();
            server.smtpServer.enabledSSL = cbSMTPSSLEnabled.IsChecked.Value;

            server.graphMailServer.senderEmail = tbGraphSenderEmail.Text;
            server.graphMailServer.tenantID = tbGraphTenantID.Text;
            server.graphMailServer.clientID = tbGraphClientID.Text;
            server.graphMailServer.clientSecret = pbGraphClientSecret.Password;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (owner.alertsManager.servers != null)
            {
                controlsToData(owner.alertsManager.servers);
            }

            DialogResult = true;
            Close();
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // The prompt box is owned by the application's main window rather than by this
            // dialogue.
            InputBox _box = new("Send Test Email", "Enter a valid email to send a test message to.", "", password: false, email: true)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (_box.ShowDialog().Value)
            {
                // The throwaway object takes the current, possibly unsaved, control values.
                AlertsServers s = new();
                controlsToData(s);
                owner.alertsManager.SendTestEmail(_box.edInput.Text, s);
            }
        }

        /// <summary>
        /// Runs when input fields change and is also called from code with nulls. For SMTP, host,
        /// user name, password and sender must be non-empty. For Graph, sender, tenant, client ID
        /// and secret must be non-empty. Port and SSL are not checked.
        /// </summary>
        private void tbHost_TextChanged(object sender, RoutedEventArgs e)
        {
            if (rbSMTP.IsChecked.Value)
            {
                btnTest.IsEnabled = !string.IsNullOrEmpty(tbSMTPHost.Text) &&
                                    !string.IsNullOrEmpty(tbSMTPUserName.Text) &&
                                    !string.IsNullOrEmpty(pbSMTPPassword.Password) &&
                                    !string.IsNullOrEmpty(tbSMTPSenderEmail.Text);
            }
            else if (rbGraph.IsChecked.Value)
            {
                btnTest.IsEnabled = !string.IsNullOrEmpty(tbGraphSenderEmail.Text) &&
                                    !string.IsNullOrEmpty(tbGraphTenantID.Text) &&
                                    !string.IsNullOrEmpty(tbGraphClientID.Text) &&
                                    !string.IsNullOrEmpty(pbGraphClientSecret.Password);
            }
            else
            {
                // Reached when neither radio button is checked.
                btnTest.IsEnabled = false;
            }
        }

        /// <summary>
        /// Each radio button's Tag holds a tab index as text, e.g. Tag "1" selects the second tab;
        /// a missing or non-numeric Tag does nothing.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string tag && int.TryParse(tag, out int index))
            {
                RadioTabControl.SelectedIndex = index;
                tbHost_TextChanged(null, null);
            }
        }

        private void RadioTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

        }
    }
}
