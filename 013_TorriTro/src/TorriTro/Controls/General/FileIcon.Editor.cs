// =====================================================================================================
// Name: FileIcon.Editor.cs
// Desc: The Advanced Editor's part of the shared FileIcon (007_TransparentVideo/src/Shared/Controls/
//       FileIcon.xaml.cs, built by MediaSelector.targets): an icon showing an output's media in a
//       playlist cell or a transition preset cell. It keeps the output, its allowed media size and types
//       and the media's use (main or transition), replaces the media, and handles the mouse in the cells
//       (hover, select, drag, edit a widget's config). Taken from the editor's own copy,
//       TorriTro/Controls/General/FileIcon.xaml.cs, which stays out of the build.
// =====================================================================================================

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SharedResources;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using TorriTro.Controls.Playlist;

namespace BraraRia.Controls.General
{
    public partial class FileIcon
    {
        /// <summary>
        /// The output whose media this icon shows. When it is null, SetIconEditor and OnCellMouse
        /// return at once, so the icon gets none of the cell look, tool tip or mouse handling
        /// below.
        /// </summary>
        public COutputBase playerOutput;
        /// <summary>
        /// When either side is zero or less, the tool tip reads "Allowed size: Any". replaceFile
        /// passes both sides to Utils.CheckFileDimsAndType.
        /// </summary>
        public System.Windows.Size allowedMediaSize;
        /// <summary>
        /// Passed unchanged to Utils.CheckFileDimsAndType in replaceFile; the constructor's default
        /// is 0.
        /// </summary>
        public ushort allowedTypes;
        /// <summary>
        /// Decides whether replaceFile and EditWidgetConfig write a transition filename or the main
        /// filename, and whether prompts say "Transition Media" or "Media".
        /// </summary>
        public CConfigs.MediaUsage usage = CConfigs.MediaUsage.muNormal;

        /// <summary>
        /// The code branches on this object's type. A FileList skips all cell mouse handling and
        /// gets no background. A PlaylistCellControl adds selection, widget editing and row
        /// updates. A CTransitionPresetsCellControl only gets highlighting and media replacement.
        /// </summary>
        public object owner => _owner;

        /// <summary>
        /// MouseMove starts a drag only when this is true and a press has armed _startDragOnMove.
        /// </summary>
        public bool canDrag
        {
            get { return _dragEnabled; }
            set { _dragEnabled = value; }
        }

        public FileIcon(object cellOwner, string source, string _fileName, bool _isDirectory, COutputBase _playerOutput, double allowedMediaWidth, double allowedMediaHeight, ushort _allowedTypes = 0)
        {
            InitializeComponent();
            // Lets the icon itself receive drops.
            AllowDrop = true;
            allowedMediaSize.Width = allowedMediaWidth;
            allowedMediaSize.Height = allowedMediaHeight;
            playerOutput = _playerOutput;
            _owner = cellOwner;
            allowedTypes = _allowedTypes;
            SetIcon(source, _fileName, _isDirectory);

            // Inside a FileList the background stays null so the list shows through. Elsewhere it
            // starts as the theme's window colour, the same colour MouseLeave restores for an
            // unselected icon.
            Background = owner is FileList ? null : CThemes.getWindowColour();
        }

