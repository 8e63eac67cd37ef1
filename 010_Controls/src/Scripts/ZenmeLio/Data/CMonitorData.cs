/*
 * Describes one monitor rectangle (position, size and CMS lock flag) inside a nested
 * MonitorSettings object, created from XML, from explicit numbers or by copying another monitor.
 * The XML path clamps the position to zero or above and fills in a configured default size when
 * width or height is absent, recording that fact in noWidthHeightFound. distance measures how far
 * a point lies from the rectangle, and MonitorSettings supplies geometry helpers and a
 * concatenated serialize string.
 */
using System;
using System.Windows;
using System.Linq;
using System.Xml;
using System.Windows.Media;
using BraraRia;
using BraraRia.Configuration;

namespace ZenmeLio.Data
{
    public class CMonitorData
    {
        /// <summary>
        /// Values are copied into this instance's own MonitorSettings object, so later edits to
        /// either monitor do not affect the other.
        /// </summary>
        public CMonitorData(CMonitorData monitor)
        {
            settings.x = monitor.settings.x;
            settings.y = monitor.settings.y;
            settings.w = monitor.settings.w;
            settings.h = monitor.settings.h;
            settings.cmsLocked = monitor.settings.cmsLocked;
        }

        //==============================================================================
        public CMonitorData(XmlNode node)
        {
            // Math.Max clamps negative stored positions to 0.
            settings.x = Math.Max(0, Acquire.XmlHelper.GetValue(node, "x", 0));
            settings.y = Math.Max(0, Acquire.XmlHelper.GetValue(node, "y", 0));
            // -1 marks a missing size, so a stored value of -1 is also treated as missing.
            settings.w = Acquire.XmlHelper.GetValue(node, "cms_width", -1);
            settings.h = Acquire.XmlHelper.GetValue(node, "cms_height", -1);
            settings.cmsLocked = Acquire.XmlHelper.GetValue(node, "cms_locked", false);

            // This flag is computed before the defaults below are filled in, because afterwards w
            // and h no longer hold -1.
            noWidthHeightFound = (settings.w == -1) ||
                                 (settings.h == -1);

            if (settings.w == -1)
            {
                // The cast to int drops any fractional part of the configured default size.
                settings.w = (int)CConfigs.DefMonitorSize.Width;
            }
            if (settings.h == -1)
            {
                settings.h = (int)CConfigs.DefMonitorSize.Height;
            }
        }

        //==============================================================================
        public CMonitorData(int _x, int _y, int _w, int _h)
        {
            // The values are taken as given, with no clamping and no default size.
            settings.x = _x;
            settings.y = _y;
            settings.w = _w;
            settings.h = _h;
        }

        //==============================================================================
        public double distance(Point point)
        {
            // A WPF Rect throws on a negative width or height, so w and h must not be negative
            // here. Rect.Contains counts the edges, so a point on the border gives 0.
            Rect r = new Rect(settings.x, settings.y, settings.w, settings.h);

            if (r.Contains(point))
            {
                return 0.0;
            }

            double result;
            // For a point outside the rectangle, the result is the smallest of four DistanceToLine
            // calls over the left, top, right and bottom edges, in that order.
            result = BraraRia.GeometryUtils.DistanceToLine(settings.x, settings.y, settings.x, settings.y + settings.h, point.X, point.Y);
            result = Math.Min(result, BraraRia.GeometryUtils.DistanceToLine(settings.x, settings.y, settings.x + settings.w, settings.y, point.X, point.Y));
            result = Math.Min(result, BraraRia.GeometryUtils.DistanceToLine(settings.x + settings.w, settings.y, settings.x + settings.w, settings.y + settings.h, point.X, point.Y));
            result = Math.Min(result, BraraRia.GeometryUtils.DistanceToLine(settings.x, settings.y + settings.h, settings.x + settings.w, settings.y + settings.h, point.X, point.Y));

            return result;
        }

        public class MonitorSettings
        {
            //==============================================================================
            public string serialize()
            {
                // The values are joined with no separators, and number is not part of the string.
                return ""+x.ToString()+y.ToString()+w.ToString()+h.ToString()+cmsLocked.ToString();
            }

            //==============================================================================
            public void copy(MonitorSettings settings)
            {
                x = settings.x;
                y = settings.y;
                w = settings.w;
                h = settings.h;
                cmsLocked = settings.cmsLocked;
            }

            //==============================================================================
            public Rect rect()
            {
                Rect rect = new Rect(x, y, w, h);
                return rect;
            }

            //==============================================================================
            public PointCollection polygon()
            {
                PointCollection polyPoly;
                // The right and bottom corners sit at x+w-1 and y+h-1, the last pixel inside. For
                // example, x 0 and w 1920 give 1919 here, while right() returns 1920.
                polyPoly = new PointCollection
                {
                    new Point(x, y),
                    new Point(x + w - 1, y),
                    new Point(x + w - 1, y + h - 1),
                    new Point(x, y + h - 1)
                };

                return polyPoly;
            }

            //==============================================================================
            public int right()
            {
                return x + w;
            }

            //==============================================================================
            public int bottom()
            {
                return y + h;
            }

            // public members
            public int number;
            public int x;
            public int y;
            public int w;
            public int h;
            public bool cmsLocked;
        }

        public MonitorSettings settings = new MonitorSettings();
        /// <summary>
        /// This is true only when the XML constructor found the width or height missing; the other
        /// constructors leave it false.
        /// </summary>
        public bool noWidthHeightFound;
    }
}
