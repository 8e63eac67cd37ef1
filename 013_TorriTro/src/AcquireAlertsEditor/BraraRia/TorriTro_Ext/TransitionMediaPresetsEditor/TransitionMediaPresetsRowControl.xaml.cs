/*
 * A WPF row for the transition media presets editor, in one of two forms. The first constructor
 * builds a preset row: a row-number cell followed by one cell per group player, each holding a
 * scaled file icon for every output. It adds any output missing from the preset while it builds
 * the icons. The second constructor builds a header row that only shows the player names, and it
 * leaves preset null, which the handlers use to tell the header apart from a preset row. The Drop
 * handler copies media from a dragged cell, file icon or file detail into one icon or into a whole
 * player cell. Delete and move change the preset list and then rebuild the editor through
 * owner.Populate(-1). The mouse handlers work with owner.overDragRow to show where a dragged row
 * will be inserted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using SharedResources;

namespace BraraRia
{
    public partial class CTransitionPresetsRowControl : UserControl
    {
        // Note: this is not a descendant of BaseRowControl
        private CGroup group = null;
        /// <summary>
        /// The editor that owns this row. It rebuilds the rows, edits preset names, clears
        /// selection and tracks the row being dragged.
        /// </summary>
        public TorriTro.TransitionMediaPresetsEditor owner = null;
        /// <summary>
        /// Null for the header row. Every handler that would change a preset checks this field
        /// first.
        /// </summary>
        public CTransitionPresetsPreset preset = null;
        /// <summary>
        /// Sets the row's background colour. Only row 0 updates the insert-line side while the
        /// mouse moves.
        /// </summary>
        public int lineNumber;

        public CTransitionPresetsRowControl(TorriTro.TransitionMediaPresetsEditor _owner, int _lineNumber, CTransitionPresetsPreset _preset, CGroup _group)
        {
            InitializeComponent();
            owner = _owner;
            group = _group;
            preset = _preset;
            lineNumber = _lineNumber;
            // The row takes the group's configured row height, but never less than MinHeight.
            Height = Math.Max(MinHeight, group.cmsRowHeight);

            rctInsert.Visibility = Visibility.Collapsed;
            rctInsert.Fill = CThemes.getInsertColour();
            Background = CThemes.getRowColour(lineNumber);

            tbName.Text = preset.name;

            //  Ref No
            CTransitionPresetsCellControl cell = new CTransitionPresetsCellControl(this);
            cell.Width = CConfigs.rowNumberCellWidth;
            cell.Height = Height;
            cell.border.BorderThickness = new Thickness(0, 0, 1, 0);
            panelCell.Children.Add(cell);
            cell.border.AllowDrop = false;
            cell.canDrag = false;
            // Marks the first cell as the row-number cell. It cannot be dragged and does not
            // accept drops.
            cell.isRowIndexCell = true;

            foreach (CGroupPlayer groupPlayer in group)
            {
                // Output cell, main and backup
                CTransitionPresetsCellControl outputCell = new CTransitionPresetsCellControl(this, preset.GetPlayer(groupPlayer.id));
                outputCell.Width = groupPlayer.cmsColWidth;
                outputCell.Height = Height;
                outputCell.border.BorderThickness = new Thickness(0, 0, 1, 0);
                panelCell.Children.Add(outputCell);
                outputCell.AllowDrop = true;
                outputCell.Drop += Drop;

                int gap = 10;
                double h = outputCell.Height;
                // Scale factor for the icons. The cell width, minus one gap per output plus one
                // extra gap, is divided by TotalOutputWidth(1). For example, a 300-wide cell with
                // two outputs and a gap of 10 gives a numerator of 300 - (10 + 20) = 270.
                double ratio = (outputCell.Width - (gap + (groupPlayer.Count * gap))) / groupPlayer.TotalOutputWidth(1);
                // If the scaled outputs would be taller than the cell minus a gap above and below,
                // the ratio is recomputed from the height so the icons fit vertically.
                if (groupPlayer.MaxOutputHeight(ratio) > h-gap*2)
                    ratio = (h-gap*2)/ groupPlayer.MaxOutputHeight(1);
                // Starting x centres the row of icons: the cell width, minus the gaps between
                // icons and minus the scaled total width, halved. For example, 300 - 10 - 240 =
                // 50, halved, starts at 25.
                double x = (outputCell.Width - ((groupPlayer.Count-1)*gap) - groupPlayer.TotalOutputWidth(ratio)) / 2;
                foreach (CGroupOutput groupOutput in groupPlayer)
                {
                    string dropHere = CConfigs.DropMediaHere;
                    // An output that the preset lacks is created with the drop-here placeholder
                    // and added to the player. Building the row therefore changes the preset.
                    CTransitionPresetsOutput tpOutput = preset.GetOutput(groupPlayer.id, groupOutput.name);
                    if (tpOutput == null)
                    {
                        CTransitionPresetsPlayer player = preset.GetPlayer(groupPlayer.id);
                        if (player != null)
                        {
                            tpOutput = new CTransitionPresetsOutput(groupOutput, dropHere);
                            player.Add(tpOutput);
                        }
                    }
                    if (tpOutput != null)
                    {
                        // An output with a stored filename shows the file from the project media
                        // folder. Otherwise the icon shows the placeholder.
                        if (!string.IsNullOrEmpty(tpOutput.filename)) dropHere = CConfigs.projectMediaDir + tpOutput.filename;
                    }
                    FileIcon fi = AddFileIcon(x, ratio, gap, outputCell, dropHere, tpOutput, groupOutput);
                    // Moves x past this icon, using its width truncated to whole units, plus one
                    // gap.
                    x += (int)fi.Width + gap;
                }
            }
        }

        /// <summary>
        /// Header row: the action buttons and name are hidden, and each player cell shows the
        /// player's name instead of icons.
        /// </summary>
        public CTransitionPresetsRowControl(TorriTro.TransitionMediaPresetsEditor _owner, CGroup group, double height)
        {
            InitializeComponent();
            MinHeight = height;
            Height = height;
            rctInsert.Visibility = Visibility.Collapsed;
            owner = _owner;
            preset = null;

            btnEdit.Visibility = Visibility.Collapsed;
            btnDelete.Visibility = Visibility.Collapsed;
            btnUp.Visibility = Visibility.Collapsed;
            btnDown.Visibility = Visibility.Collapsed;
            tbName.Visibility = Visibility.Collapsed;

            //  Ref No
            CTransitionPresetsCellControl cell = new CTransitionPresetsCellControl(this);
            cell.Width = CConfigs.rowNumberCellWidth;
            cell.Height = height;
            cell.border.BorderThickness = new Thickness(0, 0, 1, 0);
            panelCell.Children.Add(cell);
            cell.border.AllowDrop = false;
            cell.canDrag = false;

            foreach (CGroupPlayer groupPlayer in group)
            {
                // Output cell, main and backup
                CTransitionPresetsCellControl outputCell = new CTransitionPresetsCellControl(this);
                outputCell.Width = groupPlayer.cmsColWidth;
                outputCell.Height = height;
                outputCell.border.BorderThickness = new Thickness(0, 0, 1, 0);
                panelCell.Children.Add(outputCell);

                TextBlock tb = new TextBlock();
                tb.Style = FindResource("TextBlockNormal") as Style;
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.TextTrimming = TextTrimming.WordEllipsis;
                tb.FontSize = 11;
                // Centres the text vertically. The line height is rounded up from font size times
                // line spacing, and half of what remains becomes the top padding. For example, a
                // height of 40 with a line height of 15 gives a padding of 12.5.
                double ah = Math.Ceiling(tb.FontSize * tb.FontFamily.LineSpacing);
                tb.LineHeight = height;
                tb.Padding = new Thickness(0, (height - ah) / 2, 0, 0);
                tb.Text = groupPlayer.name;
                // A player with sync set gets the Master label after its name.
                if (groupPlayer.sync) tb.Text += " " + CConfigs.Master; 
                outputCell.border.Child = tb;
                outputCell.border.AllowDrop = false;
                outputCell.canDrag = false;
            }
        }

        public FileIcon AddFileIcon(double x, double ratio, double gap, CTransitionPresetsCellControl rowCell, String fileName, CTransitionPresetsOutput tpOutput, CGroupOutput gOutput)
        {
            // If the output allows any size of media, the icon's allowed size is 0 by 0. Otherwise
            // it is the output's own size.
            FileIcon fi = new FileIcon(rowCell, null, fileName, false, tpOutput, gOutput.allowAnySizeMedia ? 0 : gOutput.width, gOutput.allowAnySizeMedia ? 0 : gOutput.height);
            fi.usage = CConfigs.MediaUsage.muNormal;
            // Icon size is the output size times the ratio, clamped so it is never negative.
            fi.Width = Math.Max(0, gOutput.width * ratio);
            fi.Height = Math.Max(0, gOutput.height * ratio);
            // Centres the icon vertically. For example, a 60-high cell with a 33.75-high icon
            // gives y = 13.125.
            double y = (rowCell.Height - fi.Height) / 2;
            fi.Margin = new Thickness(x, y, 0, 0);
            x += (int)fi.Width + gap;
            fi.AllowDrop = true;
            fi.Drop += Drop;
            rowCell.Outputs.Children.Add(fi);
            // The icon is returned so the caller can move its own x forward. Changing x here has
            // no effect outside this method.
            return fi;
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (preset != null)
            {
                // The preset is removed only after the user confirms. The whole editor is then
                // rebuilt, so this row control is replaced.
                if (HintBox.Show("\""+preset.name+"\"\n\nAre you sure you want to delete this preset?", "Delete Preset", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    preset.parent.Remove(preset);
                    owner.Populate(-1);
                }
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            string newName = preset.name;
            // The new name is applied only when the editor's name dialog returns true.
            if (owner.EditPresetName(preset.parent, ref newName))
            {
                preset.name = newName;
                tbName.Text = preset.name;
            }
        }

        // Drag drop support
        private void Drop(object sender, DragEventArgs e)
        {
            // Are we dropping an external file?
            if (e.Data.GetData(DataFormats.FileDrop) != null)
            {
                // Files dropped from outside the application are marked handled and otherwise
                // ignored.
                e.Handled = true;
                return;
            }

            // Check what we're dragging/dropping
            CTransitionPresetsCellControl sourceCell = (CTransitionPresetsCellControl)e.Data.GetData(typeof(CTransitionPresetsCellControl));
            UserControl sourceWidget = null;
            String fileName = "";
            Boolean isWidget = false;
            if (sourceCell == null)
            {
                sourceWidget = (FileIcon)e.Data.GetData(typeof(FileIcon));
                if (sourceWidget != null)
                {
                    fileName = (sourceWidget as FileIcon).fileName;
                    isWidget = (sourceWidget as FileIcon).isWidget;
                }
                else
                {
                    sourceWidget = (FileDetail)e.Data.GetData(typeof(FileDetail));
                    if (sourceWidget != null)
                    {
                        fileName = (sourceWidget as FileDetail).fileName;
                        isWidget = (sourceWidget as FileDetail).isWidget;
                    }
                }
            }

            // Handle widget file names
            if (((sourceWidget != null) && isWidget))
            {
                // A dragged widget is replaced by a new widget config before it is stored.
                fileName = Utils.newWidgetConfig(fileName);
            }

            // Dropping onto a single cell.
            FileIcon targetWidget = sender as FileIcon;
            // Drop onto a single icon that is linked to an output.
            if ((targetWidget != null) && (targetWidget.playerOutput != null))
            {
                e.Handled = true;
                String tempFileName = "";
                if (sourceCell != null)
                {
                    // A whole cell dropped onto one icon is allowed only if both cells have the
                    // same number of outputs.
                    if ((targetWidget.owner is CTransitionPresetsCellControl) &&
                       (sourceCell.Outputs.Children.Count != (targetWidget.owner as CTransitionPresetsCellControl).Outputs.Children.Count))
                    {
                        HintBox.ShowWithDeselectControl("Cell must be the same format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, targetWidget);
                        return;
                    }
                    // Takes the file from the source output that has the same name as the target.
                    // If no output matches, nothing is replaced.
                    foreach (FileIcon fi in sourceCell.Outputs.Children)
                    {
                        if (fi.playerOutput.name == targetWidget.playerOutput.name)
                        {
                            tempFileName = fi.fileName;
                        }
                    }
                }
                else if (sourceWidget != null)
                {
                    tempFileName = fileName;
                }
                if (!string.IsNullOrEmpty(tempFileName))
                {
                    // If the icon refuses the file, the handler returns without clearing the
                    // selection.
                    if (!targetWidget.replaceFile(tempFileName)) return;
                }
                // Selection is cleared unless the icon was dropped onto itself.
                if (sourceWidget != targetWidget) owner.ClearAllSelected(null);
            }

            // Dropping onto a complete row
            CTransitionPresetsCellControl outputCell = sender as CTransitionPresetsCellControl;
            // Drop onto a whole player cell. Each output in the cell receives the file at the same
            // position in fileNames.
            if ((outputCell != null) && (outputCell.tpPlayer != null))
            {
                e.Handled = true;
                List<String> fileNames = new List<string>();
                if (sourceCell != null)
                {
                    // Cells must match in output count, because files are paired with outputs by
                    // position.
                    if (sourceCell.Outputs.Children.Count != outputCell.Outputs.Children.Count)
                    {
                        HintBox.ShowWithDeselectControl("Cell must be the same format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, outputCell);
                        return;
                    }
                    foreach (FileIcon fi in sourceCell.Outputs.Children)
                    {
                        fileNames.Add(fi.fileName);
                    }
                }
                else if (sourceWidget != null)
                {
                    // One dragged file is repeated once for each output in the target cell, so the
                    // two lists always match in length.
                    foreach (FileIcon fi in outputCell.Outputs.Children)
                    {
                        fileNames.Add(fileName);
                    }
                }
                if (fileNames.Count > 0)
                {
                    int i = 0;
                    int actionCount = 0;
                    int mediaCount = 0;
                    // Counts outputs that already hold the incoming file, and outputs that hold
                    // real media rather than being empty or a placeholder.
                    foreach (FileIcon fi in outputCell.Outputs.Children)
                    {
                        if (fi.fileName == fileNames[i])
                            actionCount++;
                        else if (!string.IsNullOrEmpty(fi.fileName) && (fi.fileName != CConfigs.DropMediaHere && fi.fileName != CConfigs.DropTransitionMediaHere))
                            mediaCount++;
                        i++;
                    }
                    // Nothing changes if every output already has its incoming file.
                    if (fileNames.Count == actionCount) return;

                    // The user is asked to confirm only when real media would be overwritten.
                    if ((mediaCount > 0) && HintBox.ShowWithDeselectControl("Replace all of the existing transition media?", "Replace Transition Media", MessageBoxButton.YesNo, MessageBoxImage.Question, outputCell) != MessageBoxResult.Yes) return;

                    i = 0;
                    int fileCount = 0;
                    string formatName = "";
                    foreach (FileIcon fi in outputCell.Outputs.Children)
                    {
                        // Each file is checked against that output's allowed size and types. A
                        // file that fails leaves its output unchanged and is counted. formatName
                        // is filled in by the check and is used in the message.
                        if (Utils.CheckFileDimsAndType(fileNames[i], fi.allowedMediaSize.Width, fi.allowedMediaSize.Height, fi.allowedTypes, ref formatName))
                        {
                            String fn = Utils.baseFilename(fileNames[i]);
                            // Transition outputs store the base name as the transition filename.
                            // Other outputs replace their file.
                            if (fi.usage == CConfigs.MediaUsage.muTransition)
                            {
                                fi.playerOutput.playerTransitionFilename = fn;
                            }
                            else
                            {
                                fi.playerOutput.replaceFile(fn);
                            }
                            fi.SetIcon(null, fileNames[i], false);
                        }
                        else
                            fileCount++;
                        i++;
                    }
                    // One combined warning is shown for all the outputs that were rejected.
                    if (fileCount > 0) HintBox.ShowWithDeselectControl("Media is not the correct " + formatName + " for one or more of the "+Strings.OutputsL + ".", "Error", MessageBoxButton.OK, MessageBoxImage.Error, outputCell);
                }
            }
        }

        // Move row up
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (preset != null)
            {
                // Passing true moves the preset up. The editor is then rebuilt so the row order
                // matches.
                preset.parent.MovePreset(preset, true);
                owner.Populate(-1);
            }
        }

        // Move row down
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (preset != null)
            {
                preset.parent.MovePreset(preset, false);
                owner.Populate(-1);
            }
        }

        private void UserControl_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Only the header row marks the request handled.
            e.Handled = (preset == null);

            // handled = true will disable left to right scrollbar scrollint to far right
        }
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (preset != null)
            {
                // Reacts only while the move-row cursor is showing, which means a row drag is in
                // progress. It reports this row to the editor as the drop target and shows the
                // insert line.
                if (Mouse.OverrideCursor == CConfigs.MoveRowCursor)
                {
                    if ((preset == null) && (owner.scrollRows.VerticalOffset > 0)) return;
                    owner.overDragRow(this);
                    rctInsert.Visibility = Visibility.Visible;
                }
            }
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (preset != null)
            {
                if (Mouse.OverrideCursor == CConfigs.MoveRowCursor)
                {
                    owner.overDragRow(null);
                    rctInsert.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (lineNumber == 0)
            {
                if (preset != null)
                {
                    if (Mouse.OverrideCursor == CConfigs.MoveRowCursor)
                    {
                        // The line goes to the top when the pointer is in the upper half of the
                        // row. For example, with a height of 40 and Y at 15 it goes to the top.
                        // isInsertAbove reads this choice.
                        rctInsert.VerticalAlignment = (Mouse.GetPosition(this).Y < (Height / 2) ? VerticalAlignment.Top : VerticalAlignment.Bottom);
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the insert line. When showing it, the line's side is updated by the same
        /// rule as the mouse-move handler.
        /// </summary>
        public void showInsertLine(bool show)
        {
            rctInsert.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                if (lineNumber == 0)
                {
                    if (preset != null)
                    {
                        if (Mouse.OverrideCursor == CConfigs.MoveRowCursor)
                        {
                            rctInsert.VerticalAlignment = (Mouse.GetPosition(this).Y < (Height / 2) ? VerticalAlignment.Top : VerticalAlignment.Bottom);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the insert line is at the top, meaning a dropped row goes above this one.
        /// </summary>
        public bool isInsertAbove()
        {
            return rctInsert.VerticalAlignment == VerticalAlignment.Top;
        }
    }
}
