/*
 * Shows a player's network alerts in a list box and lets the user add, edit or delete them through
 * DialogEditAlert and a HintBox confirmation. Initialise must run first, because it stores the
 * CPlayerData and AlertsManager that every handler uses and then fills the list. Each change is
 * made directly on playerData.alerts and followed by Populate, which rebuilds the list from that
 * collection. The handlers then reselect the changed alert because the rebuild clears the
 * selection.
 */
using System.Windows;
using System.Windows.Controls;
using BraraRia;
using BraraRia.Dialogues;
using ZenmeLio.Data;
using TorriTro.Dialogues;

namespace ZenmeLio.Controls
{
    public partial class AlertsListControl : UserControl
    {
        /// <summary>
        /// When set, the next Populate call returns without refreshing and clears the flag, so
        /// exactly one refresh is skipped. This includes the Populate calls made by the add, edit
        /// and delete handlers.
        /// </summary>
        public bool ignoreNextPopulate = false;
        private CPlayerData playerData;
        private AlertsManager alertsManager;

        public AlertsListControl()
        {
            InitializeComponent();
        }

        public void Initialise(CPlayerData _playerData, AlertsManager _alertsManager, bool isPro)
        {
            lblAlertsPro.Visibility = isPro ? Visibility.Hidden : Visibility.Visible;
            playerData = _playerData;
            alertsManager = _alertsManager;
            Populate();
        }

        public void Populate()
        {
            if (ignoreNextPopulate)
            {
                ignoreNextPopulate = false;
                return;
            }
            // Before Initialise has supplied player data there is nothing to list, so the current
            // items are left as they are.
            if (playerData == null)
            {
                return;
            }

            // Clearing the items also drops the selection, so SetEnablements below hides the edit
            // and delete buttons until something is selected again.
            lbAlerts.Items.Clear();
            if (playerData != null)
            {
                foreach (CNetworkAlertData alert in playerData.alerts)
                {
                    lbAlerts.Items.Add(alert);
                }
            }
            SetEnablements();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Adding needs at least one network target in the AlertsManager; with none the user is
            // warned and no dialog opens.
            if (alertsManager.networkTargets.networkTargets.Count==0)
            {
                HintBox.Show("Alerts require Network Targets to send them to. Please create Network Targets in Options.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogEditAlert dialog = new DialogEditAlert(alertsManager, null, "Add Network Alert");
            dialog.Owner = Application.Current.MainWindow;
            if (!(bool)dialog.ShowDialog()) return;

            playerData.alerts.Add(dialog.alertData);

            Populate();
            lbAlerts.SelectedItem = dialog.alertData;
            lbAlerts.ScrollIntoView(lbAlerts.SelectedItem);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (lbAlerts.SelectedItem != null)
            {
                var alert = (CNetworkAlertData)lbAlerts.SelectedItem;
                if (alert != null)
                {
                    DialogEditAlert dialog = new DialogEditAlert(alertsManager, alert, "Edit Network Alert");
                    dialog.Owner = Application.Current.MainWindow;
                    if (!(bool)dialog.ShowDialog()) return;

                    // The edited settings are copied into the existing alert object instead of
                    // replacing it, so the list and playerData.alerts keep the same reference and
                    // the reselection below finds it.
                    alert.settings.copy(dialog.alertData.settings);

                    Populate();
                    lbAlerts.SelectedItem = alert;
                    lbAlerts.ScrollIntoView(lbAlerts.SelectedItem);
                }
            }
        }

        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            if (lbAlerts.SelectedItem != null)
            {
                var alert = (CNetworkAlertData)lbAlerts.SelectedItem;
                if (alert != null)
                {
                    if (HintBox.Show($"\"{lbAlerts.SelectedItem.ToString()}\"\n\nAre you sure you want to delete this Alert?", "Delete Alert", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        playerData.alerts.Remove(alert);
                        Populate();
                    }
                }
            }
        }

        private void SetEnablements()
        {
            // The list is hidden when empty, and the edit and delete buttons are shown only while
            // an item is selected.
            lbAlerts.Visibility = lbAlerts.Items.Count > 0 ? Visibility.Visible : Visibility.Hidden;
            btnEdit.Visibility = lbAlerts.SelectedItem != null ? Visibility.Visible : Visibility.Hidden;
            btnDel.Visibility = lbAlerts.SelectedItem != null ? Visibility.Visible : Visibility.Hidden;
        }

        private void lbAlerts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetEnablements();
        }

        private void lbAlerts_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click reuses the edit handler, which does nothing when no item is selected.
            btnEdit_Click(null, null);
        }
    }
}
