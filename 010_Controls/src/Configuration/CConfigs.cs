#pragma warning disable CS1591 // Missing XML documentation

#if !TORRITRO
using ZenmeLio.Data;
#endif
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BraraRia.Configuration
{
    public partial class CConfigs
    {
        public CConfigs()
        {
        }

#if !TORRITRO
        private static MemoryStream GetResourceMemStream(string name)
        {
            Assembly a = Assembly.GetEntryAssembly();
            ResourceManager rm = new ResourceManager(a.GetName().Name + ".Properties.Resources", a);

            byte[] buffer = (byte[])rm.GetObject(name);
            if (buffer != null)
            {
                return new MemoryStream(buffer);
            }
            else
            {
                return null;
            }
        }
#endif

        //
        //  Main App state
        #region Main App State

        public static WindowState windowState = WindowState.Normal;

        public static Rect windowArea = new Rect(0, 0, 0, 0);

        public static string projectId = "";
        public static string projectMediaRoot = "";
        public static string projectMediaDir = "";
        public static string projectWidgetsDir = "";
        public static string acquireWidgetsRepo = "";
        public static string acquireTransitionsRepo = "";
        public static string projectBackupDir = "";

        public static string playlistDataMediaFolder = "Always Send" + "\\" + "PlaylistData" + "\\" + "Media" + "\\";
        public static string backupDir = "Never Send" + "\\" + "Backups" + "\\";

        #endregion

        #region Registry Data

        public static RegistryHive Registry_Hive = RegistryHive.LocalMachine;
        public static string Registry_PathBraraRia = @"Software\Working Solutions\BraraRia\";

        public static string Registry_FileViewMode = "FileViewMode";
        public static string Registry_FileSortMode = "FileSortMode";

        public static string Registry_WindowState = "OverlaysState";
        public static string Registry_WindowDims = "OverlaysDims";

        public static void SaveFileViewMode(ViewMode viewMode)
        {
            fileViewMode = viewMode;
            Acquire.RegistryUtils.SetRegistryValue(Registry_Hive, CConfigs.Registry_PathBraraRia, CConfigs.Registry_FileViewMode, (int)viewMode, RegistryView.Registry32);
        }

        public static void SaveFileSortMode(SortMode sortMode)
        {
            fileSortMode = sortMode;
            Acquire.RegistryUtils.SetRegistryValue(Registry_Hive, CConfigs.Registry_PathBraraRia, CConfigs.Registry_FileSortMode, (int)sortMode, RegistryView.Registry32);
        }

        public static bool editWidgetConfig(string widgetConfigFilename, string groupName)
        {
            bool xx = Utils.editWidgetConfig(CConfigs.projectMediaRoot, CConfigs.playlistDataMediaFolder, CConfigs.projectWidgetsDir + widgetConfigFilename, 0, groupName, false);
            return xx;
        }


        public static void LoadWindowState()
        {
            windowState = Acquire.RegistryUtils.GetRegistryWindowState(Registry_Hive, Registry_PathBraraRia, Registry_WindowState, WindowState.Normal,RegistryView.Registry32);
            string dims = Acquire.RegistryUtils.GetRegistryString(Registry_Hive, Registry_PathBraraRia, Registry_WindowDims, "",RegistryView.Registry32);
            string[] bits = dims.Split(',');
            if (bits.Length == 4)
            {
                if (double.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left))
                {
                    windowArea.X = left;
                }
                if (double.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double top))
                {
                    windowArea.Y = top;
                }
                if (double.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double width))
                {
                    windowArea.Width = width;
                }
                if (double.TryParse(bits[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
                {
                    windowArea.Height = height;
                }
            }
        }

        public static void SaveWindowState(WindowState _windowState, double left, double top, double width, double height)
        {
            windowState = _windowState;
            Acquire.RegistryUtils.SetRegistryValue(Registry_Hive, Registry_PathBraraRia, Registry_WindowState, (int)windowState, RegistryView.Registry32);
            windowArea.X = left;
            windowArea.Y = top;
            windowArea.Width = width;
            windowArea.Height = height;
            Acquire.RegistryUtils.SetRegistryValue(Registry_Hive, Registry_PathBraraRia, Registry_WindowDims, left.ToString(CultureInfo.InvariantCulture) + "," + top.ToString(CultureInfo.InvariantCulture) + "," + width.ToString(CultureInfo.InvariantCulture) + "," + height.ToString(CultureInfo.InvariantCulture),RegistryView.Registry32);
        }

        #endregion

        //---------------------------------------------------------
        //
        // Live Preview
        //

        #region Live Preview Members

        //  how often to ping Acquire
        public static int LivePreviewPingMS = 5000;

        //  how often to poll Acquire for info (and allow manual refresh)
        public static int LivePreviewSampleMS = 150;

        //  how long to wait for a reply to the server file listing request before assuming failure
        public static int LivePreviewFilelistRequestTimeout = 10000;

        // looks
        public static string LivePreviewStatusIconOK = "\uEC61";
        public static string LivePreviewStatusIconError = "\uE814";
        public static string LivePreviewStatusIconBusy = "\uF16A";
        public static string LivePreviewStatusIconInfo = "\uF167";

        //  how long to stay busy
        public static int LivePreviewBusyMS = 2000;

        // min time between process that started Test Cards dialogue & Live Preview opened
        public static int LivePreviewMinTestcardProcess = 500;

        // Test Cards Locations
        public static string LivePreviewCurrentPlaylistTag = "//Current Playlist//";
        public static string LivePreviewTestCardsTag = "//Test Cards//";

        #endregion

#if !TORRITRO
        //---------------------------------------------------------
        // Fonts
        //
        public static FontFamily defaultFont = new FontFamily("Segoe UI variable");
        public static Cursor DragGroupCursor = System.Windows.Input.Cursors.ScrollS;
#endif

        //---------------------------------------------------------
        // Files
        //
        public static string groupsFile = "groups.xml";
        public static string mappingsFile = "mappings.xml";
        public static string alertsFile = "networkalerts.xml";
        public static string overlaysFile = "overlays.xml";

        public static string alertsServersFile = @"Never Send\servers.xml";
        public static string networkTargetsFile = @"Never Send\networktargets.xml";
        public static string livePreviewCardsFolder = @"Never Send\LivePreviewTestCards\";




#if !TORRITRO
        //---------------------------------------------------------
        // Colours
        //
        public static SolidColorBrush[] sliceColours = new SolidColorBrush[]
        {
            (SolidColorBrush)new BrushConverter().ConvertFrom("#e6194B"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#3cb44b"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#ffe119"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#4363d8"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#f58231"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#911eb4"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#00bfff"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#f032e6"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#bfef45"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#fabed4"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#469990"),

            //  NOTE: must be opaque as used for background of primaries/secondaries when not primary/paired
            (SolidColorBrush)new BrushConverter().ConvertFrom("#dcbeff"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#9A6324"),
			//  has to be always visible as background of toggle/slider primary/paired
			(SolidColorBrush)new BrushConverter().ConvertFrom("#fffac8"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#800000"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#aaffc3"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#808000"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#ffd8b1"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#000075"),
            (SolidColorBrush)new BrushConverter().ConvertFrom("#a9a9a9"),
        };


        public static SolidColorBrush colourTransparent = (SolidColorBrush)new BrushConverter().ConvertFrom("#00000000");

        public static SolidColorBrush colourController = null;

        public static SolidColorBrush colourBorderController = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF00D6FF");
        public static SolidColorBrush colourGripHighlight = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFF0000");
        public static SolidColorBrush colourThumbBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
        public static SolidColorBrush colourThumbBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");
        public static SolidColorBrush colourIconBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFBFD641");
        public static SolidColorBrush colourIconBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF7F8F25");

        public static SolidColorBrush colourFileErrorBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFF0000");
        public static SolidColorBrush colourFileErrorBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF000000");


        private static MemoryStream ms1 = GetResourceMemStream("rotate");
        private static MemoryStream ms2 = GetResourceMemStream("EW");
        private static MemoryStream ms3 = GetResourceMemStream("NS");
        private static MemoryStream ms4 = GetResourceMemStream("NWSE");
        private static MemoryStream ms5 = GetResourceMemStream("SWNE");
        private static MemoryStream ms6 = GetResourceMemStream("Cross");

        public static System.Windows.Input.Cursor RotateCursor = ms1 != null ? new Cursor(ms1) : null;
        public static System.Windows.Input.Cursor EWCursor = ms2 != null ? new Cursor(ms2) : null;
        public static System.Windows.Input.Cursor NSCursor = ms3 != null ? new Cursor(ms3) : null;
        public static System.Windows.Input.Cursor NWSECursor = ms4 != null ? new Cursor(ms4) : null;
        public static System.Windows.Input.Cursor SWNECursor = ms5 != null ? new Cursor(ms5) : null;
        public static System.Windows.Input.Cursor CrossCursor = ms6 != null ? new Cursor(ms6) : null;
        public static System.Windows.Input.Cursor[] resizeCursors =
        {
            NWSECursor,
            NSCursor,
            SWNECursor,
            EWCursor,
            NWSECursor,
            NSCursor,
            SWNECursor,
            EWCursor,
        };
        public static System.Windows.Input.Cursor DragPlayerCursor = System.Windows.Input.Cursors.ScrollE;
        public static System.Windows.Input.Cursor DragOverlayCursor = System.Windows.Input.Cursors.ScrollE;

        public static bool stickRotate = true;

        //
        // Size Constants for views
        public static double ScaleDefault = 0.25f;
        public static double DefScaleMin = 0.01f;
        public static double DefScaleMax = 3.0f;
        public static double ScaleMult = 1.1f;


        //
        // Size Constants for 3d positions
        public static double PolyMinPos = -100000.0f;
        public static double PolyMaxPos = 100000.0f;

        //
        // Size Constants for content + media sizes
        public static double PolyMinSize = 10.0f;
        public static double PolyMaxSize = 16384.0f;


        public static double MaxMonitorNumber = 1000.0;
        //
        // Relationshsip between canvas output size (in pixels) and actual content size in pixels.
        public static double MinContentSize = 10.0f;
        public static double MaxContentSize = 16384.0f;
        public static double MaxEngineCanvasSize = 16384.0f;

        public static Size DefOutputSize = new Size(1000.0f, 1000.0f);
        public static Size DefMonitorSize = new Size(1080.0f, 1080.0f);
        public static Size DefSliceSourceSize = new Size(1080.0f, 1080.0f);

        public static Point DefPanOffset = new Point(100.0f, 100.0f);


        public static string[] CanvasNames =
        {
            "Canvas",
            "Displays",
            "Overlays"
        };
#endif

        public static string acquireFolder = Acquire.ExternalEvents.findAcquireFolder();

        public static int SnapPixels = 30;


        public static string[] ViewModeNames =
        {
            "View List",
            "View Icons",
            "View Large Icons"
        };
        public static string[] ViewModeIcons =
        {
            "\xE14C",
            "\xE138",
            "\xE739"
        };

        public static string[] SortModeNames =
        {
            "Sort by Date",
            "Sort by Name"
        };
        public static string[] SortModeIcons =
        {
            "\xE163",
            "\xE185"
        };

        public enum ViewMode
        {
            vmIcons,
            vmList,
            vmLargeIcons
        }

        public static ViewMode fileViewMode = ViewMode.vmIcons;

        public enum SortMode
        {
            smAlpha,
            smDate
        }

        public static SortMode fileSortMode = SortMode.smAlpha;


#if !TORRITRO
        public struct ToCopy
        {
            public CGroupData groupData;
            public CPlayerData playerData;
            public COutputData outputData;
            public CMonitorData monitorData;
            public CSliceSourceData sliceSourceData;
            public CSliceGroupData sliceGroupData;
            public COverlay overlay;
            public COverlayMedia overlayMedia;

            public ToCopy()
            {
                groupData = null;
                playerData = null;
                outputData = null;
                monitorData = null;
                sliceSourceData = null;
                sliceGroupData = null;
                overlay = null;
                overlayMedia = null;
            }

            public void clear()
            {
                groupData = null;
                playerData = null;
                outputData = null;
                monitorData = null;
                sliceSourceData = null;
                sliceGroupData = null;
                overlay = null;
                overlayMedia = null;
            }
        }

        public enum CoordsMode
        {
            cmRectangle,
            cmFreeform,
            // The rectangle mode's other names
            cmRect = cmRectangle,
            cmGeometric = cmRectangle,
            cmClassic = cmRectangle
        }

        public enum CellStyle
        {
            sPlayer,
            sGroup,
            sAddPlayer,
            sAddGroup,
            sEmpty,
            sHover,
            sOverlay,
            sAddOverlay,
        }

        //  pair of group & player when viewing the content window of a player
        //
        public struct CellSource
        {
            public CPlayerData player;
            public COverlaysPlayer overlaysPlayer;

            public COverlay overlay;
            public CGroupData group;
            public CellSource()
            {
                player = null;
                overlaysPlayer = null;
                overlay = null;
                group = null;
            }
        }
#endif


        //---------------------------------------------------------
        // Media types enum
        //
        public enum MediaUsage
        {
            muAll,
            muNormal,
            muTransition,
            muMain
        }


    }
}

#pragma warning restore CS1591 // Missing XML documentation
