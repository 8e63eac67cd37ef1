/*
 * Builds the right-click menu for one kind of editor element and carries out the chosen command.
 * The menu kind passed to the constructor decides which items are created, and each item's Tag
 * holds its MenuItemType. On each open, the menu reads the mouse position and enables or disables
 * items from the placement target, its lock state and the screen's copy buffer (toCopy). A click
 * is routed by menu kind to a handler that resolves the target data and then performs edit, copy,
 * paste, new, delete, bring-to-front or resize. Canvas-based handlers record history and
 * repopulate the screen after each change. Those handlers are public and also accept a Button as
 * sender, using the selected poly and a centred position instead.
 */
using BraraRia.Configuration;
using BraraRia.Dialogues;
using ZenmeLio.Controls;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Data;
using ZenmeLio.Dialogues;
using ZenmeLio.Editors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharedResources;
using Polygons = ZenmeLio.Controls.Polygons;

namespace ZenmeLio
{
    /// <summary>
    /// Class that takes care of right mouse menus
    /// </summary>
    public class CContextMenu: ContextMenu
    {

        /// <summary>
        /// Replaced in the constructor, so the default set here is never used for building or
        /// dispatch. It selects both the items built and the handler that clicks are routed to.
        /// </summary>
        private ContextMenuType menuType = new ContextMenuType();
        /// <summary>
        /// Canvas-based handlers cast this to EditorScreen and do nothing further when the cast
        /// fails. List-cell handlers reach their screen through the cell instead.
        /// </summary>
        private UserControl editScreen;
        /// <summary>
        /// Shared between OnContextMenuOpening (or the Button path of a handler), which sets it,
        /// and the New/Paste actions, which convert it to a work-canvas position. If no canvas is
        /// found on open, the value from the previous open or button press is kept.
        /// </summary>
        private Point mousePoint;



        /// <summary>
        /// Each if-block matches at most one menu kind, so a menu gets one set of items in a fixed
        /// order. A kind with no matching block gets an empty menu.
        /// </summary>
        public CContextMenu(UserControl _editScreen, ContextMenuType _menuType)
        {
            menuType = _menuType;
            editScreen = _editScreen;

            // List-cell menus offer Edit rather than New; new entries in those lists come from the
            // dedicated "Add" cell styles that the open handler checks for.
            if (menuType == ContextMenuType.cmtGroupCell)
            {
                addMenuItem("Edit group", MenuItemType.mitEdit);
                addMenuItem("Copy group", MenuItemType.mitCopy);
                addMenuItem("Paste group", MenuItemType.mitPaste);
                addMenuItem("Delete group", MenuItemType.mitDelete);
            }

            if (menuType == ContextMenuType.cmtPlayerCell)
            {
                addMenuItem("Edit player", MenuItemType.mitEdit);
                addMenuItem("Copy player", MenuItemType.mitCopy);
                addMenuItem("Paste player", MenuItemType.mitPaste);
                addMenuItem("Delete player", MenuItemType.mitDelete);
            }

            // The item text is built from Strings.OutputL, so the label follows that resource
            // string while the Tag stays mitNew, mitCopy and so on.
            if (menuType == ContextMenuType.cmtOutput)
            {
                addMenuItem("New " + Strings.OutputL, MenuItemType.mitNew);
                addMenuItem("Copy " + Strings.OutputL, MenuItemType.mitCopy);
                addMenuItem("Paste " + Strings.OutputL, MenuItemType.mitPaste);
                addMenuItem("Bring " + Strings.OutputL +" to front", MenuItemType.mitBringToFront);
                addMenuItem("Delete " + Strings.OutputL, MenuItemType.mitDelete);
            }

            if (menuType == ContextMenuType.cmtMonitor)
            {
                addMenuItem("New monitor", MenuItemType.mitNew);
                addMenuItem("Copy monitor", MenuItemType.mitCopy);
                addMenuItem("Paste monitor", MenuItemType.mitPaste);
                addMenuItem("Bring monitor to front", MenuItemType.mitBringToFront);
                addMenuItem("Delete monitor", MenuItemType.mitDelete);
            }

            // Slice source menus have no bring-to-front item. Enabling mitBringToFront for them
            // would find no match in enableMenuItem and change nothing.
            if (menuType == ContextMenuType.cmtSliceSource)
            {
                addMenuItem("New slice", MenuItemType.mitNew);
                addMenuItem("Copy slice", MenuItemType.mitCopy);
                addMenuItem("Paste slice", MenuItemType.mitPaste);
                addMenuItem("Delete slice", MenuItemType.mitDelete);
            }

            // Only slice group menus add mitResize, which sets the destination size to the source
            // size in sliceGroupMenuItemClick.
            if (menuType == ContextMenuType.cmtSliceGroup)
            {
                addMenuItem("New slice", MenuItemType.mitNew);
                addMenuItem("Copy slice", MenuItemType.mitCopy);
                addMenuItem("Paste slice", MenuItemType.mitPaste);
                addMenuItem("Bring slice to front", MenuItemType.mitBringToFront);
                addMenuItem("Match size to ‘from’", MenuItemType.mitResize);
                addMenuItem("Delete slice", MenuItemType.mitDelete);
            }

            if (menuType == ContextMenuType.cmtOverlayCell)
            {
                addMenuItem("Edit overlay", MenuItemType.mitEdit);
                addMenuItem("Copy overlay", MenuItemType.mitCopy);
                addMenuItem("Paste overlay", MenuItemType.mitPaste);
                addMenuItem("Delete overlay", MenuItemType.mitDelete);
            }

            if (menuType == ContextMenuType.cmtOverlayMedia)
            {
                addMenuItem("New media", MenuItemType.mitNew);
                addMenuItem("Copy media", MenuItemType.mitCopy);
                addMenuItem("Paste media", MenuItemType.mitPaste);
                addMenuItem("Bring media to front", MenuItemType.mitBringToFront);
                addMenuItem("Delete media", MenuItemType.mitDelete);
            }

            // Item states are set on each Opened event and never in the constructor, so enabled
            // states always reflect the current target and copy buffer.
            this.Opened += new RoutedEventHandler(OnContextMenuOpening);
        }

