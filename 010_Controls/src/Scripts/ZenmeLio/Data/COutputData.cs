/*
 * Describes one player output: an on-screen rectangle (x, y, w, h) and a separate content size,
 * plus CMS flags, rotation, volume, decode and fill settings, all held in a nested OutputSettings
 * object. Outputs are created from an explicit size, copied for a new owning player, or read from
 * XML. In the XML case only the content size and flags come from the data, and the on-screen size
 * takes a configured default. MakeTestCardFileName builds PNG file names from the output name and
 * on-screen size for the test-card and swatch rows.
 */
using System.Windows;
using System.Xml;
using BraraRia.Configuration;
using BraraRia.Shared;

namespace ZenmeLio.Data
{
    public class COutputData
    {
        public class OutputSettings
        {
            // public members
            public string name = "";
            /// <summary>
            /// The content size starts at CConfigs.MinContentSize cast to int, but every
            /// constructor shown overwrites it.
            /// </summary>
            public int contentW = (int)CConfigs.MinContentSize;
            public int contentH = (int)CConfigs.MinContentSize;
            public bool cmsAllowAnyMediaSize;
            public bool cmsLocked;
            public bool cmsLinkSizes;
            public string cmsTestCardFile = "";
            public string cmsSwatchFile = "";

            public int x;
            public int y;
            public int w;
            public int h;
            public int rotate;
            public int volume;
            public int cpuDecode;
            public string fill = "STRETCH";

            /// <summary>
            /// Holds the name the output had when it was built. The explicit-size and XML
            /// constructors set it from name, while copy and the copy constructor take the source's
            /// value.
            /// </summary>
            public string originalName = "";

            //==============================================================================
            public string serialize()
            {
                // The name and every numeric and flag value are joined with no separators.
                // originalName, cmsTestCardFile and cmsSwatchFile are not part of the string.
                return ""+name+contentW.ToString()+contentH.ToString()+cmsAllowAnyMediaSize.ToString()+cmsLocked.ToString()+cmsLinkSizes.ToString()+x.ToString()+y.ToString()+w.ToString()+h.ToString()+rotate.ToString()+volume.ToString()+cpuDecode.ToString()+fill.ToString();
            }

            //==============================================================================
            public void copy(OutputSettings _ouputSettings)
            {
                // Every field is copied except cmsTestCardFile and cmsSwatchFile, which keep this
                // object's own values.
                name                    = _ouputSettings.name;
                originalName            = _ouputSettings.originalName;
                contentW                = _ouputSettings.contentW;
                contentH                = _ouputSettings.contentH;
                cmsAllowAnyMediaSize    = _ouputSettings.cmsAllowAnyMediaSize;
                cmsLocked               = _ouputSettings.cmsLocked;
                cmsLinkSizes            = _ouputSettings.cmsLinkSizes;
                x                       = _ouputSettings.x;
                y                       = _ouputSettings.y;
                w                       = _ouputSettings.w;
                h                       = _ouputSettings.h;
                rotate                  = _ouputSettings.rotate;
                volume                  = _ouputSettings.volume;
                cpuDecode               = _ouputSettings.cpuDecode;
                fill                    = _ouputSettings.fill;
            }

            //==============================================================================
            public Rect rect()
            {
                // A WPF Rect throws on a negative w or h.
                Rect rect = new Rect(x, y, w, h);
                return rect;
            }

            //==============================================================================
            public int right()
            {
                // This is the exclusive right edge: x 100 and w 640 give 740.
                return x + w;
            }

            //==============================================================================
            public int bottom()
            {
                return y + h;
            }
        }


        /// <summary>
        /// The content size equals the on-screen size and the two are linked; for example, _w 1280
        /// and _h 720 give contentW 1280 and contentH 720.
        /// </summary>
        public COutputData(CPlayerData player, string _name, int _x, int _y, int _w, int _h)
        {
            parentPlayer = player;
            settings.name = _name;
            settings.originalName = settings.name;
            settings.x = _x;
            settings.y = _y;
            settings.w = _w;
            settings.h = _h;
            settings.cmsLinkSizes = true;
            settings.contentW = _w;
            settings.contentH = _h;
        }

        //==============================================================================
        public COutputData(CPlayerData player, COutputData output)
        {
            // The copy gets the new owning player and keeps the source's originalName rather than
            // resetting it to name. The test-card and swatch file names are not carried over.
            parentPlayer = player;
            settings.name = output.settings.name;
            settings.originalName = output.settings.originalName;
            settings.contentW = output.settings.contentW;
            settings.contentH = output.settings.contentH;
            settings.cmsAllowAnyMediaSize = output.settings.cmsAllowAnyMediaSize;
            settings.cmsLocked = output.settings.cmsLocked;
            settings.cmsLinkSizes = output.settings.cmsLinkSizes;
            settings.x = output.settings.x;
            settings.y = output.settings.y;
            settings.w = output.settings.w;
            settings.h = output.settings.h;
            settings.rotate = output.settings.rotate;
            settings.volume = output.settings.volume;
            settings.cpuDecode = output.settings.cpuDecode;
            settings.fill = output.settings.fill;
        }

        //==============================================================================
        public COutputData(CPlayerData player, XmlNode node)
        {
            parentPlayer = player;
            settings.name = Acquire.XmlHelper.GetValue(node, "name", "");
            settings.originalName = settings.name;
            // 0 is passed to GetValue here, unlike the MinContentSize field initializer.
            settings.contentW = Acquire.XmlHelper.GetValue(node, "width", 0);
            settings.contentH = Acquire.XmlHelper.GetValue(node, "height", 0);
            // default size of output that is onscreen can be changed
            settings.w      = (int)CConfigs.DefOutputSize.Width;
            // x, y, rotate, volume and cpuDecode are not read from the node, so they stay 0 and
            // fill stays STRETCH.
            settings.h      = (int)CConfigs.DefOutputSize.Height;
            settings.cmsAllowAnyMediaSize = Acquire.XmlHelper.GetValue(node, "cms_allowanysizemedia", false);
            settings.cmsLocked = Acquire.XmlHelper.GetValue(node, "cms_locked", false);
            settings.cmsLinkSizes = Acquire.XmlHelper.GetValue(node, "cms_linksizes", false);
        }

        //==============================================================================
        public string MakeTestCardFileName(string rowName)
        {
            // The on-screen w and h are used, not the content size. For an output named N with w
            // 640 and h 360 on the test cards row, the result is "testcard_" + SafeFilename(N) +
            // "_640_360.png".
            if (rowName == BraraRia.Shared.CShared.TestPlaylistCardsRowName)
            {
                return "testcard_" + BraraRia.Utils.SafeFilename(settings.name) + "_" + settings.w.ToString() + "_" + settings.h.ToString() + ".png";
            }
            else if (rowName == BraraRia.Shared.CShared.TestPlaylistSwatchesRowName)
            {
                return "swatch_" + BraraRia.Utils.SafeFilename(settings.name) + "_" + settings.w.ToString() + "_" + settings.h.ToString() + ".png";
            }
            // Any row name other than the two test rows gives an empty string.
            return "";
        }

        // public members
        public CPlayerData parentPlayer;

        // public variables
        public Point center = new Point(0,0);

        public OutputSettings settings = new OutputSettings();
    }
}
