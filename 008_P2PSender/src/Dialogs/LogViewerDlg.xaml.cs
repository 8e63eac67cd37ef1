/*
 * Dialog that shows supplied text under a caption, with a button that opens the logs folder in
 * Explorer.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Acquire;
using BraraRia;

namespace P2P
{
    public partial class LogViewerDlg : Window
    {
        public LogViewerDlg(string title, string caption, string text)
        {
            InitializeComponent();

            CThemes.setTheme(this);

            this.Title = title;
            lblCaption.Content = caption;
            textBox.Text = text;
        }

        private void btnLogs_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if the logs subfolder of the folder returned by FindAcquireFolder does
            // not exist.
            string dir = Utils.FindAcquireFolder(false) + "logs\\";
            if (Directory.Exists(dir))
            {
                Process.Start("explorer.exe", dir);
            }
        }
    }
}