        // =================================================================================================
        //! An output's icon: its name and allowed size as tool tip, MISSING when its media is not there.
        // =================================================================================================
        partial void SetIconEditor(string source)
        {
            if (playerOutput == null)
            {
                return;
            }
            border.BorderBrush = CThemes.getLineColour();
            // MISSING shows only for a non-directory whose file is not on disk, that has no
            // source, and that is neither drop placeholder. A deleted file with source null shows
            // it; the same file with a non-null source does not.
            lblMissing.Visibility = (!isDirectory && !File.Exists(fileName) && source == null && fileName != CConfigs.DropMediaHere && fileName != CConfigs.DropTransitionMediaHere) ? Visibility.Visible : Visibility.Hidden;

            // Stays true for widget configs and widgets, so lblOutput stays hidden for them
            // further down.
            bool isMediaName = true;
            if (isWidgetConfig)
            {
                // The display name comes from widgetFromConfig with true. When that is empty, the
                // false variant is used instead.
                string widgetName = Utils.widgetFromConfig(fileName, true);
                lblName.Text = string.IsNullOrEmpty(widgetName) ? Utils.widgetFromConfig(fileName, false) : widgetName;
            }
            else if (!isWidget)
            {
                // Placeholder text gets no MISSING suffix. For placeholders, isMediaName turns
                // false, which later shows the output's name in lblOutput.
                isMediaName = (lblName.Text != CConfigs.DropMediaHere && lblName.Text != CConfigs.DropTransitionMediaHere);
                if (isMediaName && !File.Exists(fileName))
                {
                    // The suffix becomes part of lblName.Text, so the tool tip's media line
                    // carries it too.
                    lblName.Text += " (MISSING)";
                }
            }

            string toolTip = "Name: " + playerOutput.name + "\n";
            // Both sides must be positive. For example, 1920 x 0 gives "Any".
            if (allowedMediaSize.Width > 0 && allowedMediaSize.Height > 0)
            {
                toolTip += "Allowed size: " + allowedMediaSize.Width.ToString() + " x " + allowedMediaSize.Height.ToString() + "\n";
            }
            else
            {
                toolTip += "Allowed size: Any\n";
            }
            // Only the DropMediaHere placeholder loses the "Media: " prefix;
            // DropTransitionMediaHere keeps it.
            toolTip += ((lblName.Text == CConfigs.DropMediaHere) ? "" : "Media: ") + lblName.Text;
            ToolTip = new TextBlock { Text = toolTip, TextAlignment = TextAlignment.Left };
            ToolTipService.SetIsEnabled(this, true);
            ToolTipService.SetShowDuration(this, 5000);

            imgIcon.Margin = new Thickness(0, 0, 0, 0);
            lblMissing.Margin = new Thickness(0, 0, 0, 0);
            lblOutputAccessText.Text = playerOutput.name;
            // Only placeholders show the output name, and lblName is always hidden. After this the
            // media name appears only in the tool tip.
            lblOutput.Visibility = isMediaName ? Visibility.Hidden : Visibility.Visible;
            lblName.Visibility = Visibility.Hidden;
        }

