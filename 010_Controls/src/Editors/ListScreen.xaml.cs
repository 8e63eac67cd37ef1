/*
 * Shows groups as rows of cells and lets the user reorder groups and players by dragging. Populate
 * throws away every row and rebuilds from data, recording each new cell in cells; refresh, theme
 * changes and live-preview updates walk that list. Initialize must run before Populate because it
 * sets data and the two context menus. A drag starts when a cell calls startDragGroup or
 * startDragPlayer, the hovered cell is reported through setDraggedGroupDst or setDraggedPlayerDst,
 * and the mouse-up handler applies the move to data, clears drag state and rebuilds the list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls;
using ZenmeLio.Data;
using static BraraRia.Configuration.CConfigs;

namespace ZenmeLio.Editors
{
    /// <summary>
    /// The group list: a row for each group, its group cell, a cell for each player and one that adds a
    /// player; the last row's cell adds a group. Groups and players are dragged to move them.
    /// </summary>
    public partial class ListScreen : UserControl
    {
        public MainWindow owner;
        public CData data;
        /// <summary>
        /// Cleared only when Populate is called with true, so adding or moving items keeps whatever
        /// is marked for copying.
        /// </summary>
        public CConfigs.ToCopy toCopy = new CConfigs.ToCopy();
        /// <summary>
        /// Set by startDragGroup and startDragPlayer; null whenever no drag of that kind is in
        /// progress.
        /// </summary>
        public ListCellControl draggedGroupSrc;
        public ListCellControl draggedPlayerSrc;
        private ListCellControl draggedGroupDst;
        private ListCellControl draggedPlayerDst;
        /// <summary>
        /// Holds every cell created since the last Populate, in row order, including the add-player
        /// and add-group cells.
        /// </summary>
        private List<ListCellControl> cells = new List<ListCellControl>();
        private CContextMenu groupMenu;
        private CContextMenu playerMenu;

        public ListScreen()
        {
            InitializeComponent();
        }

        public void Initialize(MainWindow _owner, CData _data)
        {
            owner = _owner;
            data = _data;
            groupMenu = new CContextMenu(this, ContextMenuType.cmtGroupCell);
            playerMenu = new CContextMenu(this, ContextMenuType.cmtPlayerCell);
            Populate(true);
        }

        /// <summary>
        /// Initialize passes true; addGroup, addPlayer and a completed move pass false so the copy
        /// selection survives the rebuild.
        /// </summary>
        public void Populate(bool clearCopy)
        {
            if (clearCopy)
            {
                toCopy.clear();
            }

            // Both are cleared together so cells never refers to controls no longer on screen.
            panelRows.Children.Clear();
            cells.Clear();

            // Row index passed to each cell; with three groups the rows get 0, 1 and 2 and the
            // add-group row gets 3.
            int lineNumber = 0;
            foreach (CGroupData group in data)
            {
                GrouplistRowControl row = new GrouplistRowControl(data.cmsGroupListCellHeight);
                addCell(row, CellStyle.sGroup, lineNumber, group, null, groupMenu);
                foreach (CPlayerData player in group)
                {
                    addCell(row, CellStyle.sPlayer, lineNumber, group, player, playerMenu);
                }
                // The add-player cell has a group but no player, and it uses the player menu.
                addCell(row, CellStyle.sAddPlayer, lineNumber, group, null, playerMenu);
                panelRows.Children.Add(row);
                lineNumber++;
            }

            GrouplistRowControl lastRow = new GrouplistRowControl(data.cmsGroupListCellHeight);
            // The add-group cell has neither group nor player, so its source.group is null.
            addCell(lastRow, CellStyle.sAddGroup, lineNumber, null, null, groupMenu);
            panelRows.Children.Add(lastRow);
        }

        private void addCell(GrouplistRowControl row, CellStyle style, int lineNumber, CGroupData group, CPlayerData player, ContextMenu menu)
        {
            ListCellControl cell = new ListCellControl(this, style, lineNumber, group, player, data.cmsGroupListCellWidth, data.cmsGroupListCellHeight);
            cell.ContextMenu = menu;
            row.panel.Children.Add(cell);
            cells.Add(cell);
        }

        public void refresh()
        {
            foreach (ListCellControl cell in cells)
            {
                cell.refresh();
            }
        }

        public void themeChanged()
        {
            foreach (ListCellControl cell in cells)
            {
                cell.refresh();
                cell.showCellInsertLine(false);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it
        /// finishes, so this can be called from a worker thread.
        /// </summary>
        public void updateLivePreviewControls(string group, bool active, bool hasClientErrors, bool isConnecting, bool busy, HashSet<string> errorPlayerIds)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (ListCellControl cell in cells)
                {
                    // Groups are matched by name; the add-group cell, whose group is null, never
                    // matches.
                    bool thisGroup = cell.source.group != null && cell.source.group.name == group;
                    if (cell.isStyle(CellStyle.sGroup))
                    {
                        cell.btnLivePreview.setStatus(thisGroup && active, thisGroup && hasClientErrors, thisGroup && isConnecting, thisGroup && busy, false);
                    }
                    if (cell.isStyle(CellStyle.sPlayer))
                    {
                        // A player is flagged only while its group is active, and a match on
                        // either its main id or its backup id counts.
                        bool error = thisGroup && active && (errorPlayerIds.Contains(cell.source.player.settings.id) || errorPlayerIds.Contains(cell.source.player.settings.backupId));
                        cell.lblLivePreviewError.Content = CConfigs.LivePreviewStatusIconError;
                        cell.lblLivePreviewError.Foreground = CThemes.getAlert2Colour();
                        cell.lblLivePreviewError.Visibility = error ? Visibility.Visible : Visibility.Hidden;
                    }
                }
            });
        }

        /// <summary>
        /// The list is rebuilt only when data reports that a group was actually added.
        /// </summary>
        public void addGroup()
        {
            if (data.addGroup())
            {
                Populate(false);
            }
        }

        public void addPlayer(CGroupData group)
        {
            if (group.addPlayer())
            {
                Populate(false);
            }
        }

        public void startDragGroup(ListCellControl cell)
        {
            draggedGroupSrc = cell;
            draggedGroupDst = null;
        }

        public void startDragPlayer(ListCellControl cell)
        {
            draggedPlayerSrc = cell;
            draggedPlayerDst = null;
        }

        public void setDraggedGroupDst(ListCellControl cell)
        {
            draggedGroupDst = cell;
            // The same drag cursor is used for group drags; it appears only over a cell other than
            // the one being dragged.
            Mouse.OverrideCursor = (cell != null && cell != draggedGroupSrc) ? CConfigs.DragPlayerCursor : null;
        }

        public void setDraggedPlayerDst(ListCellControl cell)
        {
            draggedPlayerDst = cell;
            Mouse.OverrideCursor = (cell != null && cell != draggedPlayerSrc) ? CConfigs.DragPlayerCursor : null;
        }

        public void showRowInsertLines(CGroupData group, bool visible)
        {
            foreach (ListCellControl cell in cells)
            {
                if (cell.source.group == group)
                {
                    // Only valid during a group drag, since draggedGroupSrc is dereferenced; the
                    // dragged group's own row never shows an insert line.
                    cell.showRowInsertLine(visible && group != draggedGroupSrc.source.group);
                }
            }
        }

        /// <summary>
        /// Insert lines and the cursor override are reset only if a drag was in progress, but all
        /// four drag fields are always cleared.
        /// </summary>
        private void endDrag()
        {
            if (draggedGroupSrc != null || draggedPlayerSrc != null)
            {
                foreach (ListCellControl cell in cells)
                {
                    cell.showRowInsertLine(false);
                    cell.showCellInsertLine(false);
                }
                Mouse.OverrideCursor = null;
            }
            draggedGroupSrc = null;
            draggedGroupDst = null;
            draggedPlayerSrc = null;
            draggedPlayerDst = null;
        }

        private void UserControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bool moved = false;
            if (draggedGroupSrc != null && draggedGroupDst != null && draggedGroupDst != draggedGroupSrc)
            {
                moved = data.moveGroup(draggedGroupSrc.source.group, draggedGroupDst.source.group, true);
            }
            // A player drop needs a destination cell holding a player, so dropping on an
            // add-player cell moves nothing.
            if (draggedPlayerSrc != null && draggedPlayerDst != null && draggedPlayerDst != draggedPlayerSrc && draggedPlayerDst.source.player != null)
            {
                moved = draggedPlayerSrc.source.group.movePlayer(draggedPlayerSrc.source.player, draggedPlayerDst.source.player);
            }
            // Drag state is cleared whether or not anything moved, so the next click starts clean.
            endDrag();
            if (moved)
            {
                // The event is marked handled only after a real move, so an ordinary click still
                // reaches the cell underneath.
                e.Handled = true;
                Populate(false);
            }
        }

        /// <summary>
        /// Leaving the control cancels any drag without moving anything.
        /// </summary>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            endDrag();
        }
    }
}
