/*
 * Edits the owner's settings (owner.data and owner.point2Point) in a modal window and manages the
 * list of installed Project Apps. The constructor copies each stored value into its control, and
 * btnOK_Click writes the controls back and closes with DialogResult true. Closing any other way
 * writes nothing back to the settings. Adding or removing a Project App, however, takes effect at
 * once through owner.projectAppsManager and the file system, and sets projectAppsModified so the
 * caller can refresh. The E-mail and Network Targets buttons open their own dialogues on the same
 * owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;

using BraraRia;
using BraraRia.Dialogues;

namespace ZenmeLio.Dialogues
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class OptionsDialogue : Window
    {
        /// <summary>
        /// Set to true by any add or remove of a Project App, so it can be true even when the
        /// dialog is cancelled, because those changes are not rolled back.
        /// </summary>
        public bool projectAppsModified;
        private MainWindow owner;


        public OptionsDialogue(MainWindow _owner)
        {
            InitializeComponent();
            CThemes.setTheme(this);

            FontFamily = BraraRia.Configuration.CConfigs.defaultFont;

            owner = _owner;
            
            projectAppsModified = false;

            // The legacy "add to old P2P" option appears only when the legacy mode is available
            // and the advanced one is not; when advanced is available its tab appears instead.
            cbAddToOldP2P.Visibility = (!owner.point2Point.isAdvancedAvailable && owner.point2Point.isLegacyAvailable) ? Visibility.Visible : Visibility.Collapsed;
            tabNewP2P.Visibility = (owner.point2Point.isAdvancedAvailable) ? Visibility.Visible : Visibility.Collapsed;

            // UDP is simply the opposite radio button; only the TCP state is stored.
            rbTCP.IsChecked = owner.data.tcp;
            rbUDP.IsChecked = !owner.data.tcp;
            
            cbBitDepth.SelectedValue = owner.data.bitDepth;

            tbPlaylistFilename.Text = owner.data.playlistFilename;

            neTransitionSlippage.SetValue(owner.data.transitionSlippage);

            cbAddToOldP2P.IsChecked = owner.data.cmsAddPlayersToOldP2P;

            tbDateTimeFormat.Text = owner.data.cmsDatetimeFormat;

            // The cell width is limited to 180–500 and the height to 130–500; the ranges are set
            // before the stored values are loaded.
            neCellWidth.SetRange(180, 500);
            neCellHeight.SetRange(130, 500);
            neCellWidth.SetValue(owner.data.cmsGroupListCellWidth);
            neCellHeight.SetValue(owner.data.cmsGroupListCellHeight);

            neScreenshotQuality.SetRange(10, 100);
            neScreenshotQuality.SetValue(owner.data.cms_screenshotQuality);
            cbScreenshotAllScreens.IsChecked = owner.data.cms_screenshotAllScreens;

            cbDebug.IsChecked = owner.data.debug;

            // The advanced P2P controls are filled only when their tab is visible; btnOK_Click
            // checks the same condition before reading them back.
            if (tabNewP2P.Visibility == Visibility.Visible)
            {
                neConcurrentPlayers.SetRange(1, 10);
                neConcurrentPlayers.SetValue(owner.point2Point.concurrentPlayers);

                neConnectionsPerPlayer.SetRange(1, 10);
                neConnectionsPerPlayer.SetValue(owner.point2Point.connectionsPerPlayer);

                neDeleteAfterDays.SetRange(0, 365);
                neDeleteAfterDays.SetValue(owner.point2Point.deleteAfterDays);

                cbSendPlayer.IsChecked = owner.point2Point.sendPlayer;
                cbOnlyNewerPlayer.IsChecked = owner.point2Point.onlyNewerPlayer;
                
                cbBackgroundStaging.IsChecked = owner.point2Point.backgroundStaging;
            }

            // Calls the handler directly with null arguments, which it ignores, so that
            // cbOnlyNewerPlayer starts with the visibility that matches cbSendPlayer.
            cbSendPlayerChanged(null, null);

            // Stays hidden until cbProjectApps_SelectionChanged sees a selected item.
            btnDeleteProjectApp.Visibility = Visibility.Collapsed;

            // Each "Pro" label is shown only when the licence is not Pro.
            lblBitDepthPro.Visibility = owner.m_licence.IsPro() ? Visibility.Collapsed : Visibility.Visible;
            lblProjectAppsPro.Visibility = owner.m_licence.IsPro() ? Visibility.Collapsed : Visibility.Visible;
            lblNetworkTargetsPro.Visibility = owner.m_licence.IsPro() ? Visibility.Collapsed : Visibility.Visible;

            PopulateProjectApps(false);
        }

        private void PopulateProjectApps(bool reload)
        {
            // Clearing ItemsSource first forces a rebind; assigning the same collection again
            // would leave the displayed items unchanged.
            cbProjectApps.ItemsSource = null;
            cbProjectApps.ItemsSource = owner.projectAppsManager.GetProjectList(reload);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Only rbTCP is read: unchecked means UDP.
            owner.data.tcp = rbTCP.IsChecked.Value;

            owner.data.bitDepth = Convert.ToInt32(cbBitDepth.SelectedValue);

            owner.data.playlistFilename = tbPlaylistFilename.Text;

            owner.data.transitionSlippage = neTransitionSlippage.GetValue();

            owner.data.cmsDatetimeFormat = tbDateTimeFormat.Text;

            // The numeric editor values are cast to int before they are stored.
            owner.data.cmsGroupListCellWidth  = (int)neCellWidth.GetValue();
            owner.data.cmsGroupListCellHeight = (int)neCellHeight.GetValue();

            owner.data.cms_screenshotQuality = (int)neScreenshotQuality.GetValue();
            owner.data.cms_screenshotAllScreens = cbScreenshotAllScreens.IsChecked.Value;

            owner.data.cmsAddPlayersToOldP2P = cbAddToOldP2P.IsChecked.Value;

            // The old value is kept so that DebugMode and the window title are updated only when
            // the flag actually changes.
            var oldDebug = owner.data.debug;
            owner.data.debug = cbDebug.IsChecked.Value;
            if (oldDebug != owner.data.debug)
            {
                BraraRia.Shared.CShared.DebugMode = owner.data.debug;
                owner.SetTitle();
            }

            if (tabNewP2P.Visibility == Visibility.Visible)
            {
                owner.point2Point.concurrentPlayers = (int)neConcurrentPlayers.GetValue();
                owner.point2Point.connectionsPerPlayer = (int)neConnectionsPerPlayer.GetValue();
                owner.point2Point.deleteAfterDays = (int)neDeleteAfterDays.GetValue();

                owner.point2Point.sendPlayer = cbSendPlayer.IsChecked.Value;
                owner.point2Point.onlyNewerPlayer = cbOnlyNewerPlayer.IsChecked.Value;

                owner.point2Point.backgroundStaging = cbBackgroundStaging.IsChecked.Value;
            }

            DialogResult = true;
            Close();
        }

        #region Project Apps

        private void cbProjectApps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnDeleteProjectApp.Visibility = (cbProjectApps.SelectedItem != null) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens ProjectAppSelector over the repository list and imports the file of each app
        /// picked there. The list is then reloaded with reload true so the new apps appear.
        /// </summary>
        private void btnAddProjectApp_Click(object sender, RoutedEventArgs e)
        {
            ProjectAppSelector dialog = new ProjectAppSelector(owner.projectAppsManager);
            dialog.Owner = this;
            if (dialog.ShowDialog().Value)
            {
                foreach (ProjectApp projectApp in dialog.cbProjectApps.SelectedItems)
                {
                    owner.projectAppsManager.Import(projectApp.fileName);
                }

                PopulateProjectApps(true);
                projectAppsModified = true;
            }
        }

        /// <summary>
        /// After a Yes confirmation, deletes the selected app's file and its sibling .xml and .ini
        /// files at once. For example, Foo.abc also removes Foo.xml and Foo.ini.
        /// </summary>
        private void btnDeleteProjectApp_Click(object sender, RoutedEventArgs e)
        {
            if ((cbProjectApps.SelectedItem != null) && (HintBox.Show("\"" + (cbProjectApps.SelectedItem as ProjectApp).name + "\"\n\nRemove this Project App?\n\nAll player settings for this Project App will also be deleted.\nThis operation will not be undone on Cancel.", "Remove Project App", MessageBoxButton.YesNo, MessageBoxImage.Question, "Add", "", "", "") == MessageBoxResult.Yes))
            {
                File.Delete((cbProjectApps.SelectedItem as ProjectApp).fileName);

                File.Delete(Path.ChangeExtension((cbProjectApps.SelectedItem as ProjectApp).fileName, ".xml"));
                File.Delete(Path.ChangeExtension((cbProjectApps.SelectedItem as ProjectApp).fileName, ".ini"));

                PopulateProjectApps(true);
                projectAppsModified = true;
            }
        }
        #endregion Project Apps

        #region E-mail Server dialogue
        private void btnEmailSettings_Click(object sender, RoutedEventArgs e)
        {
            // Owned by the application's main window rather than by this dialog.
            var dlg = new EmailServerDialogue(owner) { Owner = Application.Current.MainWindow };
            dlg.ShowDialog();
        }
        #endregion E-mail Server dialogue
        #region Network Target dialogue
        private void btnNetworkTargets_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new NetworkTargetsDialogue(owner) { Owner = Application.Current.MainWindow }; ;
            dlg.ShowDialog();
        }
        #endregion Network Target dialogue

        #region New point2Point
        /// <summary>
        /// The "only newer player" option is shown only while "send player" is ticked.
        /// </summary>
        private void cbSendPlayerChanged(object sender, RoutedEventArgs e)
        {
            cbOnlyNewerPlayer.Visibility = cbSendPlayer.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
    }
}
