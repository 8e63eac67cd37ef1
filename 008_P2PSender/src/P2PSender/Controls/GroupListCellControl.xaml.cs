/*
 * Draws one cell of the group/player list. Given a group and no player it is a group header, given
 * a player it is a player row, and given neither it shows only the background. The checkbox sends
 * selection changes to MainWindow, and the button asks MainWindow to show the player's logs.
 * SetStatus and SetProgress update the transfer state shown. Colours come from CThemes by line
 * number, and the status text picks the name border colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraraRia;
using static P2P.P2PShared;

namespace P2P
{
    /// <summary>
    /// Interaction logic for GrouplistCellControl.xaml
    /// </summary>
    public partial class ListCellControl : UserControl
    {
        MainWindow mainWindow = null;
        int lineNumber;

        public P2PShared.P2PPlayer player = null;
        public CGroup group = null;

        /// <summary>
        /// Set once in the constructor from which of group and player were given; a cell with both
        /// a group and a player is a player cell.
        /// </summary>
        bool isGroupCell = false;
        bool isPlayerCell = false;

        /// <summary>
        /// This constructor leaves mainWindow, group and player null, so both click handlers do
        /// nothing.
        /// </summary>
        public ListCellControl()
        {
            InitializeComponent();
        }

        public ListCellControl(MainWindow _mainWindow, int _lineNumber, CGroup _group, P2PShared.P2PPlayer _player, float width, float height)
        {
            InitializeComponent();

            mainWindow = _mainWindow;
            player = _player;
            group = _group;

            isGroupCell = (group != null && player == null);
            isPlayerCell = (player != null);

            this.Width = width;
            this.Height = height;
            lineNumber = _lineNumber;

            // Every label is cleared before being filled, so empty cells show nothing.
            lblName.Text = "";
            lblInfo.Content = "";
            lblId.Content = "";
            lblGroup.Text = "";
            bdrName.Background = null;
            InitStatusAndProgress();

            lblGroup.Visibility = (isGroupCell ? Visibility.Visible : Visibility.Collapsed);
            playerControls.Visibility = (isPlayerCell ? Visibility.Visible : Visibility.Collapsed);
            cbSelected.Visibility = ((isGroupCell || isPlayerCell) ? Visibility.Visible : Visibility.Collapsed);

            if (isPlayerCell)
            {
                lblName.Text = player.name;
                // Replaces the status colour that InitStatusAndProgress set just above.
                bdrName.Background = CThemes.getRowColourDkr(lineNumber);
                lblInfo.Content = player.type();
                lblId.Content = "ID " + player.id;
            }

            if (isGroupCell)
            {
                lblGroup.Text = group.name;
            }

            cbSelected.ToolTip = (isGroupCell ? "Send to all players in group" : "Send to this player");

            border.Background = (isGroupCell ? CThemes.getRowColourDk(lineNumber) : CThemes.getRowColour(lineNumber));
        }

        public void SetStatus(String status)
        {
            lblStatus.Content = status;
            bdrName.Background = GetStatusColour(status, lineNumber);
        }

        /// <summary>
        /// A negative percent hides the bar but is still assigned to Value. isIndeterminate is
        /// applied in every case.
        /// </summary>
        public void SetProgress(int percent, String text, bool isIndeterminate)
        {
            pbPercent.IsIndeterminate = isIndeterminate;
            if (percent >= 0)
            {
                pbPercent.Visibility = Visibility.Visible; 
            }
            else 
            {
                pbPercent.Visibility = Visibility.Hidden;
            }

            pbPercent.Value = percent;
            lblProgressText.Content = text;
        }

        public void InitStatusAndProgress()
        {
            // A player cell starts as Ready, or as Not configured when it has no server. Group and
            // empty cells get an empty status, which gets the default colour.
            SetStatus((player != null) ? (String.IsNullOrEmpty(player.server) ? "Not configured" : "Ready") : "");
            pbPercent.Visibility = Visibility.Hidden;
            lblProgressText.Content = "";
        }

        private void cbSelected_Click(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                if (isGroupCell)
                {
                    // An empty player id stands for the whole group. The player branch also reads
                    // group.name, so a player cell needs a non-null group when clicked.
                    mainWindow.SelectionHandler(cbSelected.IsChecked.Value, false, group.name, "");
                }
                else
                {
                    mainWindow.SelectionHandler(cbSelected.IsChecked.Value, false, group.name, player.id);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null)
            {
                if (player != null) mainWindow.showPlayerLogs(player);
            }
        }

        /// <summary>
        /// Failures and Disk full get the error colour, Up to date and Completed with reboot get
        /// the OK colour, and Ready to commit gets the note colour. The other known texts get the
        /// darker row colour. Unknown or empty text gets the colour for row index 0, not for this
        /// row.
        /// </summary>
        public static SolidColorBrush GetStatusColour(String status, int lineNumber)
        {
            switch (status) 
            {
                case "Ready": 
                    return CThemes.getRowColourDkr(lineNumber);
                case "Queued...": 
                    return CThemes.getRowColourDkr(lineNumber);
                case "Connecting...": 
                    return CThemes.getRowColourDkr(lineNumber);
                case "Failed to connect": 
                    return CThemes.getRowColourError(lineNumber);
                case "Not configured": 
                    return CThemes.getRowColourDkr(lineNumber);
                case "Up to date": 
                    return CThemes.getRowColourOK(lineNumber);
                case "File retry": 
                    return CThemes.getRowColourDkr(lineNumber);
                case "File error": 
                    return CThemes.getRowColourDkr(lineNumber);
                case "Disk full": 
                    return CThemes.getRowColourError(lineNumber);
                case "Error":
                    return CThemes.getRowColourError(lineNumber);
                case "Ready to commit":
                    return CThemes.getRowColourNote(lineNumber);
                case "Download failed":
                    return CThemes.getRowColourError(lineNumber);
                case "Committing...":
                    return CThemes.getRowColourDkr(lineNumber);
                case "Completed with reboot":
                    return CThemes.getRowColourOK(lineNumber);
                case "Completed with issues":
                    return CThemes.getRowColourError(lineNumber);
            }

            return CThemes.getRowColourDkr(0);
        }

    /// <summary>
    /// Reapplies the CThemes colours. The name border ends up in the colour for the current status
    /// text, replacing the first assignment.
    /// </summary>
    public void RefreshTheme() 
        {
            if (isPlayerCell) bdrName.Background = CThemes.getRowColourDkr(lineNumber);
            border.Background = (isGroupCell) ? CThemes.getRowColourDk(lineNumber) : CThemes.getRowColour(lineNumber);
            bdrName.Background = GetStatusColour((String)lblStatus.Content, lineNumber);
        }
    }
}
