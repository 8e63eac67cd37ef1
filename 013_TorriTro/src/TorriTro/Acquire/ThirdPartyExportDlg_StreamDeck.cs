/*
 * Dialog that asks an external app to connect back so it can receive exported player data. On
 * construction it checks that a handler for the streamdeck URL scheme is registered. It then
 * launches a deep link carrying this machine's first IPv4 address and the export port, and starts
 * a response timer. If the launch fails or the timer fires first, it shows the same link so the
 * link can be entered on another PC. Other code reports progress through SetGettingData,
 * SetDataSent and SetDataSendFailed.
 */
using BraraRia.Classes;
using BraraRia.Configuration;
using TorriTro;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

namespace BraraRia.Dialogues
{
    public partial class ThirdPartyExportDlg_StreamDeck : Window
    {
        AdvancedEditorMainWindow owner;

        public System.Windows.Threading.DispatcherTimer responseTimer = new System.Windows.Threading.DispatcherTimer();
        const string Scheme = "streamdeck";
        const int ResponseTimeOutSecs = 20;

        public ThirdPartyExportDlg_StreamDeck(AdvancedEditorMainWindow _owner)
        {
            InitializeComponent();

            owner = _owner;

            CThemes.setTheme(this);

            SetMessage("Waiting for Stream Deck...", "", "\uE704", "Cancel");

            // The task is discarded; SendDeepLinkAsync catches its own exceptions and reports them
            // through the owner's log.
            _ = SendDeepLinkAsync();
        }

        public async Task SendDeepLinkAsync()
        {
            try
            {
                string key = @"HKEY_CLASSES_ROOT\streamdeck";

                // A registered URL scheme key carries a "URL Protocol" value under
                // HKEY_CLASSES_ROOT; a missing key or value gives null and leads to the throw
                // below.
                var val = Microsoft.Win32.Registry.GetValue(key, "URL Protocol", null);
                if (val is string)
                {
                    // UseShellExecute lets the shell pass the URL to its registered handler. If
                    // the host has no IPv4 address, First throws and the catch reports it.
                    System.Diagnostics.Process.Start(new ProcessStartInfo("streamdeck://plugins/message/com.acquire-digital.studio-dx/setup?server=" + System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList.First(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString() + "&port=" + CConfigs.exportPort.ToString()) { UseShellExecute = true });
                    responseTimer.Interval = TimeSpan.FromSeconds(ResponseTimeOutSecs);
                    // The tick handler does not stop the timer, so the no-response message is set
                    // again every 20 seconds until SetGettingData stops it.
                    responseTimer.Tick += ResponseTimer_Tick;
                    responseTimer.Start();
                }
                else
                    throw new Exception("No protocol");
            }
            catch (Exception ex)
            {
                owner.Log(Logger.LOG_GENERIC_ERROR, "Stream Deck not available. " + ex.Message);
                SetNoResponseMessage();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Reached from both the Cancel and Close captions, and sets DialogResult to true in
            // each case.
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        void SetMessage(string prompt, string url, string icon, string button)
        {
            tbPrompt.Text = prompt;
            tbUrl.Text = url;
            // An empty url collapses the link box so only the prompt shows.
            tbUrl.Visibility = string.IsNullOrEmpty(url) ? Visibility.Collapsed : Visibility.Visible;
            tbIcon.Content = icon;
            btnClose.Content = button;

        }

        private void ResponseTimer_Tick(object sender, EventArgs e)
        {
            SetNoResponseMessage();
        }

        public void SetGettingData()
        {
            // Stopped first so a later tick cannot overwrite this message with the no-response
            // text.
            responseTimer.Stop();
            SetMessage("Collating player data...", "", "\uE773", "Cancel");
        }


        public void SetDataSent()
        {
            SetMessage("Data sent to Stream Deck.", "", "\uE73E", "Close");
        }

        public void SetDataSendFailed()
        {
            SetMessage("Failed to send data to Stream Deck.", "", "\uE783", "Close");
        }

        void SetNoResponseMessage()
        {
            string IP = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList.First(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();
            string deepLink = "streamdeck://plugins/message/com.acquire-digital.studio-dx/setup?server=" + IP + "&port=" + CConfigs.exportPort.ToString();
            SetMessage("Stream Deck not responding.\n\nPlease ensure it is running and try again.\n\nIf it is running on a different PC keep this window open and enter the url below into a browser on that PC.", deepLink, "\uE783", "Cancel");

        }
    }
}
