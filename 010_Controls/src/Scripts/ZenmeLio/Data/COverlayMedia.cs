/*
 * Represents one media item inside an overlay: its name, integer rectangle, rotation, volume,
 * decode value, file, duration, completion behaviour and CMS lock. Items are created blank, read
 * from XML, or cloned from another item, and a clone asks the parent COverlay for a name through
 * uniqueMediaName. The completion behaviour is stored as the Value string of one of the static
 * OnCompleteType records, with repeat as the default.
 */
using System.Windows;
using System.ComponentModel.Design;
using BraraRia.Shared;
using BraraRia.Dialogues;
using System.Xml;

namespace ZenmeLio.Data
{
    public class COverlayMedia
    {
        /// <summary>
        /// Value is the string kept in onComplete and read from XML; DisplayName is the label text,
        /// such as "Loop" for "repeat".
        /// </summary>
        public record OnCompleteType(string Value, string DisplayName);

        public static OnCompleteType OC_NONE = new OnCompleteType("none", "None");
        public static OnCompleteType OC_HIDE = new OnCompleteType("hide", "Hide");
        public static OnCompleteType OC_REPEAT = new OnCompleteType("repeat", "Loop");

        public string serialize()
        {
            // parent and center are not part of the string, and the values are joined with no
            // separators.
            return ""+name+x.ToString()+y.ToString()+w.ToString()+h.ToString()+rotate.ToString()+volume.ToString()+cpuDecode.ToString()+file+duration.ToString()+onComplete+cmsLocked.ToString();
        }
        //==============================================================================
        public COverlayMedia(COverlay _parent)
        {
            // A blank item keeps its field defaults, including volume 0, whereas the XML
            // constructor falls back to 100.
            parent = _parent;
        }

        //==============================================================================
        public COverlayMedia(COverlay _parent, XmlNode node)
        {
            parent = _parent;

            // A null node leaves every field at its default.
            if (node != null)
            {
                name        = Acquire.XmlHelper.GetValue(node, "name", "");
                x           = Acquire.XmlHelper.GetValue(node, "x", 0);
                y           = Acquire.XmlHelper.GetValue(node, "y", 0);
                w           = Acquire.XmlHelper.GetValue(node, "w", 0);
                h           = Acquire.XmlHelper.GetValue(node, "h", 0);
                rotate      = Acquire.XmlHelper.GetValue(node, "rotate", 0);
                volume      = Acquire.XmlHelper.GetValue(node, "volume", 100);
                cpuDecode   = Acquire.XmlHelper.GetValue(node, "cpuDecode", 0);
                file        = Acquire.XmlHelper.GetValue(node, "file", "");
                duration    = Acquire.XmlHelper.GetValue(node, "duration", 0);
                // The oncomplete string is stored as read and is not checked against the three
                // OnCompleteType values.
                onComplete  = Acquire.XmlHelper.GetValue(node, "oncomplete", COverlayMedia.OC_REPEAT.Value);
                cmsLocked   = Acquire.XmlHelper.GetValue(node, "cmsLocked", false);
            }
        }

        //==============================================================================
        public COverlayMedia(COverlay _parent, COverlayMedia media)
        {
            parent = _parent;
            // The name comes from the parent's uniqueMediaName, given the source's name; the
            // remaining values are copied as they are.
            name = parent.uniqueMediaName(media.name);
            x = media.x;
            y = media.y;
            w = media.w;
            h = media.h;
            rotate = media.rotate;
            volume = media.volume;
            cpuDecode = media.cpuDecode;
            file = media.file;
            duration = media.duration;
            onComplete = media.onComplete;
        }

        //==============================================================================
        public Rect rect()
        {
            Rect rect = new Rect(x, y, w, h);
            return rect;
        }

        //==============================================================================
        public void setRect(Rect rect)
        {
            // The casts truncate toward zero: Rect(10.7, 5.2, 99.9, 50.5) becomes x 10, y 5, w 99
            // and h 50.
            x = (int)rect.X;
            y = (int)rect.Y;
            w = (int)rect.Width;
            h = (int)rect.Height;
        }

        // public members
        public COverlay parent;
        public string name = "";
        public int x;
        public int y;
        public int w;
        public int h;
        public int rotate;
        public int volume;
        public int cpuDecode;
        public string file = "";
        public int duration = 0;
        public string onComplete = OC_REPEAT.Value;
        public Point center = new Point(0,0);
        public bool cmsLocked = false;
    }
}
