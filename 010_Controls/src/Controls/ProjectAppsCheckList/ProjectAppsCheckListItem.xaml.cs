/*
 * One checkbox row for a project app, with its per-player enabled flags kept in an XML file beside
 * the app. setPlayer chooses which player the checkbox reads and writes. The settings button runs
 * the app with a config argument for that player.
 */
namespace ZenmeLio.Controls.General
{
    using Acquire;
    using BraraRia;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    public partial class ProjectAppsCheckListItem : UserControl
    {
        private ProjectAppSettingsManager settingsManager;
        private ProjectApp projectApp;
        /// <summary>
        /// Stays null until setPlayer is called, and both handlers pass it on unchanged.
        /// </summary>
        private string playerID;


        public ProjectAppsCheckListItem(ProjectApp _projectApp)
        {
            InitializeComponent();
            projectApp = _projectApp;

            // Same path as the app with the extension changed, e.g. apps\foo.exe becomes
            // apps\foo.xml.
            settingsManager = new ProjectAppSettingsManager(Path.ChangeExtension(projectApp.fileName, ".xml"));

            this.cbProjectApp.Content = projectApp.name;

            btnSettings.Visibility = projectApp.hasSettings ? Visibility.Visible : Visibility.Collapsed;
            btnSettings.ToolTip = projectApp.name + " settings";
        }

        public void setPlayer(string id)
        {
            playerID = id;
            cbProjectApp.IsChecked = settingsManager.IsPlayerEnabled(playerID);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Runs the app's file with "/config " followed by the current player ID.
            Acquire.Utils.Execute(projectApp.fileName, "/config " + playerID, true, null);
        }

        private void cbProjectApp_Click(object sender, RoutedEventArgs e)
        {
            settingsManager.SetPlayerEnabled(playerID, cbProjectApp.IsChecked.Value);
        }
    }
}
