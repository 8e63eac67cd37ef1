/*
 * Drives the editor's toolbar of new, copy, paste, delete, bring-to-front, undo and redo buttons
 * for whichever canvas the editor screen currently shows. update stores the editor screen and
 * recomputes each button's enabled state and tooltip from the canvas type, slices toggle,
 * selection lock and copy buffer. Clicks and keyboard shortcuts both go through btnMenu_Click. It
 * handles undo and redo itself and passes the other buttons on as sender to the context menu for
 * the current canvas. It then calls update again so the buttons match the new state.
 */
namespace ZenmeLio.Controls.General
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using ZenmeLio.Controls.Polygons;
    using ZenmeLio.Controls.WorkCanvas;
    using ZenmeLio.Data;
    using ZenmeLio.Editors;
    using SharedResources;

    /// <summary>
    /// Interaction logic for MenuButtons.xaml
    /// </summary>
    public partial class MenuButtons : UserControl
    {
        /// <summary>
        /// Only assigned by update; btnMenu_Click does nothing while it is still null.
        /// </summary>
        EditorScreen editorScreen;
        public MenuButtons()
        {
            InitializeComponent();
        }

        public void update(EditorScreen _editorScreen)
        {
            editorScreen = _editorScreen;
            bool _outputs = editorScreen.GetCanvas().getCanvasType() == CanvasType.ctOutputs;
            bool _monitors = editorScreen.GetCanvas().getCanvasType() == CanvasType.ctMonitors;
            // The slices toggle only counts on output and monitor canvases; on any other type this
            // stays false.
            bool _slices = ((_outputs || _monitors) && editorScreen.GetCanvas().slicesToggle.isSelected());
            bool _overlay = editorScreen.GetCanvas().getCanvasType() == CanvasType.ctOverlay;
            bool locked = false;

            // Only BasePoly and BaseFreeformPoly report a lock; any other selected type is treated
            // as unlocked.
            if (editorScreen.selectedPoly != null)
            {
                if (editorScreen.selectedPoly is BasePoly) locked = ((BasePoly)editorScreen.selectedPoly).getLocked();
                if (editorScreen.selectedPoly is BaseFreeformPoly) locked = ((BaseFreeformPoly)editorScreen.selectedPoly).getLocked();
            }

            btnNew.IsEnabled = true;
            btnCopy.IsEnabled = editorScreen.selectedPoly != null;
            // Paste is enabled only when the copy buffer holds something that matches the canvas:
            // output or slice-source data on outputs, monitor or slice-group data on monitors,
            // overlay media on overlay.
            btnPaste.IsEnabled = (_outputs && (editorScreen.toCopy.outputData != null || editorScreen.toCopy.sliceSourceData != null) ||
                                  _monitors && (editorScreen.toCopy.monitorData != null || editorScreen.toCopy.sliceGroupData != null) ||
                                  _overlay && editorScreen.toCopy.overlayMedia != null);
            btnDelete.IsEnabled = (editorScreen.selectedPoly != null) && !locked;
            // Slice source polys can never be brought to front, even when unlocked.
            btnBringToFront.IsEnabled = ((editorScreen.selectedPoly != null) && !locked && !(editorScreen.selectedPoly  is CSliceSourcePoly));
            btnUndo.IsEnabled = editorScreen.history.UndoAvailable();
            btnRedo.IsEnabled = editorScreen.history.RedoAvailable();

            string overlayThing = "";
            if (_overlay)
            {
                overlayThing = "media";
            }
            else
            {
                // Any canvas that is neither outputs nor overlay falls into the monitor branch.
                // Example: a monitors canvas with slices selected gives "Delete slice"; with
                // slices off it gives "Delete monitor".
                overlayThing = _outputs ? (_slices ? "slice" : Strings.OutputL) : (_slices ? "slice" : "monitor");
            }

            btnNew.ToolTip = "New " + overlayThing;
            btnCopy.ToolTip = "Copy " + overlayThing;
            btnPaste.ToolTip = "Paste " + overlayThing;
            btnDelete.ToolTip = "Delete " + overlayThing;
            btnBringToFront.ToolTip = "Bring " + overlayThing + " to front";
            btnUndo.ToolTip = "Undo";
            btnRedo.ToolTip = "Redo";
        }
        /// <summary>
        /// Returns true when the key was handled. Shortcuts call btnMenu_Click directly with a null
        /// RoutedEventArgs, so they do not check the buttons' IsEnabled state.
        /// </summary>
        public bool processKeyShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
        {
            // Masked test, so Ctrl still matches when Shift or Alt are also held.
            if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (key == Key.N)
                {
                    btnMenu_Click(btnNew, null);
                    return true;
                }
                else if (key == Key.C)
                {
                    btnMenu_Click(btnCopy, null);
                    return true;
                }
                else if (key == Key.V)
                {
                    btnMenu_Click(btnPaste, null);
                    return true;
                }
            }

            // Delete is only taken while the canvas reports a focused poly; otherwise false is
            // returned and the key is left unhandled.
            if (key == Key.Delete && editorScreen.GetCanvas().isAnyPolyFocused())
            {
                btnMenu_Click(btnDelete, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The sender decides the action. The context menu handlers receive the toolbar button
        /// itself, which they compare against.
        /// </summary>
        private void btnMenu_Click(object sender, RoutedEventArgs e)
        {
            if (editorScreen != null)
            {
                if (sender == btnUndo)
                    editorScreen.history.undo();
                else if (sender == btnRedo)
                    editorScreen.history.redo();
                else
                {
                    // The slices toggle picks between the slice menu and the plain output or
                    // monitor menu for the same canvas type.
                    if (editorScreen.GetCanvas().getCanvasType() == CanvasType.ctOutputs)
                    {
                        if (editorScreen.GetCanvas().slicesToggle.isSelected())
                            editorScreen.GetCanvas().sliceSourceContextMenu.sliceSourceMenuItemClick(sender, e);
                        else
                            editorScreen.GetCanvas().outputContextMenu.outputMenuItemClick(sender, e);

                        this.update(editorScreen);
                    }

                    if (editorScreen.GetCanvas().getCanvasType() == CanvasType.ctMonitors)
                    {
                        if (editorScreen.GetCanvas().slicesToggle.isSelected())
                            editorScreen.GetCanvas().sliceGroupContextMenu.sliceGroupMenuItemClick(sender, e);
                        else
                            editorScreen.GetCanvas().monitorContextMenu.monitorMenuItemClick(sender, e);

                        this.update(editorScreen);
                    }

                    if (editorScreen.GetCanvas().getCanvasType() == CanvasType.ctOverlay)
                    {
                        editorScreen.GetCanvas().overlayMediaContextMenu.overlayMediaMenuItemClick(sender, e);

                        this.update(editorScreen);
                    }
                }
            }
        }
    }
}