        /// <summary>
        /// Add an item to the menu
        /// </summary>
        private void addMenuItem(string text, MenuItemType menuItemType)
        {
            // Every item shares one Click handler. The Tag, not the Header text, identifies the
            // command, so labels can change without affecting dispatch.
            MenuItem menuItem = new MenuItem();
            menuItem.Header = text;
            // Code elsewhere casts Tag back to MenuItemType, so every item in this menu must be
            // added through this method.
            menuItem.Tag = menuItemType;
            // All clicks go to contextMenuItemClick, which routes by the menu's kind.
            menuItem.Click += contextMenuItemClick;
            this.Items.Add(menuItem);
        }

        /// <summary>
        /// Enable/Disable an item
        /// </summary>
        private void enableMenuItem(MenuItemType menuItemType, bool enabled)
        {
            // Visits every item and sets IsEnabled on each one whose Tag matches. Items with other
            // tags are left as they were, and a type with no item changes nothing.
            foreach(MenuItem menuItem in this.Items)
            {
                // Casts every entry to MenuItem with a MenuItemType Tag; a separator or any other
                // item type in Items would make this cast throw.
                if((MenuItemType) menuItem.Tag == menuItemType)
                {
                    menuItem.IsEnabled = enabled;
                }
            }
        }

        /// <summary>
        /// When the menu opens, enable/disable items as necessary
        /// </summary>
        private void OnContextMenuOpening(object sender, RoutedEventArgs e)
        {
            // Two jobs: capture the mouse position relative to the owning canvas, then set item
            // states for the menu kind. When the target is a canvas or a poly, the position is
            // taken at open time. It is therefore the point where a later New or Paste places its
            // item, not the point of the click.
            Canvas canvas = null;

            // Resolves the canvas either from the target itself (right-click on empty space) or
            // from the parent of a rectangular or freeform poly.
            if(((ContextMenu)sender).PlacementTarget is Canvas)
            {
                canvas = ((ContextMenu)sender).PlacementTarget as Canvas;
            }
            else if (((ContextMenu)sender).PlacementTarget is Polygons.BasePoly)
            {
                Polygons.BasePoly poly = ((ContextMenu)sender).PlacementTarget as Polygons.BasePoly;
                if(poly != null)
                {
                    // A poly's position is still measured against its parent canvas, so pasting
                    // onto an existing item lands at the mouse and not relative to the poly.
                    canvas = poly.parent;
                }
            }
            else if (((ContextMenu)sender).PlacementTarget is Polygons.BaseFreeformPoly)
            {
                Polygons.BaseFreeformPoly poly = ((ContextMenu)sender).PlacementTarget as Polygons.BaseFreeformPoly;
                if(poly != null)
                {
                    canvas = poly.parent;
                }
            }


            // Without a canvas (for example on a list cell) mousePoint is not updated; the
            // list-cell handlers do not read it.
            if(canvas != null)
            {
                mousePoint = Mouse.GetPosition(canvas);
            }


            // The Add Group cell can only receive a paste. Edit, copy and delete are disabled on
            // it, and each follows the same style test.
            if (menuType == ContextMenuType.cmtGroupCell)
            {
                ListCellControl? cell = ((ContextMenu)sender).PlacementTarget as ListCellControl;
                if (cell != null)
                {
                    //Not allowed to copy/delete Add Group cell

                    enableMenuItem(MenuItemType.mitEdit, !cell.isStyle(CConfigs.CellStyle.sAddGroup));
                    enableMenuItem(MenuItemType.mitCopy, !cell.isStyle(CConfigs.CellStyle.sAddGroup));
                    // Paste depends only on whether the screen's buffer holds group data, not on
                    // the cell's style. A paste on the Add Group cell is therefore allowed.
                    enableMenuItem(MenuItemType.mitPaste, cell.parentScreen.toCopy.groupData != null);
                    enableMenuItem(MenuItemType.mitDelete, !cell.isStyle(CConfigs.CellStyle.sAddGroup));
                }
            }
            if (menuType == ContextMenuType.cmtPlayerCell)
            {
                ListCellControl? cell = ((ContextMenu)sender).PlacementTarget as ListCellControl;
                if (cell != null)
                {
                    //Not allowed to copy/delete Add Player cell

                    enableMenuItem(MenuItemType.mitEdit, !cell.isStyle(CConfigs.CellStyle.sAddPlayer));
                    enableMenuItem(MenuItemType.mitCopy, !cell.isStyle(CConfigs.CellStyle.sAddPlayer));
                    enableMenuItem(MenuItemType.mitPaste, cell.parentScreen.toCopy.playerData != null);
                    enableMenuItem(MenuItemType.mitDelete, !cell.isStyle(CConfigs.CellStyle.sAddPlayer));
                }
            }
            // When editScreen is not an EditorScreen, no item states are changed for this kind and
            // they keep their earlier values.
            if (menuType == ContextMenuType.cmtOutput)
            {
                EditorScreen? screen = editScreen as EditorScreen;

                if (screen != null)
                {
                    // A null result here means the menu opened on empty canvas space, so only New
                    // and (if the buffer is filled) Paste remain usable.
                    Polygons.BasePoly? control = ((ContextMenu)sender).PlacementTarget as Polygons.BasePoly;

                    //Always able to add output
                    enableMenuItem(MenuItemType.mitNew, true);

                    //Copy/delete/bring only if over an output
                    enableMenuItem(MenuItemType.mitCopy, control != null);
                    enableMenuItem(MenuItemType.mitPaste, screen.toCopy.outputData != null);
                    // Copy is allowed on a locked output, but bring-to-front and delete need it
                    // unlocked. The output click handler checks the lock again for delete, but not
                    // for bring-to-front.
                    enableMenuItem(MenuItemType.mitBringToFront, control != null && !control.getLocked());
                    enableMenuItem(MenuItemType.mitDelete, control != null && !control.getLocked());
                }
            }
            if (menuType == ContextMenuType.cmtMonitor)
            {
                EditorScreen? screen = editScreen as EditorScreen;

                if (screen != null)
                {
                    Polygons.BasePoly? control = ((ContextMenu)sender).PlacementTarget as Polygons.BasePoly;


                    //Always able to add monitor
                    enableMenuItem(MenuItemType.mitNew, true);

                    //Copy/delete/bring only if over an monitor
                    enableMenuItem(MenuItemType.mitCopy, control != null);
                    enableMenuItem(MenuItemType.mitPaste, screen.toCopy.monitorData != null);
                    enableMenuItem(MenuItemType.mitBringToFront, control != null && !control.getLocked());
                    enableMenuItem(MenuItemType.mitDelete, control != null && !control.getLocked());
                }
            }
            // Same rules as outputs, without a bring-to-front item. Paste reads sliceSourceData
            // from the buffer.
            if (menuType == ContextMenuType.cmtSliceSource)
            {
                EditorScreen? screen = editScreen as EditorScreen;

                if (screen != null)
                {
                    Polygons.BasePoly? control = ((ContextMenu)sender).PlacementTarget as Polygons.BasePoly;


                    //Always able to add slice
                    enableMenuItem(MenuItemType.mitNew, true);

                    //Copy/delete only if over a slice
                    enableMenuItem(MenuItemType.mitCopy, control != null);
                    enableMenuItem(MenuItemType.mitPaste, screen.toCopy.sliceSourceData != null);
                    enableMenuItem(MenuItemType.mitDelete, control != null && !control.getLocked());
                }
            }
            // Slice groups can be rectangular (BasePoly) or freeform (BaseFreeformPoly), so the
            // target is taken as a UserControl and classified by the two checks below.
            if (menuType == ContextMenuType.cmtSliceGroup)
            {
                EditorScreen? screen = editScreen as EditorScreen;

                if (screen != null)
                {
                    UserControl? control = ((ContextMenu)sender).PlacementTarget as UserControl;

                    bool isPoly = false;
                    bool isLocked = false;

                    // isPoly marks that the menu opened over a slice and not on empty space;
                    // isLocked comes from whichever poly type matched.
                    if (((ContextMenu)sender).PlacementTarget is Polygons.BasePoly)
                    {
                        isPoly = true;
                        isLocked = (((ContextMenu)sender).PlacementTarget as Polygons.BasePoly).getLocked();
                    }

                    // A separate check because BaseFreeformPoly is handled as its own type here.
                    // If a target matched both checks, this one would set the final lock value.
                    if (((ContextMenu)sender).PlacementTarget is Polygons.BaseFreeformPoly)
                    {
                        isPoly = true;
                        isLocked = (((ContextMenu)sender).PlacementTarget as Polygons.BaseFreeformPoly).getLocked();
                    }

                    //Always able to add slice
                    enableMenuItem(MenuItemType.mitNew, true);

                    //Copy/delete/bring only if over a slice
                    enableMenuItem(MenuItemType.mitCopy, isPoly);
                    enableMenuItem(MenuItemType.mitPaste, screen.toCopy.sliceGroupData != null);
                    // Bring-to-front, resize and delete share one condition: over a slice that is
                    // not locked.
                    enableMenuItem(MenuItemType.mitBringToFront, isPoly && !isLocked);
                    enableMenuItem(MenuItemType.mitResize, isPoly && !isLocked);
                    enableMenuItem(MenuItemType.mitDelete, isPoly && !isLocked);
                }
            }

            // Media follows the output rules. Paste reads overlayMedia from the buffer.
            if (menuType == ContextMenuType.cmtOverlayMedia)
            {
                EditorScreen? screen = editScreen as EditorScreen;

                if (screen != null)
                {
                    Polygons.BasePoly? control = ((ContextMenu)sender).PlacementTarget as Polygons.BasePoly;


                    //Always able to add media
                    enableMenuItem(MenuItemType.mitNew, true);

                    //Copy/delete/bring only if over a media
                    enableMenuItem(MenuItemType.mitCopy, control != null);
                    enableMenuItem(MenuItemType.mitPaste, screen.toCopy.overlayMedia != null);
                    enableMenuItem(MenuItemType.mitBringToFront, control != null && !control.getLocked());
                    enableMenuItem(MenuItemType.mitDelete, control != null && !control.getLocked());
                }
            }
            // The Add Overlay cell can only receive a paste; paste depends only on whether the
            // buffer holds an overlay.
            if (menuType == ContextMenuType.cmtOverlayCell)
            {
                ListCellControl? cell = ((ContextMenu)sender).PlacementTarget as ListCellControl;
                if (cell != null)
                {
                    //Not allowed to copy/delete Add Overlay cell

                    enableMenuItem(MenuItemType.mitEdit, !cell.isStyle(CConfigs.CellStyle.sAddOverlay));
                    enableMenuItem(MenuItemType.mitCopy, !cell.isStyle(CConfigs.CellStyle.sAddOverlay));
                    enableMenuItem(MenuItemType.mitPaste, cell.parentScreen.toCopy.overlay != null);
                    enableMenuItem(MenuItemType.mitDelete, !cell.isStyle(CConfigs.CellStyle.sAddOverlay));
                }
            }
        }

