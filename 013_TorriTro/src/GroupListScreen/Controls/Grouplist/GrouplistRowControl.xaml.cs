/*
 * Manages one row of a group list: the cells held in `panel` and an optional group cell whose
 * background reflects the row's error state. Selection and pending marks are kept in each cell's
 * `style` and `selected` fields. `SelectCell` and `SelectCellPending` set those marks, and
 * `ChangePendingToPendingError` turns pending cells into pending-error cells. `MemCellStyles`
 * copies the current marks back to each cell's group as object ids.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BraraRia;
using BraraRia.Controls;
using TorriTro.Editors;

namespace TorriTro.Controls.Grouplist
{
    /// <summary>
    /// Interaction logic for GrouplistRowControl.xaml
    /// </summary>
    public partial class GrouplistRowControl : UserControl
    {
        public GroupListScreen owner;

        public string groupName = "";

        /// <summary>
        /// May be null, in which case SetGroupCellErrorState does nothing.
        /// </summary>
        public GrouplistCellControl groupCell;

        public GrouplistRowControl(GroupListScreen _owner, float height, string _groupName, GrouplistCellControl _groupCell)
        {
            InitializeComponent();

            this.Height = height;

            this.owner = _owner;
            this.groupName = _groupName;


            this.groupCell = _groupCell;
        }

        /// <summary>
        /// A null or empty id leaves every cell as it is. Otherwise each cell whose objectId
        /// matches becomes selected and every other cell becomes unselected.
        /// </summary>
        public void SelectCell(string objectId)
        {
            if (!String.IsNullOrEmpty(objectId))
            {
                foreach (GrouplistCellControl cell in panel.Children)
                {
                    if (cell.objectId == objectId)
                    {
                        cell.SetStyle(GrouplistCellControl.CellStyle.sSelected, null, null, null);
                        cell.selected = true;
                    }
                    else
                    {
                        cell.SetStyle(GrouplistCellControl.CellStyle.sUnSelected, null, null, null);
                        cell.selected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SelectCell, cells already styled as selected keep that style. For example, with A
        /// selected and B unselected, a pending call for B leaves A selected and makes B pending.
        /// </summary>
        public void SelectCellPending(string objectId)
        {
            if (!String.IsNullOrEmpty(objectId))
            {
                foreach (GrouplistCellControl cell in panel.Children)
                {
                    if (cell.objectId == objectId)
                    {
                        cell.SetStyle(GrouplistCellControl.CellStyle.sPending, null, null, null);
                        cell.selected = true;
                    }
                    else
                    {
                        if (cell.style != GrouplistCellControl.CellStyle.sSelected)
                        {
                            cell.SetStyle(GrouplistCellControl.CellStyle.sUnSelected, null, null, null);
                            cell.selected = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if at least one pending cell was changed. The selected flag on those cells
        /// is not touched.
        /// </summary>
        public bool ChangePendingToPendingError()
        {
            bool found = false;
            foreach (GrouplistCellControl cell in panel.Children)
            {
                if (cell.style == GrouplistCellControl.CellStyle.sPending)
                {
                    cell.SetStyle(GrouplistCellControl.CellStyle.sPendingError, null, null, null);
                    found = true;
                }
            }
            return found;
        }

        public void SetGroupCellErrorState()
        {
            if (groupCell != null)
            {
                // The first cell with its error flag set ends the method with the error colour.
                // Only when no cell has an error does the group cell get the dark row colour.
                foreach (GrouplistCellControl cell in panel.Children)
                {
                    if (cell.error == true)
                    {
                        groupCell.border.Background = BraraRia.CThemes.getRowColourError(groupCell.lineNumber);
                        return;
                    }
                }
                groupCell.border.Background = BraraRia.CThemes.getRowColourDk(groupCell.lineNumber);
            }
        }

        /// <summary>
        /// The three ids are cleared once, on the group of the first cell that has a group, and
        /// then filled from the cell styles. If several cells share a style, the last one in panel
        /// order wins.
        /// </summary>
        public void MemCellStyles()
        {
            bool first = false;
            foreach (GrouplistCellControl cell in panel.Children)
            {
                if (cell.group != null)
                {
                    if (!first)
                    {
                        cell.group.selectedCellId = "";
                        cell.group.pendingCellId = "";
                        cell.group.pendingErrorCellId = "";
                        first = true;
                    }
                    if (cell.style == GrouplistCellControl.CellStyle.sSelected)
                    {
                        cell.group.selectedCellId = cell.objectId;
                    }
                    if (cell.style == GrouplistCellControl.CellStyle.sPending)
                    {
                        cell.group.pendingCellId = cell.objectId;
                    }
                    if (cell.style == GrouplistCellControl.CellStyle.sPendingError)
                    {
                        cell.group.pendingErrorCellId = cell.objectId;
                    }
                }
            }
        }

        /// <summary>
        /// Passes the refresh on to each cell in panel order.
        /// </summary>
        public void RefreshPlayerControls()
        {
            foreach (GrouplistCellControl cell in panel.Children)
            {
                cell.RefreshPlayerControls(); 
            }
        }
    }
}
