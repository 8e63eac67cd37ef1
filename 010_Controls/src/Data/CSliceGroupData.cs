/*
 * Groups slices for placement on a monitor. The class is a list of CSliceData, but each geometry
 * method here reads only the first element, so the group must hold at least one slice before any
 * of them is called. In rectangle mode the group's offset and rotation place the first slice's
 * destination size; in freeform mode the shape comes from that slice's vertices. canvasRect and
 * canvasPolygon add a monitor origin to get canvas coordinates, and the two coords methods move
 * the geometry between the representations.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using BraraRia;
using BraraRia.Configuration;
using Acquire;
using Utils = Acquire.Utils;

namespace ZenmeLio.Data
{
    public class CSliceGroupData : List<CSliceData>
    {
        public class SliceGroupSettings
        {
            public int				monitor = 0;
            public int				offsetX = 0;
            public int				offsetY = 0;
            public int              shiftX = 0;
            public int              shiftY = 0;
            public int              clipping = 0;
            public int              clipW = 0;
            public int              clipH = 0;
            /// <summary>
            /// The angle passed to GeometryUtils.RotatePoint, applied about the shape's top-left
            /// corner.
            /// </summary>
            public int              rotate = 0;
            public bool             cmsLocked = false;

            public string serialize()
            {
                string serial = "";
                serial += monitor.ToString();
                serial += offsetX.ToString();
                serial += offsetY.ToString();
                serial += shiftX.ToString();
                serial += shiftY.ToString();
                serial += clipping.ToString();
                serial += clipW.ToString();
                serial += clipH.ToString();
                serial += rotate.ToString();
                serial += cmsLocked.ToString();
                return serial;
            }

            public void copy(SliceGroupSettings settings)
            {
                this.monitor = settings.monitor;
                this.offsetX = settings.offsetX;
                this.offsetY = settings.offsetY;
                this.shiftX = settings.shiftX;
                this.shiftY = settings.shiftY;
                this.clipping = settings.clipping;
                this.clipW = settings.clipW;
                this.clipH = settings.clipH;
                this.rotate = settings.rotate;
                this.cmsLocked = settings.cmsLocked;
            }

        }

        public SliceGroupSettings settings = new SliceGroupSettings();
        public Point   center = new Point(0.0, 0.0);
        public string  name = "";

        public int		lastAskedMonitor = -1;

        public CSliceGroupData(int _monitor, int _offsetX, int _offsetY, int _rotate, CSliceSourceData sliceSourceData)
        {
            this.settings.monitor = _monitor;
            this.settings.offsetX = _offsetX;
            this.settings.offsetY = _offsetY;
            this.settings.rotate = _rotate;

            CSliceData sliceData = new CSliceData(sliceSourceData);

            Add(sliceData);
        }

        /// <summary>
        /// The new group gets one slice: a copy of the source group's first slice made through the
        /// CSliceData copy constructor, so both share the same CSliceSourceData. name, center and
        /// lastAskedMonitor keep their defaults.
        /// </summary>
        public CSliceGroupData(CSliceGroupData sliceGroupData)
        {
            this.settings.monitor = sliceGroupData.settings.monitor;
            this.settings.offsetX = sliceGroupData.settings.offsetX;
            this.settings.offsetY = sliceGroupData.settings.offsetY;
            this.settings.shiftX = sliceGroupData.settings.shiftX;
            this.settings.shiftY = sliceGroupData.settings.shiftY;
            this.settings.clipping = sliceGroupData.settings.clipping;
            this.settings.clipW = sliceGroupData.settings.clipW;
            this.settings.clipH = sliceGroupData.settings.clipH;
            this.settings.rotate = sliceGroupData.settings.rotate;
            this.settings.cmsLocked = sliceGroupData.settings.cmsLocked;

            CSliceData sliceData = new CSliceData(sliceGroupData[0]);

            Add(sliceData);
        }

        /// <summary>
        /// Builds the settings only and adds no slice, so the caller must Add a CSliceData before
        /// using any method that indexes this[0].
        /// </summary>
        public CSliceGroupData(XmlNode node)
        {
            settings.monitor = Acquire.XmlHelper.GetValue(node, "monitor", 0);
            settings.offsetX = Acquire.XmlHelper.GetValue(node, "offsetx", 0);
            settings.offsetY = Acquire.XmlHelper.GetValue(node, "offsety", 0);

            // Shift and clipping are not read from the XML; they start at zero here.
            settings.shiftX = 0; settings.shiftY = 0;
            settings.clipping = 0; settings.clipW = 0; settings.clipH = 0;

            settings.rotate = Acquire.XmlHelper.GetValue(node, "rotate", 0);
            settings.cmsLocked = Acquire.XmlHelper.GetValue(node, "cms_locked", false);
        }

        public Rect rect()
        {
            // Uses the offset and the first slice's destination size, whatever the coordsMode, and
            // ignores rotation.
            return new Rect(settings.offsetX, settings.offsetY, this[0].settings.destW, this[0].settings.destH);
        }

        public Rect canvasRect(Point monitorOrigin)
        {
            if (this[0].settings.coordsMode == CConfigs.CoordsMode.cmRect)
            {
                // Example: monitor origin (1920, 0), offset (100, 50) and destination 640x360 give
                // Rect(2020, 50, 640, 360).
                return new Rect(monitorOrigin.X + settings.offsetX, monitorOrigin.Y + settings.offsetY, this[0].settings.destW, this[0].settings.destH);
            }
            else if (this[0].settings.coordsMode == CConfigs.CoordsMode.cmFreeform)
            {
                Bounds bounds = new Bounds(this[0].settings.getVertices());
                return new Rect(monitorOrigin.X + bounds.left, monitorOrigin.Y + bounds.top, bounds.width(), bounds.height());
            }
            else
            {
                return new Rect(0.0, 0.0, 0.0, 0.0);
            }
        }

        public PointCollection canvasPolygon(Point monitorOrigin)
        {
            // In freeform mode the polygon is built from this axis-aligned bounding box around the
            // vertices, not from the vertices themselves.
            Rect r = canvasRect(monitorOrigin);

            Point p0 = new Point(r.X, r.Y);
            // The corners are inclusive pixel positions, hence the minus one: Rect(2020, 50, 640,
            // 360) gives p1 (2659, 50), p2 (2659, 409) and p3 (2020, 409).
            Point p1 = new Point(r.X + r.Width - 1, r.Y);
            Point p2 = new Point(r.X + r.Width - 1, r.Y + r.Height - 1);
            Point p3 = new Point(r.X, r.Y + r.Height - 1);

            PointCollection polygon = new PointCollection();
            Point origin = p0;

            Point rp0 = p0;
            // p0 is the rotation centre, so it stays in place while the other three corners turn
            // around it by settings.rotate.
            Point rp1 = GeometryUtils.RotatePoint(p1, origin, settings.rotate);
            Point rp2 = GeometryUtils.RotatePoint(p2, origin, settings.rotate);
            Point rp3 = GeometryUtils.RotatePoint(p3, origin, settings.rotate);

            polygon.Add(rp0);
            polygon.Add(rp1);
            polygon.Add(rp2);
            polygon.Add(rp3);

            return polygon;
        }

        public Bounds getBounds()
        {
            if (this[0].settings.coordsMode == CConfigs.CoordsMode.cmRect)
            {
                // Unlike canvasRect, these bounds are monitor-relative, with no origin added:
                // offset (100, 50) and 640x360 give corners (100, 50) and (740, 410).
                Bounds bounds = new Bounds(settings.offsetX, settings.offsetY, settings.offsetX + this[0].settings.destW, settings.offsetY + this[0].settings.destH);
                return bounds;
            }
            else if (this[0].settings.coordsMode == CConfigs.CoordsMode.cmFreeform)
            {
                Bounds bounds = new Bounds(this[0].settings.getVertices());
                return bounds;               
            }
            else
            {
                return new Bounds(0.0, 0.0, 0.0, 0.0);
            }
        }

        public void coordsRectToFreeform()
        {
            // Writes the rectangle's corners clockwise from the top-left into V0 to V3. For
            // example, offset (100, 50) and 640x360 give (100, 50), (740, 50), (740, 410) and
            // (100, 410).
            this[0].settings.V0.X = settings.offsetX;
            this[0].settings.V0.Y = settings.offsetY;
            this[0].settings.V1.X = settings.offsetX + this[0].settings.destW;
            this[0].settings.V1.Y = settings.offsetY;
            this[0].settings.V2.X = settings.offsetX + this[0].settings.destW;
            this[0].settings.V2.Y = settings.offsetY + this[0].settings.destH;
            this[0].settings.V3.X = settings.offsetX;
            this[0].settings.V3.Y = settings.offsetY + this[0].settings.destH;

            // Rotate accordingly.
            if (settings.rotate != 0)
            {
                // Each corner turns about V0, the same centre canvasPolygon uses, and is converted
                // back to an integer System.Drawing point.
                this[0].settings.V1 = Utils.ToDrawingPoint(GeometryUtils.RotatePoint(Utils.ToWindowsPoint(this[0].settings.V1), Utils.ToWindowsPoint(this[0].settings.V0), settings.rotate));
                this[0].settings.V2 = Utils.ToDrawingPoint(GeometryUtils.RotatePoint(Utils.ToWindowsPoint(this[0].settings.V2), Utils.ToWindowsPoint(this[0].settings.V0), settings.rotate));
                this[0].settings.V3 = Utils.ToDrawingPoint(GeometryUtils.RotatePoint(Utils.ToWindowsPoint(this[0].settings.V3), Utils.ToWindowsPoint(this[0].settings.V0), settings.rotate));
            }

            // Position, size and rotation are now held in the vertices, and the rectangle-mode
            // fields are reset to zero.
            settings.rotate = 0;
            settings.offsetX = 0;
            settings.offsetY = 0;
            this[0].settings.destW = 0;
            this[0].settings.destH = 0;
        }

        public void coordsFreeformToRect()
        {
            // getBounds chooses its branch from the first slice's coordsMode, so this must run
            // while that mode is still cmFreeform. After a switch to cmRect it would read the
            // offset and size, which coordsRectToFreeform left at zero.
            Bounds bounds = getBounds();

            // The int casts drop any fraction of the bounds. A rotated quadrilateral becomes its
            // axis-aligned bounding box, and rotate is left unchanged.
            settings.offsetX = (int)bounds.left;
            settings.offsetY = (int)bounds.top;
            this[0].settings.destW = (int)bounds.width();
            this[0].settings.destH = (int)bounds.height();

            this[0].settings.V0.X = 0;
            this[0].settings.V0.Y = 0;
            this[0].settings.V1.X = 0;
            this[0].settings.V1.Y = 0;
            this[0].settings.V2.X = 0;
            this[0].settings.V2.Y = 0;
            this[0].settings.V3.X = 0;
            this[0].settings.V3.Y = 0;
        }

    }
}