        // =================================================================================================
        //! The mouse on an output's icon in a playlist or transition preset cell.
        // =================================================================================================
        partial void OnCellMouse(string handler, MouseEventArgs e, ref bool handled)
        {
            // This returns without setting handled, so no case below applies to icons without an
            // output or inside a FileList.
            if (playerOutput == null || owner is FileList)
            {
                return;
            }
            // handled is set for every handler string, including ones no case matches.
            handled = true;
            switch (handler)
            {
                case "MouseEnter":
                    border.BorderBrush = CThemes.getFileIconBorderHoverColour();
                    // Registers this icon as the grid's highlighted control for its cell type,
                    // then takes keyboard focus.
                    SetHighlighted(this);
                    Focus();
                    break;
                case "MouseLeave":
                    // Leaving replaces the hover border with the selected or the plain colours,
                    // and clears the grid's highlight.
                    if (_selected)
                    {
                        border.BorderBrush = CThemes.getFileIconBorderSelectedColour();
                        Background = CThemes.getFileIconSelectedColour();
                    }
                    else
                    {
                        border.BorderBrush = CThemes.getLineColour();
                        Background = CThemes.getWindowColour();
                    }
                    SetHighlighted(null);
                    break;
                case "MouseMove":
                    // A drag starts at most once per press. MouseDown arms _startDragOnMove, the
                    // first move with the left button held starts the drag, and the flag is
                    // cleared after DoDragDrop returns. MouseUp also clears it. Directories are
                    // never dragged. The icon itself is the drag data.
                    if (_startDragOnMove && _dragEnabled && !isDirectory && e.LeftButton == MouseButtonState.Pressed)
                    {
                        DragDrop.DoDragDrop(this, this, DragDropEffects.Copy);
                        _startDragOnMove = false;
                    }
                    break;
                case "MouseDoubleClick":
                    // Widget configs open the config editor, plain media is previewed, and a
                    // widget that is not a config does nothing.
                    if (isWidgetConfig)
                    {
                        EditWidgetConfig();
                    }
                    else if (!isWidget)
                    {
                        Utils.PreviewMedia(fileName);
                    }
                    break;
                case "MouseDown":
                    // A press soon after a double click is ignored entirely: no selection, no drag
                    // armed, and e.Handled is left as it was. If DoubleClickWindowMs were 300, a
                    // press 200 ms after LastDoubleClickTime would be dropped.
                    if ((System.DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
                    {
                        return;
                    }
                    if (owner is PlaylistCellControl cell)
                    {
                        // Other selections are cleared only when this icon was not already
                        // selected. In both cases the grid's selectedControl becomes this icon.
                        if (!_selected)
                        {
                            cell.owner.owner.ClearAllSelected(this);
                        }
                        cell.owner.owner.selectedControl = this;
                        _selected = true;
                        Background = CThemes.getFileIconSelectedColour();
                        border.BorderBrush = CThemes.getFileIconBorderSelectedColour();
                    }
                    // A drag is armed for every owner that reaches this point, including
                    // transition preset cells, which are never marked selected.
                    _startDragOnMove = true;
                    // Marking the event handled stops the press from reaching other handlers
                    // further along its route.
                    e.Handled = true;
                    break;
                case "MouseUp":
                    _startDragOnMove = false;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Tells the playlist or preset grid which icon is under the mouse; null clears it. For any
        /// other owner type this does nothing.
        /// </summary>
        private void SetHighlighted(UserControl control)
        {
            if (owner is PlaylistCellControl cell)
            {
                cell.owner.owner.highlightedControl = control;
            }
            if (owner is CTransitionPresetsCellControl presetCell)
            {
                presetCell.owner.owner.highlightedControl = control;
            }
        }

        // A widget used by several outputs is edited for all of them, or copied for this one
        private void EditWidgetConfig()
        {
            // Nothing happens when the config names no widget or when the icon is not in a
            // playlist cell.
            if (string.IsNullOrEmpty(Utils.widgetFromConfig(fileName, false)) || !(owner is PlaylistCellControl cell))
            {
                return;
            }
            bool doEdit = true;
            // When another output uses the same config file, the user chooses. Yes edits the
            // shared file for all outputs. No copies the widget into a new config for this output
            // only. Cancel, or closing the box, leaves doEdit false and edits nothing.
            if (cell.owner.owner.playlistGroups.isWidgetConfigFileUsedElswhere(fileName, (COutput)playerOutput))
            {
                doEdit = false;
                MessageBoxResult rslt = HintBox.ShowWithDeselectControl("This widget is used in multiple " + Strings.OutputsL + ".\r\nWould you like to edit settings for all, or just this instance?", "Edit Widget", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, this, "", "All " + Strings.Outputs, "  This " + Strings.Output + " Only  ");
                if (rslt == MessageBoxResult.Yes)
                {
                    doEdit = true;
                }
                else if (rslt == MessageBoxResult.No)
                {
                    // The path is the widgets repository, then the widget name, then the widget
                    // extension. A new config is created from it, and fileName points at that new
                    // config from here on.
                    string widgetPath = CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName, false) + Utils.widgetExt;
                    fileName = Utils.newWidgetConfig(widgetPath);
                    // This uses the same split as replaceFile: transition media goes to the
                    // row-level field when the row has no player id, otherwise to the player-level
                    // field. Main media goes to filename. Each stores only the base filename.
                    if (usage == CConfigs.MediaUsage.muTransition)
                    {
                        if (string.IsNullOrEmpty(cell.owner.playerId))
                        {
                            playerOutput.rowTransitionFilename = Utils.baseFilename(fileName);
                        }
                        else
                        {
                            playerOutput.playerTransitionFilename = Utils.baseFilename(fileName);
                        }
                    }
                    else
                    {
                        playerOutput.filename = Utils.baseFilename(fileName);
                    }
                    doEdit = true;
                }
            }
            if (doEdit)
            {
                // After a No answer, this edits the new copy rather than the shared config.
                cell.owner.owner.editWidgetConfig(fileName, false, cell.owner.owner.owner.GetWindowHandle());
            }
        }

        // =================================================================================================
        //! Puts new media on the output, when it is of the allowed size and type (after asking, when it
        //! replaces media).
        // =================================================================================================
        public bool replaceFile(string newFileName)
        {
            // The same file returns false without any check or prompt.
            if (fileName == newFileName)
            {
                return false;
            }

            string desc = "";
            // The check fills desc, which the error message below uses to say what did not fit.
            if (Utils.CheckFileDimsAndType(newFileName, allowedMediaSize.Width, allowedMediaSize.Height, allowedTypes, ref desc))
            {
                // The user is asked only when real media is replaced. An empty name or a
                // placeholder is replaced without asking. Any answer other than Yes returns false
                // with nothing changed.
                if (!string.IsNullOrEmpty(fileName) && fileName != CConfigs.DropMediaHere && fileName != CConfigs.DropTransitionMediaHere)
                {
                    string media = usage == CConfigs.MediaUsage.muTransition ? "Transition Media" : "Media";
                    MessageBoxResult result = HintBox.ShowWithDeselectControl("Replace the existing " + media.ToLower() + "?", "Replace " + media, MessageBoxButton.YesNo, MessageBoxImage.Question, this);
                    if (result != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }

                // The output stores the base filename, while the icon keeps the full path
                // newFileName.
                string filename = Utils.baseFilename(newFileName);
                if (owner is PlaylistCellControl cell)
                {
                    PlaylistRowControl row = cell.owner;
                    // Transition media goes to the row-level field when the row has no player id,
                    // otherwise to the player-level field. Main media goes through the output's
                    // replaceFile.
                    if (usage == CConfigs.MediaUsage.muTransition)
                    {
                        if (string.IsNullOrEmpty(row.playerId))
                        {
                            playerOutput.rowTransitionFilename = filename;
                        }
                        else
                        {
                            playerOutput.playerTransitionFilename = filename;
                        }
                    }
                    else
                    {
                        playerOutput.replaceFile(filename);
                    }
                    // The row takes its name from the new file only if the row name is empty. The
                    // summary is redrawn only when that happened.
                    if (row.playlistRow.setNameFromFileIfEmpty(newFileName, row.playerId))
                    {
                        row.updateSummary();
                    }
                }
                // In a transition preset cell the media always goes through the output's
                // replaceFile, whatever usage says.
                if (owner is CTransitionPresetsCellControl)
                {
                    playerOutput.replaceFile(filename);
                }

                // The icon is redrawn for the full path, with no source and as a file. For owners
                // of any other type, only the icon changes and the output does not.
                SetIcon(null, newFileName, false);
            }
            else
            {
                // For transition usage the message ends in " transition."; otherwise it ends in
                // ".".
                string media = usage == CConfigs.MediaUsage.muTransition ? " transition." : ".";
                HintBox.ShowWithDeselectControl("Media is not the correct " + desc + " for this " + Strings.OutputL + media, "Error", MessageBoxButton.OK, MessageBoxImage.Error, this);
                return false;
            }

            // true means the media passed the check and any confirmation, and the icon now shows
            // it.
            return true;
        }
    }
}
