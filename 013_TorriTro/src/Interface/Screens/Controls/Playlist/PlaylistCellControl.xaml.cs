/*
 * Draws one cell of a playlist row and handles the mouse and drag input on it. Hovering, or
 * dragging something over the cell, tints it and records it as the highlighted control on the
 * row's parent (owner.owner). A left press clears that parent's selection and arms a drag, which
 * the next mouse move while the button is held turns into a move drag-and-drop carrying the cell
 * itself. When the cell has a player, its overlay button shows that player's overlay setting, and
 * the popup's callback writes the chosen mode and id back into the player's row settings.
 */
using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Playlist;
using BraraRia.Controls.General;
using TorriTro.Editors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorriTro.Controls.Playlist
{
    /// <summary>
    /// Interaction logic for PlaylistCellControl.xaml
    /// </summary>
    public partial class PlaylistCellControl : UserControl
    {
        /// <summary>
        /// Null when built with the one-argument constructor; the overlay label is then left unset,
        /// but overlays_Click still reads this field.
        /// </summary>
        public CPlayer playlistPlayer;

        public bool canDrag = true;
        public bool canHover = true;
        /// <summary>
        /// Set by MouseDown and cleared by MouseUp or after one drag attempt, so one press starts
        /// at most one drag.
        /// </summary>
        bool _startDragOnMove = false;

        public PlaylistRowControl owner;
        public bool isRowIndexCell;

        public PlaylistCellControl(PlaylistRowControl _owner)
        {
            owner = _owner;
            playlistPlayer = null;
            Initialize();
        }

        public PlaylistCellControl(PlaylistRowControl _owner, CPlayer _playlistPlayer)
        {
            owner = _owner;
            playlistPlayer = _playlistPlayer;
            Initialize();
        }

        void Initialize()
        {
            InitializeComponent();
            Visibility = Visibility.Visible;

            border.Background = new SolidColorBrush(Colors.Transparent);
            border.BorderBrush = CThemes.getLineColour();
            border.AllowDrop = true;

            btnMediaWarning.Visibility = Visibility.Collapsed;
            overlays.Visibility = Visibility.Collapsed;

            // owner must be non-null by this point because its lineNumber picks the row colour,
            // both here and for the hatch stroke below.
            overlays.Background = CThemes.getRowColour(owner.lineNumber);
            if (playlistPlayer != null)
            {
                UpdateOverlayButton();        
            }
            VisualBrush hatchFill = new VisualBrush();
            hatchFill = (VisualBrush)Resources["HatchBrush"];
            // The stroke is set on the Visual of the "HatchBrush" resource, and that brush then
            // fills transRect.
            hatchFill.Visual.SetValue(Shape.StrokeProperty, CThemes.getRowColourHatch(owner.lineNumber));
            transRect.Fill = hatchFill;
        }

        void UpdateOverlayButton()
        {
            COverlay.OverlayMode overlayMode = playlistPlayer.rowSettings.overlayMode;
            // The overlay is looked up three owners up by the row's overlay id; if the lookup
            // returns null, the label reads "Unknown".
            COverlay overlay = owner.owner.owner.overlays.GetOverlay(playlistPlayer.rowSettings.overlayId);
            string overlayName = overlay != null ? overlay.name : "Unknown";

            // "Continue" stays only for a mode that none of the four checks below match; omNone
            // and omReplace both show "No Overlay".
            lblOverlay.Content = "Continue";
            if (overlayMode == COverlay.OverlayMode.omNone)
            {
                lblOverlay.Content = "No Overlay";
            }
            if (overlayMode == COverlay.OverlayMode.omSingle)
            {
                lblOverlay.Content = overlayName;
            }
            if (overlayMode == COverlay.OverlayMode.omReplace)
            {
                lblOverlay.Content = "No Overlay";
            }
            if (overlayMode == COverlay.OverlayMode.omDefault)
            {
                lblOverlay.Content = overlayName;
            }

            // The this-row-only icon shows for omNone and omSingle and is collapsed for every
            // other mode.
            icnThisRowOnly.Visibility = (overlayMode == COverlay.OverlayMode.omNone || overlayMode == COverlay.OverlayMode.omSingle) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reuses the mouse-leave path with null event args, so it clears the tint and the
        /// highlighted control only while canHover is true.
        /// </summary>
        public void deselect()
        {
            UserControl_MouseLeave(this, null);
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if (canHover)
            {
                Background = CThemes.getRowColourHover(owner.lineNumber);

                if (owner != null && owner.owner != null) // Could be null if we're currently dragging a row
                {
                    owner.owner.highlightedControl = this;
                    Focusable = true;
                    // Focusable is switched on first so the focus call can succeed.
                    Focus();
                }
            }
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (canHover)
            {
                Background = null;

                if (owner != null && owner.owner != null)
                {
                    owner.owner.highlightedControl = null;
                }
            }
        }

        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            // Dragging over a cell gives the same highlight and focus as hovering over it.
            UserControl_MouseEnter(sender, null);
        }

        private void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            UserControl_MouseLeave(sender, null);
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            owner.owner.ClearAllSelected(null);

            _startDragOnMove = true;
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _startDragOnMove = false;
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            // The drag starts only on a move made while the left button is still held after a
            // press on this cell.
            if (_startDragOnMove && e.LeftButton == MouseButtonState.Pressed)
            {
                if (canDrag)
                {
                    // The cell itself is the drag data, with Move as the only allowed effect;
                    // WPF's DoDragDrop returns only when the drag ends.
                    DragDrop.DoDragDrop(this, this, DragDropEffects.Move);
                }
                // Cleared even when canDrag is false, so a locked cell does not retry on every
                // move.
                _startDragOnMove = false;
            }
        }

        private void border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left press on the row-index cell drags the whole row through the row's parent.
            if (isRowIndexCell && e.LeftButton == MouseButtonState.Pressed && owner != null && owner.owner != null)
            {
                owner.owner.startDragRow(owner);
            }
        }

        public void debugDisable()
        {
            IsEnabled = false;
            Background = CThemes.getWarningColour();
        }

        public bool allOutputsVisible()
        {
            // Check if the outputs all have positive width and height
            foreach (FileIcon icn in Outputs.Children)
            {
                // A size of 1 or less counts as hidden, so a 1×1 icon makes this false. An empty
                // Outputs panel gives true. Every child must be a FileIcon, or the foreach cast
                // throws.
                if (icn.Width <= 1 || icn.Height <= 1)
                {
                    return false; // If one of them isn't visible then return false
                }
            }
            return true;
        }

        public double OutputsHeight()
        {
            // Example: Height 60 with a visible 20-high overlay bar gives 40; with the bar hidden
            // it gives 60.
            return Height - (overlays.Visibility == Visibility.Visible ? overlays.Height : 0);
        }

        public double OutputsVertCenter()
        {
            // Measured from the top of the cell and shifted below the overlay bar. Example: 40/2 +
            // 20 = 40 with the bar visible, and 60/2 = 30 with it hidden.
            return OutputsHeight() / 2 + (overlays.Visibility == Visibility.Visible ? overlays.Height : 0);
        }

        private void overlays_Click(object sender, RoutedEventArgs e)
        {
            OverlayPopup popup;
            // The popup starts from the row's current mode and id. Its callback stores the new
            // pair and refreshes the label; sender must be a Button for the positioning cast.
            popup = new OverlayPopup(Application.Current.MainWindow, owner.owner, playlistPlayer.id, playlistPlayer.rowSettings.overlayMode, playlistPlayer.rowSettings.overlayId,
                (overlayMode, overlayId) =>
                {
                    playlistPlayer.rowSettings.overlayMode = overlayMode;
                    playlistPlayer.rowSettings.overlayId = overlayId;
                    UpdateOverlayButton();
                });
            popup.ShowDialogRelativeTo((Button)sender);
        
        }
    }
}
