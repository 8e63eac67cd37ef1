/*
 * Defines the plain records that CConfigs loads and saves, a named font style and a positioned
 * text block, plus the enums whose integer values are stored in the settings file.
 */
namespace BraraRia.Configuration
{
    // In the order of the text dialogue's ComboBoxes.
    public enum HAlign { haLeft, haCentre, haRight }
    public enum VAlign { vaTop, vaCentre, vaBottom }
    public enum ShadowBlur { sbNone, sbLow, sbMedium, sbHigh }

    public class CSettingsFont
    {
        public string id = "";
        public string name = "Arial";
        public int size = 20;
        public bool bold = false;
        public bool italic = false;
    }

    public class CSettingsText
    {
        public string content = "";
        public string font = "";
        public string colour = "#000000";
        public HAlign hAlign = HAlign.haCentre;
        public VAlign vAlign = VAlign.vaCentre;
        public bool wrap = false;
        public bool ellipses = false;

        public int left = 0;
        public int top = 0;
        public int width = 0;
        public int height = 0;

        public int paddingLeft = 0;
        public int paddingTop = 0;
        public int paddingRight = 0;
        public int paddingBottom = 0;

        public bool shadowEnabled = false;
        public string shadowColour = "#000000";
        public int shadowX = 4;
        public int shadowY = 4;
        public ShadowBlur shadowBlur = ShadowBlur.sbLow;

        /// <summary>
        /// All-zero coordinates mean no position was set; any single non-zero value, e.g. top 10
        /// with the rest 0, counts as having one.
        /// </summary>
        public bool hasPosition()
        {
            return left != 0 || top != 0 || width != 0 || height != 0;
        }

        /// <summary>
        /// Same rule for padding: true when any side is non-zero.
        /// </summary>
        public bool hasPadding()
        {
            return paddingLeft != 0 || paddingTop != 0 || paddingRight != 0 || paddingBottom != 0;
        }
    }
}
