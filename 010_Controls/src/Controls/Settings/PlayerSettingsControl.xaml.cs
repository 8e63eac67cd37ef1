/*
 * Shows one player's settings and keeps them in step with its CPlayerData. playerDataToControls
 * fills the controls while ignoreChanges is set, so the change events this fires are not written
 * back. controlsToPlayerData copies every control back into the settings and adds a history entry;
 * checkbox changes, lost focus, Enter and button clicks all lead to it. setPlayerData must run
 * before any handler, because the handlers use playerData and editorScreen directly. OpenClose
 * shrinks the control to its title row or expands it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ZenmeLio.Editors;
using ZenmeLio.Data;

namespace ZenmeLio.Controls.Settings
{
    /// <summary>
    /// Interaction logic for PlayerSettingsControl.xaml
    /// </summary>
    public partial class PlayerSettingsControl : UserControl
    {
        private EditorScreen editorScreen;
        private CPlayerData playerData;
        /// <summary>
        /// True while code fills the controls, so controlsToPlayerData ignores the events this
        /// causes.
        /// </summary>
        private bool ignoreChanges;
        /// <summary>
        /// Expanded state, changed only by OpenClose.
        /// </summary>
        private bool open;

        public PlayerSettingsControl()
        {
            // Raised before InitializeComponent so that events fired while the XAML loads are not
            // treated as user edits.
            ignoreChanges = true;
            InitializeComponent();

            nePlaylistColumnWidth.SetRange( 10, 1000);
            ignoreChanges = false;
        }

        public bool isOpen() { return open; }

        /// <summary>
        /// Stores both references, sets up the pro-only controls from the licence, then fills the
        /// controls from the player.
        /// </summary>
        public void setPlayerData( EditorScreen _editorScreen, CPlayerData _playerData)
        {
            editorScreen = _editorScreen;
            playerData = _playerData;

            cbSync.IsEnabled = _editorScreen.owner.m_licence.IsPro();
            lblSyncPro.Visibility = _editorScreen.owner.m_licence.IsPro() ? Visibility.Collapsed : Visibility.Visible;

            btnLivePreview.lblPro.Visibility = _editorScreen.owner.m_licence.IsPro() ? Visibility.Collapsed : Visibility.Visible;

            playerDataToControls();
        }

        // Data gor controls
        public void playerDataToControls()
        {
            // With no player the controls keep whatever they showed before.
            if (playerData != null)
            {
                ignoreChanges = true;

                BraraRia.Utils.setTextBoxTextAndResetUndo(tbName, playerData.settings.name);
                BraraRia.Utils.setTextBoxTextAndResetUndo(tbID, playerData.settings.id);

                BraraRia.Utils.setTextBoxTextAndResetUndo(tbServer, playerData.settings.server);
                nePort.SetValue( playerData.settings.port);

                cbBackup.IsChecked = playerData.settings.backupEnabled;
                // When backup is disabled, the backup fields show blanks and port 0, but the
                // stored backup values are kept.
                BraraRia.Utils.setTextBoxTextAndResetUndo(tbBackupID, playerData.settings.backupEnabled ? playerData.settings.backupId : "");
                BraraRia.Utils.setTextBoxTextAndResetUndo(tbBackupServer, playerData.settings.backupEnabled ? playerData.settings.backupServer : "");
                neBackupPort.SetValue( playerData.settings.backupEnabled ? playerData.settings.backupPort : 0);

                // sync is stored as an int, and only 1 counts as on.
                cbSync.IsChecked = playerData.settings.sync == 1;

                nePlaylistColumnWidth.SetValue( playerData.settings.cmsPlaylistColWidth);

                cbMappingsEnabled.IsChecked = playerData.settings.mappingsEnabled == 1;
                cbSetupAssistance.IsChecked = playerData.settings.setupAssistance;

                updateEnablements();

                ignoreChanges = false;
            }
        }

        /// <summary>
        /// Backup fields are copied only while backup is enabled, so the blanks shown for a
        /// disabled backup never overwrite the stored values.
        /// </summary>
        public void controlsToPlayerData()
        {
            if (playerData != null && !ignoreChanges)
            {
                playerData.settings.name = tbName.Text;
                playerData.settings.id = tbID.Text;
                playerData.settings.server = tbServer.Text;
                playerData.settings.port = (int)nePort.GetValue();

                playerData.settings.backupEnabled = cbBackup.IsChecked.Value;
                if (playerData.settings.backupEnabled)
                {
                    playerData.settings.backupId = tbBackupID.Text;
                    playerData.settings.backupServer = tbBackupServer.Text;
                    playerData.settings.backupPort = (int)neBackupPort.GetValue();
                }

                // Allow the group to handle the sync-setting as sync can only be applied to one playe rowned by a group.
                bool syncVal = playerData.parentGroup.setPlayerSync(playerData, cbSync.IsChecked.Value);   // Result may be false due to failure to apply sync to any other player.
                // The checkbox shows what the group actually applied, which may differ from what
                // the user clicked.
                cbSync.IsChecked = syncVal;

                playerData.settings.cmsPlaylistColWidth = (int)nePlaylistColumnWidth.GetValue();
                // A null (indeterminate) check state is stored as 1 here, because only false maps
                // to 0.
                playerData.settings.mappingsEnabled = cbMappingsEnabled.IsChecked != false ? 1 : 0;
                playerData.settings.setupAssistance = cbSetupAssistance.IsChecked.Value;

                // Every call that gets past the guard adds one history entry, even if no value
                // changed.
                editorScreen.history.add();

                updateEnablements();
            }
        }

        /// <summary>
        /// For the backup checkbox, the fields are refilled before the write-back. The mappings
        /// change is forwarded only after the settings have been written.
        /// </summary>
        private void onChecked(object sender, RoutedEventArgs e)
        {
            if (sender == cbBackup)
            {
                if( cbBackup.IsChecked.Value && string.IsNullOrEmpty( playerData.settings.backupId))
                {
                    // A newly enabled backup with no ID gets one from the parent data, so the
                    // field is not left empty.
                    playerData.settings.backupId = playerData.parentGroup.parentData.UniquePlayerId("", null);
                }

                tbBackupID.Text = cbBackup.IsChecked.Value ? playerData.settings.backupId : "";
                tbBackupServer.Text = cbBackup.IsChecked.Value ? playerData.settings.backupServer : "";
                neBackupPort.SetValue(cbBackup.IsChecked.Value ? playerData.settings.backupPort : 0);
            }

            controlsToPlayerData();

            if ( sender == cbMappingsEnabled)
            {
                // The second argument is always false from this control.
                this.editorScreen.enableMappings(cbMappingsEnabled.IsChecked.Value, false);
            }
        }

        private void onLostFocus(object sender, RoutedEventArgs e)
        {
            controlsToPlayerData();
        }

        private void onKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !e.IsRepeat)
            {
                controlsToPlayerData();
            }
        }

        /// <summary>
        /// The direction flag is unused; any step just writes all values back.
        /// </summary>
        private void OnButtonClicked(bool up)
        {
            controlsToPlayerData();
        }

        /// <summary>
        /// Blocks input that is not all digits. "12" passes and "1a" is blocked; an empty string
        /// passes because All is true for no characters.
        /// </summary>
        private void IDPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if( e.Text == null || !e.Text.All( char.IsDigit))
            {
                e.Handled = true;
                return;
            }

            if (this.editorScreen.projectAppList.Visibility == Visibility.Visible)
            {
                TextBox tbId = (TextBox)sender;
                // Builds the text as it will be after this input: "1234" with selection start 1
                // and length 2, typed "9", becomes "14" and then "194".
                this.editorScreen.projectAppList.setPlayer( tbId.Text.Remove( tbId.SelectionStart, tbId.SelectionLength).Insert( tbId.SelectionStart, e.Text));
            }
        }

        public void updateEnablements()
        {
            // Server rows appear for TCP or when advanced point-to-point is available, while port
            // rows appear only for TCP.
            gridPlayerServer.Visibility = playerData.parentGroup.parentData.tcp || editorScreen.owner.point2Point.isAdvancedAvailable ? Visibility.Visible : Visibility.Collapsed;
            gridBackupPlayerServer.Visibility = gridPlayerServer.Visibility;
            gridPlayerPort.Visibility = playerData.parentGroup.parentData.tcp ? Visibility.Visible : Visibility.Collapsed;
            gridBackupPlayerPort.Visibility = gridPlayerPort.Visibility;

            // The backup fields follow the stored flag, so they change only after
            // controlsToPlayerData has run.
            lblBackupID.IsEnabled = playerData.settings.backupEnabled;
            tbBackupID.IsEnabled = playerData.settings.backupEnabled;
            lblBackupServer.IsEnabled = playerData.settings.backupEnabled;
            tbBackupServer.IsEnabled = playerData.settings.backupEnabled;
            lblBackupPort.IsEnabled = playerData.settings.backupEnabled;
            neBackupPort.IsEnabled = playerData.settings.backupEnabled;
        }

        /// <summary>
        /// Returns true only on the step from closed to open. When open, a NaN height lets the
        /// control size to its content; when closed, it shrinks to the title grid's height.
        /// </summary>
        public bool OpenClose( bool _open)
        {
            bool updated = ( _open && !open);
            open = _open;

            Height = open ? double.NaN : gridTitle.Height;
            sepTitle.Visibility = open ? Visibility.Hidden : Visibility.Visible;
            btnEdit.Visibility = open ? Visibility.Collapsed : Visibility.Visible;

            return updated;
        }

        private void gridTitle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the title acts like the edit button.
            btnEdit_Click(null, null);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if already open, and does not call OpenClose itself.
            if (!open)
            {
                editorScreen.deselectAllPolys(null);
                editorScreen.updateControlVisibility();
            }
        }

        private void btnLivePreview_Click(object sender, RoutedEventArgs e)
        {
            // Without a pro licence the click does nothing.
            if (editorScreen.owner.m_licence.IsPro())
            {
                editorScreen.owner.livePreviewManager.openConnectionDialogue( this.playerData.parentGroup.name, editorScreen.owner.data.tcp, this.playerData.settings.id);
                editorScreen.setOutputEnablementFromLivePreview();
            }
        }
    }
}