        /// <summary>
        /// menuType holds a single value, so at most one of these handlers runs per click.
        /// </summary>
        private void contextMenuItemClick(object sender, RoutedEventArgs e)
        {
            if(menuType == ContextMenuType.cmtGroupCell)
                groupCellMenuItemClick(sender, e);
            if(menuType == ContextMenuType.cmtPlayerCell)
                playerCellMenuItemClick(sender, e);
            if(menuType == ContextMenuType.cmtOverlayCell)
                overlayCellMenuItemClick(sender, e);
            if (menuType == ContextMenuType.cmtOverlayMedia)
                overlayMediaMenuItemClick(sender, e);
            if (menuType == ContextMenuType.cmtOutput)
                outputMenuItemClick(sender, e);
            if(menuType == ContextMenuType.cmtMonitor)
                monitorMenuItemClick(sender, e);
            if(menuType == ContextMenuType.cmtSliceSource)
                sliceSourceMenuItemClick(sender, e);
            if (menuType == ContextMenuType.cmtSliceGroup)
                sliceGroupMenuItemClick(sender, e);
        }

        /// <summary>
        /// The cell is found through the clicked item's parent menu and its PlacementTarget. When
        /// either is missing, nothing happens.
        /// </summary>
        private void groupCellMenuItemClick(object sender, RoutedEventArgs e)
        {
            ListCellControl? cell = null;
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                // Assumes the item's Parent is a ContextMenu, which holds for items added by
                // addMenuItem.
                cell = ((ContextMenu)item.Parent).PlacementTarget as ListCellControl;
            }

