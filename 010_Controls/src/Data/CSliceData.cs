/*
 * Holds one slice: a reference to the CSliceSourceData it draws from, plus SliceSettings that
 * place it either as a destination rectangle or as four free vertices, depending on coordsMode. A
 * slice is built from a source with a default destination size, copied from another slice while
 * sharing that slice's source, or read from XML, where CPlayerData resolves the source.
 * storeVertices and restoreVertices keep a snapshot of the four vertices so an edit can be rolled
 * back.
 */
using System.Drawing;
using System.Windows.Media;
using System.Xml;
using BraraRia.Configuration;

namespace ZenmeLio.Data
{
    public class CSliceData
    {
        public class SliceSettings
        {
            public int				destX = 0;
            public int				destY = 0;
            public int				destW = 0;
            public int				destH = 0;
            public double			alpha = 1.0;
            public CConfigs.CoordsMode coordsMode = CConfigs.CoordsMode.cmRect;
            /// <summary>
            /// V0 to V3 are the top-left, top-right, bottom-right and bottom-left corners, matching
            /// the XML keys tl, tr, br and bl. They are System.Drawing points with integer
            /// coordinates.
            /// </summary>
            public Point			V0 = new Point(0, 0);
            public Point			V1 = new Point(0, 0);
            public Point			V2 = new Point(0, 0);
            public Point			V3 = new Point(0, 0);
            public Point			storedV0 = new Point(0, 0);
            public Point			storedV1 = new Point(0, 0);
            public Point			storedV2 = new Point(0, 0);
            public Point			storedV3 = new Point(0, 0);
            public bool				perspectiveCorrection = false;

            /// <summary>
            /// Appends each value's text with no separator, and each vertex adds the sum of its X
            /// and Y, so V0 = (3, 4) contributes "7". The stored vertices and perspectiveCorrection
            /// take no part.
            /// </summary>
            public string serialize()
            {              
                string serial = "";
                serial += destX.ToString();
                serial += destY.ToString();
                serial += destW.ToString();
                serial += destH.ToString();
                serial += alpha.ToString();
                serial += ((int)coordsMode).ToString();
                serial += (V0.X + V0.Y).ToString();
                serial += (V1.X + V1.Y).ToString();
                serial += (V2.X + V2.Y).ToString();
                serial += (V3.X + V3.Y).ToString();

                return serial;
            }

            /// <summary>
            /// Copies the destination rectangle, alpha, coords mode and the four live vertices by
            /// value. This instance's stored vertices and perspectiveCorrection stay as they were.
            /// </summary>
            public void copy(SliceSettings settings)
            {
                this.destX = settings.destX;
                this.destY = settings.destY;
                this.destW = settings.destW;
                this.destH = settings.destH;
                this.alpha = settings.alpha;
                this.coordsMode = settings.coordsMode;
                this.V0 = settings.V0;
                this.V1 = settings.V1;
                this.V2 = settings.V2;
                this.V3 = settings.V3;
            }

            /// <summary>
            /// Returns the vertices in V0 to V3 order, converted to WPF points, which is the form
            /// Bounds takes for freeform extents.
            /// </summary>
            public PointCollection getVertices()
            {
                PointCollection vertices = new PointCollection();

                vertices.Add(Acquire.Utils.ToWindowsPoint(V0));
                vertices.Add(Acquire.Utils.ToWindowsPoint(V1));
                vertices.Add(Acquire.Utils.ToWindowsPoint(V2));
                vertices.Add(Acquire.Utils.ToWindowsPoint(V3));

                return vertices;
            }

        }

        /// <summary>
        /// Held by reference: slices made with the copy constructor point at the same source
        /// object.
        /// </summary>
        public CSliceSourceData			sliceSource = null;
        public SliceSettings			settings = new SliceSettings();

