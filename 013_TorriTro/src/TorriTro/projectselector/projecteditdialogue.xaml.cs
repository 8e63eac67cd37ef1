/*
 * Dialog for entering or editing a project's name, notes, media folder and helpers folder. The
 * caller fills the fields through the constructor and reads them back from the public controls
 * after ShowDialog returns true. Only OK sets DialogResult, so Cancel or closing the window gives
 * false. OK stays disabled until both name and notes have text, and the folder buttons share
 * handlers that tell the two folders apart by sender.
 */
using System.Windows;
using System.Windows.Controls;
using winforms = System.Windows.Forms;  
using Acquire;
using BraraRia;
using System.Diagnostics;
using GalmeVex;

namespace ProjectManagement
{
    /// <summary>
    /// Interaction logic for ProjectEditDialogue.xaml
    /// </summary>
    public partial class ProjectEditDialogue : Window
    {
        public delegate bool VerifyCallback(string UN, string PW);
        public VerifyCallback verifyCallback;

        public ProjectEditDialogue(string title, string prompt, string name, string notes, string mediaRoot, string helpersRoot)
        {
            this.InitializeComponent();
            CThemes.setTheme(this);
            this.Title = title;
            this.lblPrompt.Content = prompt;
            this.edName.Text = name;
            this.edNotes.Text = notes;
            this.edMediaRoot.Text = mediaRoot;
            this.edHelpersRoot.Text = helpersRoot;
            // Starts disabled; the call below then recomputes it from the prefilled text.
            this.btnOK.IsEnabled = false;

            this.edName.Focus();
            // Called directly with null arguments to apply the enable rule to the constructor's
            // initial values.
            edName_TextChanged(null, null);
        }

       private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
       }

       private void btnCancel_Click(object sender, RoutedEventArgs e)
       {
           Close();
       }

       private void edName_TextChanged(object sender, TextChangedEventArgs e)
       {
            // Guards against the handler running before edNotes is assigned, as a TextChanged
            // during InitializeComponent can.
            if(this.edNotes != null)
                this.btnOK.IsEnabled = (this.edName.Text.Length > 0 && this.edNotes.Text.Length > 0);
        }

        private void SelectDir(object sender, System.Windows.RoutedEventArgs e)
        {
            winforms.FolderBrowserDialog folderBrowserDialog1 = new winforms.FolderBrowserDialog();
            // One handler serves both browse buttons. For example, the media button builds the
            // description "Select a Media folder".
            string mode = (sender == btnSelectMediaRoot) ? " Media " : (sender == btnSelectHelpersRoot) ? " Helpers " : "";
            folderBrowserDialog1.Description = "Select a" + mode + "folder";
            folderBrowserDialog1.ShowNewFolderButton = true;
            if (folderBrowserDialog1.ShowDialog() == winforms.DialogResult.OK)
            {
                if(sender == btnSelectMediaRoot)
                    edMediaRoot.Text = folderBrowserDialog1.SelectedPath;
                if (sender == btnSelectHelpersRoot)
                    edHelpersRoot.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        private void ExploreDir(object sender, System.Windows.RoutedEventArgs e)
        {
            // Passes the text box content to explorer.exe as typed, without checking that the
            // folder exists.
            if (sender == btnExploreMediaRoot)
                Process.Start("explorer.exe", edMediaRoot.Text);
            if (sender == btnExploreHelpersRoot)
                Process.Start("explorer.exe", edHelpersRoot.Text);
        }
    }
}
