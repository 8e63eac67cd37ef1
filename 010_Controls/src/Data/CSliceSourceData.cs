/*
 * Describes a capture region of the source by name, colour index and rectangle, plus a cms_locked
 * flag. A region can be built empty, copied, given explicit values or read from an XML node; in
 * the XML case CPlayerData supplies a unique name or colour index when either is missing.
 * rect(Bounds) turns the stored rectangle into absolute coordinates by offsetting it with a
 * bounds' top-left corner.
 */
using System.Windows;
using System.Xml;
using Acquire;
using BraraRia;

namespace ZenmeLio.Data
{
    public class CSliceSourceData
    {
        public class SliceSourceSettings
        {
            public string   name = "";
            public int		colourIndex = 0;
            public int		sourceX = 0;		// NOTE: These represent the upper left of the
            public int		sourceY = 0;		// source capture rectangle
            public int		sourceW = 0;
            public int		sourceH = 0;
            public bool     cmsLocked = false;

            public string serialize()
            {
                string serial = "";
                serial += name;
                serial += colourIndex.ToString();
                serial += sourceX.ToString();
                serial += sourceY.ToString();
                serial += sourceW.ToString();
                serial += sourceH.ToString();
                serial += cmsLocked.ToString();

                return serial;
            }

            public void copy(SliceSourceSettings settings)
            {
                this.name = settings.name;
                this.colourIndex = settings.colourIndex;
                this.sourceX = settings.sourceX;
                this.sourceY = settings.sourceY;
                this.sourceW = settings.sourceW;
                this.sourceH = settings.sourceH;
                this.cmsLocked = settings.cmsLocked;
            }

            public Rect rect()
            {
                return new Rect(sourceX, sourceY, sourceW, sourceH);
            }
        }

        public SliceSourceSettings settings = new SliceSourceSettings();

        public CSliceSourceData()
        {
        }

        /// <summary>
        /// Copies every setting into the new instance's own SliceSourceSettings, so later edits to
        /// one do not reach the other.
        /// </summary>
        public CSliceSourceData(CSliceSourceData sliceSource)
        {
            this.settings.name = sliceSource.settings.name;
            this.settings.colourIndex = sliceSource.settings.colourIndex;
            this.settings.sourceX = sliceSource.settings.sourceX;
            this.settings.sourceY = sliceSource.settings.sourceY;
            this.settings.sourceW = sliceSource.settings.sourceW;
            this.settings.sourceH = sliceSource.settings.sourceH;
            this.settings.cmsLocked = sliceSource.settings.cmsLocked;
        }

        public CSliceSourceData(XmlNode node, CPlayerData player)
        {
            // A null node leaves every setting at its default: empty name, colour index 0 and a
            // zero rectangle.
            if (node != null)
            {
                // The fallback arguments are evaluated before GetValue is called, so
                // UniqueSliceSourceName and UniqueSliceSourceColourIndex run even when the node
                // has the attribute.
                settings.name = Acquire.XmlHelper.GetValue(node, "name", player.UniqueSliceSourceName());
                settings.colourIndex = Acquire.XmlHelper.GetValue(node, "colourIndex", player.UniqueSliceSourceColourIndex());
                settings.sourceX = Acquire.XmlHelper.GetValue(node, "sourcex", 0);
                settings.sourceY = Acquire.XmlHelper.GetValue(node, "sourcey", 0);
                settings.sourceW = Acquire.XmlHelper.GetValue(node, "sourcew", 0);
                settings.sourceH = Acquire.XmlHelper.GetValue(node, "sourceh", 0);
                this.settings.cmsLocked = Acquire.XmlHelper.GetValue(node, "cms_locked", false);
            }
        }

        /// <summary>
        /// cmsLocked is not a parameter here and stays false.
        /// </summary>
        public CSliceSourceData(string _name, int _colourIndex, int _x, int _y, int _w, int _h)
        {
            settings.name = _name;
            settings.colourIndex = _colourIndex;
            settings.sourceX = _x;
            settings.sourceY = _y;
            settings.sourceW = _w;
            settings.sourceH = _h;
        }

        /// <summary>
        /// With bounds, the stored rectangle is shifted by the bounds' left and top; for example,
        /// left 1920, top 0, sourceX 100 and sourceY 50 give (2020, 50). Without bounds the stored
        /// coordinates come back unchanged, the same as SliceSourceSettings.rect.
        /// </summary>
        public Rect rect(Bounds bounds)
        {
            if (bounds != null)
                return new Rect(bounds.left + settings.sourceX, bounds.top + settings.sourceY, settings.sourceW, settings.sourceH);
            else
                return new Rect(settings.sourceX, settings.sourceY, settings.sourceW, settings.sourceH);

        }
    }
}