        public CSliceData(CSliceSourceData sliceSourceData)
        {
            settings.destW = (int)CConfigs.DefSliceSourceSize.Width;
            settings.destH = (int)CConfigs.DefSliceSourceSize.Height;
            this.sliceSource = sliceSourceData;
        }

        public CSliceData(CSliceData sliceData)
        {
            // Only the source reference is shared. The settings are copied field by field, and
            // because Point is a struct the vertices become independent values; the stored
            // vertices are not carried over.
            this.sliceSource = sliceData.sliceSource;
            this.settings.destX = sliceData.settings.destX;
            this.settings.destY = sliceData.settings.destY;
            this.settings.destW = sliceData.settings.destW;
            this.settings.destH = sliceData.settings.destH;
            this.settings.alpha = sliceData.settings.alpha;
            this.settings.coordsMode = sliceData.settings.coordsMode;
            this.settings.perspectiveCorrection = sliceData.settings.perspectiveCorrection;
            this.settings.V0 = sliceData.settings.V0;
            this.settings.V1 = sliceData.settings.V1;
            this.settings.V2 = sliceData.settings.V2;
            this.settings.V3 = sliceData.settings.V3;
        }

        public CSliceData(XmlNode node, CPlayerData player)
        {
            // The source is looked up by name and capture rectangle. When the attributes are
            // absent they default to an empty name and a zero rectangle.
            this.sliceSource = player.GetSliceSource(Acquire.XmlHelper.GetValue(node, "sourceName", ""), Acquire.XmlHelper.GetValue(node, "sourcex", 0), Acquire.XmlHelper.GetValue(node, "sourcey", 0), Acquire.XmlHelper.GetValue(node, "sourcew", 0), Acquire.XmlHelper.GetValue(node, "sourceh", 0));

            settings.destX = Acquire.XmlHelper.GetValue(node, "destx", 0);
            settings.destY = Acquire.XmlHelper.GetValue(node, "desty", 0);
            settings.destW = Acquire.XmlHelper.GetValue(node, "destw", 0);
            settings.destH = Acquire.XmlHelper.GetValue(node, "desth", 0);
            // A missing or zero destination size falls back to the source's capture size, so
            // sourcew 320 with no destw gives destW 320.
            if (settings.destW == 0) settings.destW = sliceSource.settings.sourceW;
            if (settings.destH == 0) settings.destH = sliceSource.settings.sourceH;
            settings.alpha = Acquire.XmlHelper.GetValue(node, "alpha", 1.0);
            int coords = Acquire.XmlHelper.GetValue(node, "coords", 0);
            // Any coords value that is not a defined CoordsMode falls back to enum value 0; for
            // example coords 7 becomes 0 if 7 is undefined.
            settings.coordsMode = (CConfigs.CoordsMode)(System.Enum.IsDefined(typeof(CConfigs.CoordsMode), coords) ? coords : 0);
            settings.V0 = Acquire.XmlHelper.GetValue(node, "tl", 0, 0);
            settings.V1 = Acquire.XmlHelper.GetValue(node, "tr", 100, 100);
            settings.V2 = Acquire.XmlHelper.GetValue(node, "br", 100, 0);
            settings.V3 = Acquire.XmlHelper.GetValue(node, "bl", 0, 100);
            settings.perspectiveCorrection = Acquire.XmlHelper.GetValue(node, "perspective", false);
        }

        public void storeVertices()
        {
            settings.storedV0 = settings.V0;
            settings.storedV1 = settings.V1;
            settings.storedV2 = settings.V2;
            settings.storedV3 = settings.V3;
        }

        /// <summary>
        /// Puts back the last snapshot taken by storeVertices. If no snapshot was taken, all four
        /// vertices become (0,0).
        /// </summary>
        public void restoreVertices()
        {
            settings.V0 = settings.storedV0;
            settings.V1 = settings.storedV1;
            settings.V2 = settings.storedV2;
            settings.V3 = settings.storedV3;
        }

    }
}