            if (cell != null)
            {
                // Each action repeats the style check even though the open handler disabled
                // invalid items.
                if ((MenuItemType)item.Tag == MenuItemType.mitEdit)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sGroup))
                    {
                        // edit receives the group in its second argument. A true result leads to
                        // Populate(true), the same argument used after a delete.
                        if (cell.parentScreen.owner.edit(null, cell.source.group, null))
                        {
                            cell.parentScreen.Populate(true);
                        }
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitCopy)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sGroup))
                    {
                        // Stores the group object in the screen's buffer; a later Paste reads it
                        // from there, and the open handler enables Paste once it is set.
                        cell.parentScreen.toCopy.groupData = cell.source.group;
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitPaste)
                {
                    // Two styles are accepted, so pasting works on a group cell and on the Add
                    // Group cell. On the Add Group cell, cell.source.group is passed as the
                    // target.
                    if (cell.isStyle(CConfigs.CellStyle.sGroup, CConfigs.CellStyle.sAddGroup))
                    {
                        if (cell.parentScreen.toCopy.groupData != null)
                        {
                            // copyGroup takes the buffered group and the target cell's group, and
                            // the list is repopulated only if it reports success. No history entry
                            // is added here, unlike the canvas handlers.
                            if (cell.parentScreen.data.copyGroup(cell.parentScreen.toCopy.groupData, cell.source.group))
                            {
                                cell.parentScreen.Populate(false);
                            }
                        }
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitDelete)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sGroup))
                    {
                        // Repopulates with true after a successful delete, matching the argument
                        // the canvas handlers pass after deletions.
                        if (cell.parentScreen.data.deleteGroup(cell.source.group))
                        {
                            cell.parentScreen.Populate(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the group handler for player cells, with players held by the cell's group.
        /// </summary>
        private void playerCellMenuItemClick(object sender, RoutedEventArgs e)
        {
            ListCellControl? cell = null;
            MenuItem? item = sender as MenuItem;
            if(item != null )
            {
                cell = ((ContextMenu)item.Parent).PlacementTarget as ListCellControl;
            }

            if (cell != null)
            {
                if ((MenuItemType)item.Tag == MenuItemType.mitEdit)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sPlayer))
                    {
                        // The result of edit is ignored and the list is not repopulated here,
                        // unlike group editing.
                        cell.parentScreen.owner.edit(cell.source.player, null, null);
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitCopy)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sPlayer))
                    {
                        cell.parentScreen.toCopy.playerData = cell.source.player;
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitPaste)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sPlayer, CConfigs.CellStyle.sAddPlayer))
                    {
                        if (cell.parentScreen.toCopy.playerData != null)
                        {
                            // The copy is made through the cell's group: copyPlayer gets the
                            // buffered player and the target cell's player.
                            if (cell.source.group.copyPlayer(cell.parentScreen.toCopy.playerData, cell.source.player))
                            {
                                cell.parentScreen.Populate(false);
                            }
                        }
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitDelete)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sPlayer))
                    {
                        // Deletion goes through the owning group; only a true result triggers
                        // Populate(true).
                        if(cell.source.group.deletePlayer(cell.source.player))
                        {
                            cell.parentScreen.Populate(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a MenuItem from this menu or a Button whose Tag is a MenuItemType. It finds the
        /// targeted output data, then runs the chosen command against the screen's playerData.
        /// </summary>
        public void outputMenuItemClick(object sender, RoutedEventArgs e)
        {
            EditorScreen? screen = editScreen as EditorScreen;
            // This local shadows the field of the same name. From here on, menuType is the item's
            // command, not the menu's kind.
            MenuItemType menuType = MenuItemType.mitNew;
            UserControl? control = null;

            MenuItem? item = sender as MenuItem;
            // For a menu click, the target poly is the menu's PlacementTarget; it is null when
            // opened on empty canvas space.
            if (item != null)
            {
                menuType = (MenuItemType)item.Tag;

                control = ((ContextMenu)item.Parent).PlacementTarget as Polygons.BasePoly;
            }

            // For a button, the selected poly is the target and mousePoint is set so that a
            // default-sized output would sit centred in the visible canvas. This path reads screen
            // before the null check further down.
            Button? button = sender as Button;
            if(button != null)
            {
                menuType = (MenuItemType)button.Tag;
                control = screen.selectedPoly;

                // Centre minus half the scaled default size. With ActualWidth 800, a default width
                // of 200 and scale 0.5: 400 − 200·0.5/2 = 350.
                mousePoint.X = (screen.GetCanvas().ActualWidth / 2) - (CConfigs.DefOutputSize.Width * screen.GetCanvas().getScale() / 2);
                mousePoint.Y = (screen.GetCanvas().ActualHeight / 2) - (CConfigs.DefOutputSize.Height * screen.GetCanvas().getScale() / 2);

            }

            COutputData? data = null;

            // data stays null unless the (possibly unwrapped) target is an output poly. Copy,
            // delete and bring-to-front then do nothing.
            if (control != null)
            {
                // A controller poly stands in for another poly. It is swapped for the poly it
                // controls before the type test, so control may now differ from the original
                // target.
                if (control is CControllerPoly)
                {
                    control = ((CControllerPoly)control).getControlledPoly();

                }

                if (control is COutputPoly)
                {
                    data = ((COutputPoly)control).getOutputData();
                }
            }



            // All actions need an EditorScreen. Without one the click is ignored, apart from the
            // earlier button-path code.
            if (screen != null)
            {
                if (menuType == MenuItemType.mitNew)
                {
                    // The size dialog is modal and owned by the main window, so its result is
                    // known before the output is added.
                    SizeSelectorDialogue dialogue = new SizeSelectorDialogue(Strings.Output + " Size", "Select a size for the new output");
                    dialogue.Owner = App.Current.MainWindow;
                    // Only a true dialog result adds the output. Cancelling leaves data, history
                    // and display unchanged.
                    if (dialogue.ShowDialog().Value)
                    {

                        // mousePoint is in canvas coordinates; canvasPointToWorkCanvasPoint
                        // converts it to the work-canvas position where the new output is placed.
                        screen.playerData.addOutput(screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint), dialogue.GetSelectedSize());
                        // history.add is called after each change to the data and before Populate,
                        // for new, paste, delete and bring-to-front.
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitCopy)
                {
                    if(data != null)
                    {
                        // Copy only fills the buffer. No history entry and no repopulate, since
                        // the layout does not change.
                        screen.toCopy.outputData = data;
                    }
                }
                if (menuType == MenuItemType.mitPaste)
                {
                    if(screen.toCopy.outputData != null)
                    {
                        // The pasted output is placed at the converted mouse position from the
                        // latest menu open or button press.
                        screen.playerData.copyOutput(screen.toCopy.outputData, screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint));
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitDelete)
                {
                    // The lock is checked again here because the Button path skips the open
                    // handler. The cast relies on data being set only for an output poly, which is
                    // a BasePoly.
                    if (data != null && !((Polygons.BasePoly)control).getLocked())
                    {
                        if (screen.playerData.deleteOutput(data))
                        {
                            screen.history.add();
                            // Deletion repopulates with true, while the other changes in this
                            // handler pass false.
                            screen.Populate(true);
                        }
                    }
                }
                if (menuType == MenuItemType.mitBringToFront)
                {
                    if (data != null)
                    {
                        // Bring-to-front does not check the lock here; only the menu's enabled
                        // state covers it.
                        screen.playerData.bringOutputToFront(data);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as outputMenuItemClick, for monitors. It also clamps the target point so that
        /// new and pasted monitors never start at negative coordinates.
        /// </summary>
        public void monitorMenuItemClick(object sender, RoutedEventArgs e)
        {
            EditorScreen? screen = editScreen as EditorScreen;
            MenuItemType menuType = MenuItemType.mitNew;
            UserControl? control = null;

            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                menuType = (MenuItemType)item.Tag;

                control = ((ContextMenu)item.Parent).PlacementTarget as Polygons.BasePoly;
            }

            Button? button = sender as Button;
            if (button != null)
            {
                menuType = (MenuItemType)button.Tag;
                control = screen.selectedPoly;

                // Centres a default-sized monitor in the visible canvas, using DefMonitorSize the
                // same way the output handler uses DefOutputSize.
                mousePoint.X = (screen.GetCanvas().ActualWidth / 2) - (CConfigs.DefMonitorSize.Width * screen.GetCanvas().getScale() / 2);
                mousePoint.Y = (screen.GetCanvas().ActualHeight / 2) - (CConfigs.DefMonitorSize.Height * screen.GetCanvas().getScale() / 2);

            }

            CMonitorData? data = null;
                                                        
            if (control != null)
            {
                if (control is CControllerPoly)
                {
                    control = ((CControllerPoly)control).getControlledPoly();

                }

                if (control is CMonitorPoly)
                {
                    data = ((CMonitorPoly)control).getMonitorData();
                }
            }



            if (screen != null)
            {
                if(menuType == MenuItemType.mitNew)
                {
                    // Clamping happens before the size dialog. A converted point of (−30, 40)
                    // becomes (0, 40), so the monitor's top-left edge is on the work canvas.
                    Point point = screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint);
                    
                    //Make sure there is space for the new monitor
                    if (point.X < 0) point.X = 0;
                    if (point.Y < 0) point.Y = 0;


                    // A cancelled dialog discards the clamped point and adds nothing.
                    SizeSelectorDialogue dialogue = new SizeSelectorDialogue("Monitor Size", "Select a size for the new monitor");
                    dialogue.Owner = App.Current.MainWindow;
                    if (dialogue.ShowDialog().Value)
                    {
                        screen.playerData.addMonitor(point, dialogue.GetSelectedSize());
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitCopy)
                {
                    if (data != null)
                    {
                        screen.toCopy.monitorData = data;
                    }
                }
                if (menuType == MenuItemType.mitPaste)
                {
                    if (screen.toCopy.monitorData != null)
                    {
                        // Paste applies the same clamp, so the copied monitor cannot be placed
                        // left of or above the work-canvas origin.
                        Point point = screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint);
                        //Make sure there is space for the copied monitor
                        if (point.X < 0) point.X = 0;
                        if (point.Y < 0) point.Y = 0;


                        screen.playerData.copyMonitor(screen.toCopy.monitorData, point);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitDelete)
                {
                    // As with outputs, delete rechecks the lock because the Button path bypasses
                    // the menu's enabled states.
                    if (data != null && !((Polygons.BasePoly)control).getLocked())
                    {
                        if (screen.playerData.deleteMonitor(data))
                        {
                            screen.history.add();
                            screen.Populate(true);
                        }
                    }
                }
                if (menuType == MenuItemType.mitBringToFront)
                {
                    if (data != null)
                    {
                        screen.playerData.bringMonitorToFront(data);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
            }
        }

        /// <summary>
        /// Handles slice sources, which have no bring-to-front command. New creates a source
        /// together with a destination.
        /// </summary>
        public void sliceSourceMenuItemClick(object sender, RoutedEventArgs e)
        {
            EditorScreen? screen = editScreen as EditorScreen;
            MenuItemType menuType = MenuItemType.mitNew;
            UserControl? control = null;

            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                menuType = (MenuItemType)item.Tag;

                control = ((ContextMenu)item.Parent).PlacementTarget as Polygons.BasePoly;
            }

            Button? button = sender as Button;
            if (button != null)
            {
                menuType = (MenuItemType)button.Tag;
                control = screen.selectedPoly;

                // Centres a default-sized slice source in the visible canvas.
                mousePoint.X = (screen.GetCanvas().ActualWidth / 2) - (CConfigs.DefSliceSourceSize.Width * screen.GetCanvas().getScale() / 2);
                mousePoint.Y = (screen.GetCanvas().ActualHeight / 2) - (CConfigs.DefSliceSourceSize.Height * screen.GetCanvas().getScale() / 2);

            }

            CSliceSourceData? sliceSourceData = null;


            if (control != null)
            {
                if (control is CControllerPoly)
                {
                    control = ((CControllerPoly)control).getControlledPoly();
                }

                if (control is CSliceSourcePoly)
                {
                    sliceSourceData = ((CSliceSourcePoly)control).getSliceSourceData();
                }

            }



            if (screen != null)
            {
                if (menuType == MenuItemType.mitNew)
                {
                    // Defaults to Yes, so the prompt only appears, and can only cancel, when there
                    // are neither slice groups nor monitors.
                    MessageBoxResult messageBoxResult = MessageBoxResult.Yes;

                    //Warn the users that they don't have any monitors
                    if (screen.playerData.sliceGroups.Count == 0 && screen.playerData.monitors.Count == 0)
                    {
                        // Only a Yes answer continues; any other result skips adding the slice.
                        messageBoxResult = HintBox.Show("There are currently no monitors. Add slice anyway?", "New Slice", MessageBoxButton.YesNo, MessageBoxImage.Warning, "Add", "", "");
                    }

                    if (messageBoxResult == MessageBoxResult.Yes)
                    {
                        // Here the conversion is called with true, unlike the output and media
                        // handlers.
                        Point point = screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint, true);
                        // The new source is placed at the mouse point and its destination at (0,
                        // 0), the reverse of sliceGroupMenuItemClick's New.
                        screen.playerData.addSliceSourceAndDest(point, new Point(0, 0));
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitCopy)
                {
                    if (sliceSourceData != null)
                    {
                        screen.toCopy.sliceSourceData = sliceSourceData;
                    }
                }
                if (menuType == MenuItemType.mitPaste)
                {
                    if (screen.toCopy.sliceSourceData != null)
                    {
                        // Paste uses the same true conversion as New, so the pasted source sits
                        // where a new one would.
                        Point point = screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint, true);

                        screen.playerData.copySliceSource(screen.toCopy.sliceSourceData, point);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitDelete)
                {
                    // The BasePoly cast holds because sliceSourceData is set only for a
                    // CSliceSourcePoly target.
                    if (sliceSourceData != null && !((Polygons.BasePoly)control).getLocked())
                    {
                        if (screen.playerData.deleteSliceSource(sliceSourceData))
                        {
                            screen.history.add();
                            screen.Populate(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles slice groups, which may be rectangular or freeform. New and Paste position the
        /// slice relative to the monitor nearest the mouse.
        /// </summary>
        public void sliceGroupMenuItemClick(object sender, RoutedEventArgs e)
        {
            EditorScreen? screen = editScreen as EditorScreen;
            MenuItemType menuType = MenuItemType.mitNew;
            UserControl? control = null;

            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                menuType = (MenuItemType)item.Tag;

                // Taken as UserControl, not BasePoly, so freeform slice targets are kept too.
                control = ((ContextMenu)item.Parent).PlacementTarget as UserControl;
            }

            Button? button = sender as Button;
            if (button != null)
            {
                menuType = (MenuItemType)button.Tag;
                control = screen.selectedPoly;

                // Uses the default slice source size to centre the button-triggered position.
                mousePoint.X = (screen.GetCanvas().ActualWidth / 2) - (CConfigs.DefSliceSourceSize.Width * screen.GetCanvas().getScale() / 2);
                mousePoint.Y = (screen.GetCanvas().ActualHeight / 2) - (CConfigs.DefSliceSourceSize.Height * screen.GetCanvas().getScale() / 2);
            }

            CSliceGroupData? sliceGroupData = null;

            if (control != null)
            {
                // Either controller type is unwrapped to the poly it controls, then tested against
                // both slice group poly types to find the data.
                if (control is CControllerPoly)
                {
                    control = ((CControllerPoly)control).getControlledPoly();
                }
                if (control is CControllerFreeformPoly)
                {
                    control = ((CControllerFreeformPoly)control).getControlledPoly();
                }

                if (control is CSliceGroupPoly)
                {
                    sliceGroupData = ((CSliceGroupPoly)control).getSliceGroupData();
                }
                if (control is CSliceGroupFreeformPoly)
                {
                    sliceGroupData = ((CSliceGroupFreeformPoly)control).getSliceGroupData();
                }

            }



            if (screen != null)
            {
                if (menuType == MenuItemType.mitNew)
                {
                    MessageBoxResult messageBoxResult = MessageBoxResult.Yes;

                    //Warn the users that they don't have any monitors
                    if(screen.playerData.sliceGroups.Count == 0 && screen.playerData.monitors.Count == 0)
                    {
                        messageBoxResult = HintBox.Show("There are currently no monitors. Add slice anyway?", "New Slice", MessageBoxButton.YesNo, MessageBoxImage.Warning, "Add", "", "");
                    }

                    if (messageBoxResult == MessageBoxResult.Yes)
                    {
                        // Converted with true, as for slice sources, before the point is made
                        // relative to a monitor.
                        Point point = screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint, true);


                        //Adjust the point to be relative to the monitor

                        int nearestMonitor = screen.playerData.monitorNumberNearestToPoint(point);

                        // The offset is only applied when the index names an existing monitor.
                        // With a monitor at x 1920, y 0, the point (2000, 100) becomes (80, 100).
                        // An index that does not name a monitor (for example when there are none)
                        // leaves the point unchanged.
                        if (nearestMonitor < screen.playerData.monitors.Count)
                        {
                            point.X -= (screen.playerData.monitors[nearestMonitor].settings.x);
                            point.Y -= (screen.playerData.monitors[nearestMonitor].settings.y);
                        }

                        // The source starts at (0, 0) and the destination at the monitor-relative
                        // point, on the nearest monitor.
                        screen.playerData.addSliceSourceAndDest(new Point(0, 0), point, nearestMonitor);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitCopy)
                {
                    if (sliceGroupData != null)
                    {
                        screen.toCopy.sliceGroupData = sliceGroupData;
                    }
                }
                if (menuType == MenuItemType.mitPaste)
                {
                    if (screen.toCopy.sliceGroupData != null)
                    {
                        // Paste converts with false, unlike New. It then subtracts the monitor
                        // origin from getMonitorOrigin, without New's bounds check.
                        Point point = screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint, false);

                        int nearestMonitor = screen.playerData.monitorNumberNearestToPoint(point);

                        Point monOrigin = screen.playerData.getMonitorOrigin(nearestMonitor);

                        point.X -= monOrigin.X;
                        point.Y -= monOrigin.Y;

                        // The pasted group is attached to the nearest monitor at the
                        // monitor-relative point.
                        screen.playerData.copySliceGroup(screen.toCopy.sliceGroupData, nearestMonitor, point);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitBringToFront)
                {
                    if (sliceGroupData != null)
                    {
                        screen.playerData.bringSliceGroupToFront(sliceGroupData);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                // Sets the first slice's destination size to its source size. How this is done
                // depends on whether the target poly is rectangular or freeform, and locked slices
                // are skipped.
                if (menuType == MenuItemType.mitResize && sliceGroupData != null)
                {
                    if (control is Polygons.BasePoly && !((Polygons.BasePoly)control).getLocked())
                    {
                        // Only element 0 of the group is changed. The destination width and height
                        // take the source values directly.
                        sliceGroupData[0].settings.destW = sliceGroupData[0].sliceSource.settings.sourceW;
                        sliceGroupData[0].settings.destH = sliceGroupData[0].sliceSource.settings.sourceH;

                        screen.history.add();
                        screen.Populate(false);
                    }
                    if (control is Polygons.BaseFreeformPoly && !((Polygons.BaseFreeformPoly)control).getLocked())
                    {
                        // A freeform slice has no width or height field. The bounds are resized to
                        // the source size, and then the four corners are written back.
                        Bounds bounds = sliceGroupData.getBounds();
                        bounds.setWidth(sliceGroupData[0].sliceSource.settings.sourceW);
                        bounds.setHeight(sliceGroupData[0].sliceSource.settings.sourceH);

                        // Corners are written clockwise from top-left (V0 top-left, V1 top-right,
                        // V2 bottom-right, V3 bottom-left). The freeform shape becomes an
                        // axis-aligned rectangle of the source size.
                        sliceGroupData[0].settings.V0 = bounds.topLeftInt();
                        sliceGroupData[0].settings.V1 = bounds.topRightInt();
                        sliceGroupData[0].settings.V2 = bounds.bottomRightInt();
                        sliceGroupData[0].settings.V3 = bounds.bottomLeftInt();
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitDelete)
                {
                    //Check if the poly is locked or not

                    bool isLocked = false;

                    // The lock is read from whichever poly type the target is. An unresolved
                    // target keeps isLocked false, but delete still needs sliceGroupData to be
                    // set.
                    if (control is Polygons.BasePoly)
                    {
                        isLocked = (((Polygons.BasePoly)control).getLocked());
                    }
                    if (control is Polygons.BaseFreeformPoly)
                    {
                        isLocked = (((Polygons.BaseFreeformPoly)control).getLocked());
                    }
                    if (sliceGroupData != null && !isLocked)
                    {
                        if (screen.playerData.deleteSliceGroup(sliceGroupData))
                        {
                            screen.history.add();
                            screen.Populate(true);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Mirrors the group and player cell handlers, for overlays held by the cell's
        /// overlaysPlayer.
        /// </summary>
        private void overlayCellMenuItemClick(object sender, RoutedEventArgs e)
        {
            ListCellControl? cell = null;
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                cell = ((ContextMenu)item.Parent).PlacementTarget as ListCellControl;
            }

            if (cell != null)
            {
                if ((MenuItemType)item.Tag == MenuItemType.mitEdit)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sOverlay))
                    {
                        // Passes the overlay in edit's third argument. The result is ignored and
                        // the list is not repopulated.
                        cell.parentScreen.owner.edit(null, null, cell.source.overlay);
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitCopy)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sOverlay))
                    {
                        cell.parentScreen.toCopy.overlay = cell.source.overlay;
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitPaste)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sOverlay, CConfigs.CellStyle.sAddOverlay))
                    {
                        if (cell.parentScreen.toCopy.overlay != null)
                        {
                            // Copy and paste go through overlaysPlayer, which takes the buffered
                            // overlay and the target cell's overlay.
                            if (cell.source.overlaysPlayer.copyOverlay(cell.parentScreen.toCopy.overlay, cell.source.overlay))
                            {
                                cell.parentScreen.Populate(false);
                            }
                        }
                    }
                }
                if ((MenuItemType)item.Tag == MenuItemType.mitDelete)
                {
                    if (cell.isStyle(CConfigs.CellStyle.sOverlay))
                    {
                        if (cell.source.overlaysPlayer.deleteOverlay(cell.source.overlay))
                        {
                            cell.parentScreen.Populate(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as outputMenuItemClick, but the changes go to the screen's overlay and not to
        /// playerData.
        /// </summary>
        public void overlayMediaMenuItemClick(object sender, RoutedEventArgs e)
        {
            EditorScreen? screen = editScreen as EditorScreen;
            MenuItemType menuType = MenuItemType.mitNew;
            UserControl? control = null;

            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                menuType = (MenuItemType)item.Tag;

                control = ((ContextMenu)item.Parent).PlacementTarget as Polygons.BasePoly;
            }

            Button? button = sender as Button;
            if (button != null)
            {
                menuType = (MenuItemType)button.Tag;
                control = screen.selectedPoly;

                // Centring for the Button path uses the default output size.
                mousePoint.X = (screen.GetCanvas().ActualWidth / 2) - (CConfigs.DefOutputSize.Width * screen.GetCanvas().getScale() / 2);
                mousePoint.Y = (screen.GetCanvas().ActualHeight / 2) - (CConfigs.DefOutputSize.Height * screen.GetCanvas().getScale() / 2);

            }

            COverlayMedia? data = null;

            if (control != null)
            {
                if (control is CControllerPoly)
                {
                    control = ((CControllerPoly)control).getControlledPoly();

                }

                if (control is COverlayMediaPoly)
                {
                    data = ((COverlayMediaPoly)control).getMedia();
                }
            }



            if (screen != null)
            {
                if (menuType == MenuItemType.mitNew)
                {
                    SizeSelectorDialogue dialogue = new SizeSelectorDialogue("Media Size", "Select a size for the new media");
                    dialogue.Owner = App.Current.MainWindow;
                    if (dialogue.ShowDialog().Value)
                    {
                        // Media positions are converted with false, like outputs that use the
                        // default conversion.
                        screen.overlay.AddMedia(screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint, false), dialogue.GetSelectedSize());
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitCopy)
                {
                    if (data != null)
                    {
                        screen.toCopy.overlayMedia = data;
                    }
                }
                if (menuType == MenuItemType.mitPaste)
                {
                    if (screen.toCopy.overlayMedia != null)
                    {
                        // The pasted media goes to the converted mouse position from the last menu
                        // open or button press.
                        screen.overlay.CopyMedia(screen.toCopy.overlayMedia, screen.GetCanvas().canvasPointToWorkCanvasPoint(mousePoint, false));
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
                if (menuType == MenuItemType.mitDelete)
                {
                    // The BasePoly cast holds because data is set only for a COverlayMediaPoly
                    // target; the lock is rechecked for the Button path.
                    if (data != null && !((Polygons.BasePoly)control).getLocked())
                    {
                        if (screen.overlay.DeleteMedia(data))
                        {
                            screen.history.add();
                            screen.Populate(true);
                        }
                    }
                }
                if (menuType == MenuItemType.mitBringToFront)
                {
                    if (data != null)
                    {
                        // As with outputs, bring-to-front does not recheck the lock here.
                        screen.overlay.BringMediaToFront(data);
                        screen.history.add();
                        screen.Populate(false);
                    }
                }
            }
        }
    }
}
