/*
 * Lists the polygons of a work canvas as item controls in a side panel. populate(canvas) stores
 * the canvas, its poly count, canvas type and selected poly, and skips a rebuild when none of
 * these changed. The parameterless populate() clears the panel and rebuilds it, choosing items by
 * canvas type and the slices toggle and copying each poly's selection. ignoreNextPopulate
 * suppresses one call and ignorePopulate suppresses all. select, hideInsertLines and updateNames
 * work only on the items already built.
 */
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Controls.WorkCanvas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SharedResources;

namespace ZenmeLio.Controls
{
    /// <summary>
    /// Interaction logic for PolyList.xaml
    /// </summary>
    public partial class PolyListControl: UserControl
    {
        public CWorkCanvas workCanvas = null;
        public UserControl selectedPoly = null;
        /// <summary>
        /// One-shot flag, cleared by the populate(canvas) call it suppresses; the parameterless
        /// populate does not check it.
        /// </summary>
        public bool ignoreNextPopulate = false;        
        public bool ignorePopulate = false;
        public double mouseLastY = 0d;
        public bool mouseMovingDown = false;

        private GridLength? originalLineRowHeight = null;
        /// <summary>
        /// Starts at -1 so the first comparison can never match a real count.
        /// </summary>
        private int lastPolyCount = -1;
        private CanvasType? lastCanvasType = null;

        public PolyListControl()
        {            
            this.InitializeComponent();
        }

        public bool isSourceOverlaysMediaWorkCanvas()
        {
            return (this.workCanvas != null && this.workCanvas.getCanvasType() == CanvasType.ctOverlay);
        }

        public bool isSourceOutputsWorkCanvas()
        {
            return (this.workCanvas != null && this.workCanvas.getCanvasType() == CanvasType.ctOutputs);
        }

        public void populate(CWorkCanvas _workCanvas)
        {
            if (this.ignoreNextPopulate)
            {
                this.ignoreNextPopulate = false;                
                return;
            }
            if (this.ignorePopulate)
            {
                return;
            }

            // Cheap change test on canvas, poly count, canvas type and selected poly. A change
            // that keeps all four, such as a rename, does not rebuild here; updateNames covers
            // names.
            if (this.workCanvas != null && _workCanvas == this.workCanvas && _workCanvas.getPolyList().Count == this.lastPolyCount && _workCanvas.getCanvasType() == this.lastCanvasType && (_workCanvas.editorScreen.selectedPoly == this.selectedPoly))
            {
                return;
            }

            this.workCanvas = _workCanvas;
            this.selectedPoly = this.workCanvas.editorScreen.selectedPoly;
            this.lastPolyCount = this.workCanvas.getPolyList().Count;
            this.lastCanvasType = this.workCanvas.getCanvasType();
            
            this.populate();
        }

        public void setEnabled(bool enabled, string subTitle)
        {
            this.IsEnabled = enabled;
            this.lblHint.Content = subTitle;
        }

        public void populate()
        {
            if (this.ignorePopulate)
            {
                return;
            }

            if (this.workCanvas != null)
            {
                // The slices toggle picks between the output or monitor view and the slice view,
                // and changes the title.
                bool isSlices = this.workCanvas.slicesToggle.isSelected();                                                                

                // Set hint.
                this.lblHint.Content = "";

                // Set title.
                if (this.isSourceOverlaysMediaWorkCanvas())
                {
                    this.lblTitle.Content = "Media List";
                }
                else if (this.isSourceOutputsWorkCanvas())
                {
                    this.lblTitle.Content = isSlices ? Strings.SliceSource + " List" : Strings.Outputs;
                }
                else
                {
                    this.lblTitle.Content = isSlices ? Strings.SliceDestination + " List" : "Monitors";
                }

                // Clear content.
                this.spPolyList.Children.Clear();

                // Slice group names are regenerated before items are built, but only in slices
                // mode on non-output canvases.
                if (isSlices && !this.isSourceOutputsWorkCanvas())
                {
                    this.workCanvas.getPlayerData().makeSliceGroupNames();
                }

                // Get from canvas and add.
                int i = 0;
                // Reversed, so the last poly in the canvas list comes first. i counts reversed
                // positions, including polys that get no item: with 3 polys, the last gets 0 and
                // the first gets 2, and indices can have gaps.
                foreach (var p in this.workCanvas.getPolyList().AsEnumerable().Reverse())
                {
                    PolyListItemControl pli = null;
                    bool selected = false;

                    // Non-overlay canvases show outputs and monitors when slices are off, and
                    // slice sources, slice groups and freeform slice groups when slices are on.
                    if (!this.isSourceOverlaysMediaWorkCanvas())
                    {
                        if (!isSlices && p is COutputPoly)
                        {
                            pli = new PolyListItemControl(p as BasePoly, this, i);
                            selected = (p as BasePoly).getSelected();
                            this.spPolyList.Children.Add(pli);
                        }
                        
                        if (!isSlices && p is CMonitorPoly)
                        {
                            pli = new PolyListItemControl(p as BasePoly, this, i);
                            selected = (p as BasePoly).getSelected();
                            this.spPolyList.Children.Add(pli);
                        }

                        if (isSlices && p is CSliceSourcePoly)
                        {
                            pli = new PolyListItemControl(p as BasePoly, this, i);
                            selected = (p as BasePoly).getSelected();
                            this.spPolyList.Children.Add(pli);
                        }

                        if (isSlices && p is CSliceGroupPoly)
                        {
                            pli = new PolyListItemControl(p as BasePoly, this, i);
                            selected = (p as BasePoly).getSelected();
                            this.spPolyList.Children.Add(pli);
                        }

                        if (isSlices && p is CSliceGroupFreeformPoly)
                        {
                            // Freeform slice groups use the BaseFreeformPoly constructor overload
                            // instead of BasePoly.
                            pli = new PolyListItemControl(p as BaseFreeformPoly, this, i);
                            selected = (p as BaseFreeformPoly).getSelected();
                            this.spPolyList.Children.Add(pli);
                        }
                    }

                    // Media polys get an item on any canvas type, outside the overlay check above.
                    if (p is COverlayMediaPoly)
                    {
                        pli = new PolyListItemControl(p as BasePoly, this, i);
                        selected = (p as BasePoly).getSelected();
                        this.spPolyList.Children.Add(pli);
                    }

                    if (pli != null)
                    {
                        // Each item copies its poly's selection state, and a selected item is
                        // scrolled into view.
                        pli.select(selected);
                        if (selected)
                        {
                            pli.BringIntoView();
                        }                                
                    }
                    i++;
                }

                // Hidden, not Collapsed, when no poly produced an item, so the panel keeps its
                // space.
                this.Visibility = this.spPolyList.Children.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;                
            }
        }

        /// <summary>
        /// Marks only the given item as selected; if it is not in the panel, all items are
        /// deselected.
        /// </summary>
        public void select(PolyListItemControl polyListItemControl)
        {
            foreach (PolyListItemControl x in this.spPolyList.Children)
            {
                x.select(x == polyListItemControl);
            }
        }

        /// <summary>
        /// Hides insert lines on all items except the one given, typically the one currently under
        /// a drag.
        /// </summary>
        public void hideInsertLines(PolyListItemControl except)
        {
            foreach (PolyListItemControl x in this.spPolyList.Children)
            {
                if (except != x)
                {
                    x.showInsertLines(false, false);
                }
            }
        }

        /// <summary>
        /// Refreshes item labels without rebuilding the list.
        /// </summary>
        public void updateNames()
        {
            foreach (PolyListItemControl x in this.spPolyList.Children)
            {
                x.updateName();
            }
        }
    }
}
