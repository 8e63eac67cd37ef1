/*
 * Edits a slice group as a free four-vertex shape whose corners are stored in the first slice's V0
 * to V3 settings, relative to the group's monitor. onChanged snapshots every slice's vertices and
 * zeroes the rectangle-style offset, size and angle fields, then writes the poly's vertices into
 * the data. It then takes one of three paths: with no modifier it runs the vertex move-lock, which
 * can reverse a change that would leave a bow-tie shape; with Ctrl it snaps a vertex; with Shift
 * on a whole-body drag it moves all connected groups by the same offset. switchMonitor
 * re-expresses the vertices against another monitor's origin without moving the shape on screen.
 */
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls.WorkCanvas;
using ZenmeLio.Data;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ZenmeLio.Controls.Polygons
{
    public class CSliceGroupFreeformPoly : BaseFreeformPoly
    {
        private CSliceGroupData sliceGroupData = null;
        private CWorkCanvas workCanvas = null;

        public CSliceGroupFreeformPoly(CWorkCanvas _workCanvas, CSliceGroupData _sliceGroupData) : base(_workCanvas)
        {
            InitializeComponent();
            sliceGroupData = _sliceGroupData;
            workCanvas = _workCanvas;

            // The shape's four corners come from the first slice in the group; the other slices
            // are not read here.
            PointCollection vertices = sliceGroupData[0].settings.getVertices();
            setPosition(vertices[0], vertices[1], vertices[2], vertices[3],false, GripType.gripNone);

            // The fill colour is picked from the global slice palette using the first slice's
            // source colour index.
            setColour(CConfigs.sliceColours[_sliceGroupData[0].sliceSource.settings.colourIndex]);
            setBorderColour(null);

            setLocked(sliceGroupData.settings.cmsLocked);
            setSnap(22.5, true);
        }

        public override void onChanged(GripType gripType)
        {
            if (sliceGroupData != null)
            {
                // Ctrl and Shift are exclusive here: Shift counts only without Ctrl and only for a
                // whole-body drag.
                bool control = Utils.controlPressed();
                bool pressed = !control && Utils.shiftPressed() && gripType == GripType.gripNone;

                // store current vertices before making any alterations
                // this is important for snapping
                workCanvas.editorScreen.playerData.storeSliceVertices();


                // Connected groups are collected before any vertex is written, so the search sees
                // the layout as it was before this drag.
                List<CSliceGroupData> connectedSliceGroups = null;
                if (pressed)
                {
                    connectedSliceGroups = new List<CSliceGroupData>();
                    workCanvas.editorScreen.playerData.getConnectedSliceGroups(sliceGroupData, ref connectedSliceGroups);
                }

                // In freeform mode the shape is held only by its vertices, so the rectangle
                // offset, size and angle fields are reset to zero.
                sliceGroupData.settings.offsetX = 0;
                sliceGroupData.settings.offsetY = 0;
                sliceGroupData[0].settings.destW = 0;
                sliceGroupData[0].settings.destH = 0;
                sliceGroupData.settings.rotate = 0;

                PointCollection _polyVertices = GetVertices();
                // These are the vertices from before the change; the move-lock and the Shift
                // offset both compare against them.
                PointCollection _dataVertices = sliceGroupData[0].settings.getVertices();
                sliceGroupData[0].settings.V0 = Acquire.Utils.ToDrawingPoint(_polyVertices[0]);
                sliceGroupData[0].settings.V1 = Acquire.Utils.ToDrawingPoint(_polyVertices[1]);
                sliceGroupData[0].settings.V2 = Acquire.Utils.ToDrawingPoint(_polyVertices[2]);
                sliceGroupData[0].settings.V3 = Acquire.Utils.ToDrawingPoint(_polyVertices[3]);

                // The move-lock runs only when neither Ctrl nor Shift applies. It receives the
                // grip and the old vertices and reports through isBowTie whether the result
                // crossed itself.
                if (!control && !pressed)
                {
                    bool isBowTie = false;
                    if (workCanvas.editorScreen.playerData.moveLockSliceGroupVertices(sliceGroupData, gripType, _dataVertices, null, ref isBowTie))
                    {
                        if (isBowTie)
                        {
                            // restore original vertices
                            workCanvas.editorScreen.playerData.restoreSliceVertices(sliceGroupData);

                            // The stored vertices are rolled back in every bow-tie case, but the
                            // poly is reset to them only when its own new vertices form a bow-tie.
                            if (GeometryUtils.IsBowTie(_polyVertices[0], _polyVertices[1], _polyVertices[2], _polyVertices[3]))
                            {
                                sliceGroupData[0].restoreVertices();
                                setPosition(sliceGroupData[0].settings.getVertices(),false, GripType.gripNone);
                                workCanvas.updateControllerPoly();
                            }
                        }

                        workCanvas.updateFreeformPolysFromData(sliceGroupData);
                    }
                }

                if (control)
                {
                    Point offsetPoint = new(0, 0);
                    // After a successful snap the poly is rebuilt from the snapped data, aligned
                    // to its monitor, and the controller overlay is refreshed.
                    if (workCanvas.editorScreen.playerData.snapSliceGroupVertex(sliceGroupData, workCanvas.getScale(), gripType, ref offsetPoint))
                    {
                        // reflect our snapped point back onto the poly
                        _polyVertices = sliceGroupData[0].settings.getVertices();
                        setPosition(_polyVertices[0], _polyVertices[1], _polyVertices[2], _polyVertices[3], false, GripType.gripNone);
                        workCanvas.alignSlicegroupPolyToMonitor(this);
                        workCanvas.updateControllerPoly();                        
                    }
                }

                // move connected slices
                if (pressed)
                {
                    // Connected groups move only when more than one group was collected. The
                    // offset is how far V0 moved; for example (100,50) to (110,45) gives (10,-5).
                    if (connectedSliceGroups != null && connectedSliceGroups.Count > 1)
                    {
                        Point moveOffset = new(sliceGroupData[0].settings.V0.X - _dataVertices[0].X, sliceGroupData[0].settings.V0.Y - _dataVertices[0].Y);
                        workCanvas.editorScreen.playerData.moveSliceGroups(sliceGroupData, connectedSliceGroups, moveOffset);
                        workCanvas.updateFreeformPolysFromData(sliceGroupData);
                    }
                }

            }

            base.onChanged(gripType);
        }

        public CSliceGroupData getSliceGroupData()
        {
            return sliceGroupData;
        }

        /// <summary>
        /// Vertices are stored relative to the monitor, so the monitor origin is added to give
        /// canvas bounds.
        /// </summary>
        public override Bounds getDataBounds()
        {
            Bounds textBounds = new(sliceGroupData[0].settings.getVertices());
            return textBounds.move(workCanvas.getPlayerData().getMonitorOrigin(sliceGroupData.settings.monitor));
        }

        /// <summary>
        /// Each vertex becomes old + oldOrigin - newOrigin, so the shape stays where it is on the
        /// canvas. With origin (0,0) to (1920,0), V0 (2000,100) becomes (80,100); the cast to int
        /// drops any fraction.
        /// </summary>
        public void switchMonitor(int newMonitor)
        {
            Point oldMonitorPos = workCanvas.getPlayerData().getMonitorOrigin(sliceGroupData.settings.monitor);
            Point newMonitorPos = workCanvas.getPlayerData().getMonitorOrigin(newMonitor);
            sliceGroupData.settings.monitor = newMonitor;

            sliceGroupData[0].settings.V0 = new System.Drawing.Point((int)(oldMonitorPos.X + sliceGroupData[0].settings.V0.X - newMonitorPos.X), (int)(oldMonitorPos.Y + sliceGroupData[0].settings.V0.Y - newMonitorPos.Y));
            sliceGroupData[0].settings.V1 = new System.Drawing.Point((int)(oldMonitorPos.X + sliceGroupData[0].settings.V1.X - newMonitorPos.X), (int)(oldMonitorPos.Y + sliceGroupData[0].settings.V1.Y - newMonitorPos.Y));
            sliceGroupData[0].settings.V2 = new System.Drawing.Point((int)(oldMonitorPos.X + sliceGroupData[0].settings.V2.X - newMonitorPos.X), (int)(oldMonitorPos.Y + sliceGroupData[0].settings.V2.Y - newMonitorPos.Y));
            sliceGroupData[0].settings.V3 = new System.Drawing.Point((int)(oldMonitorPos.X + sliceGroupData[0].settings.V3.X - newMonitorPos.X), (int)(oldMonitorPos.Y + sliceGroupData[0].settings.V3.Y - newMonitorPos.Y));

            PointCollection dataVertices = sliceGroupData[0].settings.getVertices();
            setPosition(dataVertices[0], dataVertices[1], dataVertices[2], dataVertices[3], true, GripType.gripNone);

            workCanvas.alignSlicegroupPolyToMonitor(this);
            workCanvas.updateControllerPoly();
        }

        /// <summary>
        /// The lock flag is kept in the group settings and also applied to the control.
        /// </summary>
        public override void setLocked(bool _locked)
        {
            if (sliceGroupData != null)
            {
                sliceGroupData.settings.cmsLocked = _locked;
            }

            base.setLocked(_locked);
        }
    }
}
