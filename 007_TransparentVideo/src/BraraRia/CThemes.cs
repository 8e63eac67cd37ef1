/*
 * Holds the application's light and dark colour palettes as static brushes and decides which of
 * the two is active. load reads a saved mode from the registry and passes it to setMode. setMode
 * resolves the mode into the shared isDarkMode flag (0 dark, 2 follow the Windows app setting,
 * anything else light), and can also write the mode back. setTheme copies the active palette into
 * one window's resource dictionary, while the get methods hand the same brushes to code that
 * colours elements directly, including alternating row colours chosen by line parity. Everything
 * reads isDarkMode at call time, so setMode must run before setTheme or any getter, and a brush
 * already handed out does not change after a mode switch until it is fetched or applied again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Acquire;

namespace BraraRia
{
    /// <summary>
    /// Every member is static and there is no per-instance state, so one mode and one palette are
    /// shared by every window and caller in the process.
    /// </summary>
    public class CThemes
    {
        /// <summary>
        /// Raw theme selector as read from or written to the registry: 0 selects dark, 2 follows
        /// the Windows app setting, and any other value selects light. Assigning it directly leaves
        /// isDarkMode unchanged, because only setMode recomputes that flag.
        /// </summary>
        public static int mode = 0;
        /// <summary>
        /// Resolved result of mode, consulted by setTheme, setToggleButton and every getter. It
        /// starts false, so until load or setMode runs the light palette is served.
        /// </summary>
        private static bool isDarkMode = false;

        /// <summary>
        /// Font that setTheme assigns to each window it styles.
        /// </summary>
        private static System.Windows.Media.FontFamily defaultFont = new System.Windows.Media.FontFamily("Segoe UI variable");
        /// <summary>
        /// Palette fields come in Light/Dark pairs. Each brush is parsed once from an ARGB hex
        /// string when the class initialises, and that same instance is then shared by every window
        /// and caller that receives it.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush colourWindowLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
        private static System.Windows.Media.SolidColorBrush colourWindowDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF333333");
        private static System.Windows.Media.SolidColorBrush colourPanelLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFDDDDDD");
        private static System.Windows.Media.SolidColorBrush colourPanelDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF444444");
        private static System.Windows.Media.SolidColorBrush colourTextLight = new SolidColorBrush(System.Windows.Media.Colors.Black);
        private static System.Windows.Media.SolidColorBrush colourTextDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
        private static System.Windows.Media.SolidColorBrush colourTextDisabledLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFBBBBBB");
        private static System.Windows.Media.SolidColorBrush colourTextDisabledDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF888888");
        private static System.Windows.Media.SolidColorBrush colourTextPendingLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffb7b900");
        private static System.Windows.Media.SolidColorBrush colourTextPendingDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffffff5a");
        private static System.Windows.Media.SolidColorBrush colourWarningLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFF0000");
        private static System.Windows.Media.SolidColorBrush colourWarningDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFc67647");
        private static System.Windows.Media.SolidColorBrush colourAlertLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFF0000");
        private static System.Windows.Media.SolidColorBrush colourAlertDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFF4500");
        /// <summary>
        /// The Alert2 pair holds the same colour in both modes, so getAlert2Colour returns the same
        /// shade either way.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush colourAlert2Light = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFffa700");
        private static System.Windows.Media.SolidColorBrush colourAlert2Dark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFffa700");

        /// <summary>
        /// The Info and Busy pairs also repeat one colour for both modes.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush colourInfoLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF6569f6");
        private static System.Windows.Media.SolidColorBrush colourInfoDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF6569f6");
        private static System.Windows.Media.SolidColorBrush colourBusyLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF0000FF");
        private static System.Windows.Media.SolidColorBrush colourBusyDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF0000FF");
        private static System.Windows.Media.SolidColorBrush colourOKLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF009900");
        private static System.Windows.Media.SolidColorBrush colourOKDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ff2f8f5e");
        /// <summary>
        /// The Insert pair is identical in both modes as well.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush colourInsertLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFF0000");
        private static System.Windows.Media.SolidColorBrush colourInsertDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFF0000");
        private static System.Windows.Media.SolidColorBrush colourInputLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
        private static System.Windows.Media.SolidColorBrush colourInputDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF2B2B2B");
        private static System.Windows.Media.SolidColorBrush colourLineLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFABADB3");
        private static System.Windows.Media.SolidColorBrush colourLineDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF6B6B6B");
        private static System.Windows.Media.SolidColorBrush colourOutlineLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFABADB3");
        private static System.Windows.Media.SolidColorBrush colourOutlineDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFAAAAAA");
        private static System.Windows.Media.SolidColorBrush colourButtonLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFCCCCCC");
        private static System.Windows.Media.SolidColorBrush colourButtonDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF2B2B2B");
        private static System.Windows.Media.SolidColorBrush colourButtonDisabledLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFDDDDDD");
        private static System.Windows.Media.SolidColorBrush colourButtonDisabledDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF3C3C3C");
        /// <summary>
        /// Action buttons have a base colour and a highlight colour per mode, and setTheme exposes
        /// both as separate resource keys.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush colourActionButtonLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFD24C");
        private static System.Windows.Media.SolidColorBrush colourActionButtonHighlightLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFE27A");
        private static System.Windows.Media.SolidColorBrush colourActionButtonDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFD4A017");
        private static System.Windows.Media.SolidColorBrush colourActionButtonHighlightDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFE0B43A");
        private static System.Windows.Media.SolidColorBrush colourHighlightLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFDDDDDD");
        private static System.Windows.Media.SolidColorBrush colourHighlightDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF666666");
        private static System.Windows.Media.SolidColorBrush colourHighlightHighlightLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFCCCCCC");
        private static System.Windows.Media.SolidColorBrush colourHighlightHighlightDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF777777");
        private static System.Windows.Media.SolidColorBrush colourSelectedLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF80b9ef");
        private static System.Windows.Media.SolidColorBrush colourSelectedDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF1e6394");
        private static System.Windows.Media.SolidColorBrush colourFileIconSelectedLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF80b9ef");
        private static System.Windows.Media.SolidColorBrush colourFileIconSelectedDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF6d8d90");
        /// <summary>
        /// Unlike most of the palette, these file-icon border and toggle brushes are public, so
        /// other code can read or reassign them directly. A reassignment takes effect on the next
        /// getter or setTheme call. The hover and selected border brushes hold one colour in both
        /// modes.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush colourFileIconBorderHoverLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffff9200");
        public static System.Windows.Media.SolidColorBrush colourFileIconBorderHoverDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffff9200");
        public static System.Windows.Media.SolidColorBrush colourFileIconBorderSelectedLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffff9200");
        public static System.Windows.Media.SolidColorBrush colourFileIconBorderSelectedDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffff9200");
        public static System.Windows.Media.SolidColorBrush colourToggleSelectedLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF18C700");
        public static System.Windows.Media.SolidColorBrush colourToggleSelectedDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF18C700");
        public static System.Windows.Media.SolidColorBrush colourToggleUnselectedLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF676767");
        public static System.Windows.Media.SolidColorBrush colourToggleUnselectedDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF444444");

        /// <summary>
        /// The output, monitor and overlay-media colours have no dark variant. Each fill uses the
        /// same RGB as its border but with alpha 0x80 (128 of 255, about half opaque), so whatever
        /// lies beneath shows through while the border stays solid.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush colourOutput = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#802E86DE");
        private static System.Windows.Media.SolidColorBrush colourOutputBorder = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF2E86DE");
        private static System.Windows.Media.SolidColorBrush colourMonitor = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#8027AE60");
        private static System.Windows.Media.SolidColorBrush colourMonitorBorder = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF27AE60");
        private static System.Windows.Media.SolidColorBrush colourOverlayMedia = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#80E67E22");
        private static System.Windows.Media.SolidColorBrush colourOverlayMediaBorder = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFE67E22");
        /// <summary>
        /// In this group only the outside-bounds colour depends on the mode; it is read through
        /// getColourOutsideBounds.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush colourOutsideBoundsLight = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFB4B4B4");
        private static System.Windows.Media.SolidColorBrush colourOutsideBoundsDark = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF222222");

        /// <summary>
        /// Each row array holds exactly two brushes, which the row getters index with lineNumber %
        /// 2 to stripe alternate rows. The first light entry is the shared, frozen Brushes.White,
        /// so unlike the other entries it cannot be modified.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush[] colourRowLight = new System.Windows.Media.SolidColorBrush[] { Brushes.White, (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFEEEEEE") };
        public static System.Windows.Media.SolidColorBrush[] colourRowDark = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF4e4e4e"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF3e3e3e") };

        /// <summary>
        /// The Dk and Dkr sets repeat the same two-row striping at progressively darker shades for
        /// each mode.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush[] colourRowLightDk = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFEAEAEA"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFDADADA") };
        public static System.Windows.Media.SolidColorBrush[] colourRowDarkDk = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF4c4c4c"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF3c3c3c") };

        public static System.Windows.Media.SolidColorBrush[] colourRowLightDkr = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFDADADA"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFCACACA") };
        public static System.Windows.Media.SolidColorBrush[] colourRowDarkDkr = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF4a4a4a"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF3a3a3a") };

        public static System.Windows.Media.SolidColorBrush[] colourRowErrorLight = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffff6565"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffed5757") };
        public static System.Windows.Media.SolidColorBrush[] colourRowErrorDark = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffc63547"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffc12f43") };

        public static System.Windows.Media.SolidColorBrush[] colourRowOKLight = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ff8cff5a"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ff7be44e") };
        public static System.Windows.Media.SolidColorBrush[] colourRowOKDark = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ff2f8f5e"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ff067647") };

        public static System.Windows.Media.SolidColorBrush[] colourRowPendingLight = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffffff5a"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffdfe44e") };
        public static System.Windows.Media.SolidColorBrush[] colourRowPendingDark = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffc6cd47"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#ffacb52d") };

        /// <summary>
        /// The hover arrays put one colour in both slots, so the hover colour is the same whatever
        /// the row parity.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush[] colourRowHoverLight = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFdff3f5"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFdff3f5") };
        public static System.Windows.Media.SolidColorBrush[] colourRowHoverDark = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF7e9ea1"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF7e9ea1") };

        /// <summary>
        /// The light hatch pair has the same values as the light Dk pair but is a separate set of
        /// brush instances.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush[] colourRowHatchLight = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFEAEAEA"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFDADADA") };
        public static System.Windows.Media.SolidColorBrush[] colourRowHatchDark = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF5f5f5f"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF4f4f4f") };

        public static System.Windows.Media.SolidColorBrush[] colourRowNoteLight = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFf3dff5"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FFe2cee4") };
        public static System.Windows.Media.SolidColorBrush[] colourRowNoteDark = new System.Windows.Media.SolidColorBrush[] { (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF9e7ea1"), (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom("#FF8d6d90") };

        /// <summary>
        /// Registry location of the saved mode. LocalMachine makes the setting machine-wide rather
        /// than per user, and writing under that hive normally needs elevated rights. These fields
        /// are public and mutable, so changing them before load redirects both reading and saving.
        /// </summary>
        public static RegistryHive Registry_Hive = RegistryHive.LocalMachine;
        public static string Registry_Path = @"Software\Example Vendor\BraraRia\";
        public static string Registry_ThemeMode = "ThemeMode";

        /// <summary>
        /// Restores the saved mode at startup with save set to false, so reading never writes back.
        /// toggleButton may be null, in which case no button is updated.
        /// </summary>
        public static void load(System.Windows.Controls.Button toggleButton = null)
        {
            // 0 is passed as the default value, and 0 resolves to dark in setMode.
            // RegistryView.Registry32 pins the 32-bit view, so on 64-bit Windows a 32-bit build
            // and a 64-bit build see the same stored value.
            setMode(RegistryUtils.GetRegistryInt(Registry_Hive, Registry_Path, Registry_ThemeMode, 0, RegistryView.Registry32), toggleButton, false);
        }

        /// <summary>
        /// Applies a mode: stores it, recomputes isDarkMode, refreshes the toggle button if one is
        /// given, and saves when asked. It does not restyle any window, so callers must run
        /// setTheme on each open window afterwards for resource-based colours to change.
        /// </summary>
        public static void setMode(int _mode, System.Windows.Controls.Button toggleButton, bool save)
        {
            mode = _mode;
            // Nested conditional: mode 2 asks Windows, mode 0 gives dark, and every other value,
            // such as 1 or a negative number, gives light. For example, mode 2 with
            // AppsUseLightTheme set to 0 gives true, and mode 1 gives false. The Windows setting
            // is sampled only here, so a later change in Windows is not seen until setMode runs
            // again.
            isDarkMode = mode == 2 ? IsWindowsDarkMode() : mode == 0 ? true : false;
            // The null check is what makes the toggleButton argument optional for load and for
            // callers that have no button.
            if (toggleButton != null)
            {
                setToggleButton(toggleButton);
            }
            // Only the raw mode is stored, not the resolved flag, so a saved 2 queries Windows
            // again at the next load.
            if (save)
            {
                // Uses the same hive, path, value name and 32-bit view that load reads, so the
                // value written here is what the next load returns.
                RegistryUtils.SetRegistryValue(Registry_Hive, Registry_Path, Registry_ThemeMode, mode, RegistryView.Registry32);
            }
        }

        /// <summary>
        /// Shows the current state on a button by setting its Content glyph, a font size for that
        /// glyph, and a tooltip. toggleButton must not be null here; setMode checks for null before
        /// calling it. The button reflects isDarkMode as of the last setMode call.
        /// </summary>
        public static void setToggleButton(System.Windows.Controls.Button toggleButton)
        {
            if (isDarkMode)
            {
                // The content is a single Private Use Area character, which displays only if the
                // button's font defines it.
                toggleButton.Content = "\uE708";
                toggleButton.FontSize = 14;
                toggleButton.ToolTip = "Dark Mode - Click to change";
            }
            else
            {
                toggleButton.Content = "\uE706";
                // The light glyph is drawn at 18 against 14 for the dark one, and each branch sets
                // its own size, so switching modes never leaves the other glyph's size behind.
                toggleButton.FontSize = 18;
                toggleButton.ToolTip = "Light Mode - Click to change";
            }
        }

        /// <summary>
        /// Themes one window: it sets the font and the application's "WindowStyle" style, then
        /// writes the active palette into the window's own resources under fixed Theme.* keys. Both
        /// branches assign the same 37 keys, so calling this again after a mode switch overwrites
        /// every entry and leaves no stale one. Elements that reference these keys through
        /// DynamicResource update at once; StaticResource references resolved earlier keep the old
        /// brush.
        /// </summary>
        public static void setTheme(Window window)
        {
            // The font is set on the window itself, so child elements that do not set their own
            // font inherit it.
            window.FontFamily = defaultFont;
            // FindResource throws if no "WindowStyle" resource can be found, and it needs
            // Application.Current, so this must run inside a running WPF application whose
            // resources are already loaded.
            window.Style = (Style)Application.Current.FindResource("WindowStyle");

            // The mode is checked at call time, so setMode or load must run first or the light
            // palette is written.
            if (isDarkMode)
            {
                // Keys are set in the window's own dictionary, so they take precedence over
                // same-named application resources for this window only; every other window needs
                // its own setTheme call.
                window.Resources["Theme.Window.Colour"] = colourWindowDark;
                window.Resources["Theme.Panel.Colour"] = colourPanelDark;
                window.Resources["Theme.Text.Colour"] = colourTextDark;
                window.Resources["Theme.Text.Disabled.Colour"] = colourTextDisabledDark;
                window.Resources["Theme.Text.Pending.Colour"] = colourTextPendingDark;
                window.Resources["Theme.Warning.Colour"] = colourWarningDark;
                window.Resources["Theme.Alert.Colour"] = colourAlertDark;
                window.Resources["Theme.Alert2.Colour"] = colourAlert2Dark;
                window.Resources["Theme.Busy.Colour"] = colourBusyDark;
                window.Resources["Theme.OK.Colour"] = colourOKDark;
                window.Resources["Theme.Input.Colour"] = colourInputDark;
                window.Resources["Theme.Line.Colour"] = colourLineDark;
                window.Resources["Theme.Button.Colour"] = colourButtonDark;
                window.Resources["Theme.Button.Disabled.Colour"] = colourButtonDisabledDark;
                window.Resources["Theme.Highlight.Colour"] = colourHighlightDark;
                window.Resources["Theme.Selected.Colour"] = colourSelectedDark;
                window.Resources["Theme.Insert.Colour"] = colourInsertDark;
                window.Resources["Theme.Outline.Colour"] = colourOutlineDark;
                window.Resources["Theme.Toggle.Selected"] = colourToggleSelectedDark;
                window.Resources["Theme.Toggle.Unselected"] = colourToggleUnselectedDark;
                window.Resources["Theme.ActionButton.Colour"] = colourActionButtonDark;
                window.Resources["Theme.ActionButton.Highlight.Colour"] = colourActionButtonHighlightDark;
                // The scroll bar keys reuse existing palette brushes. Background and border match
                // the window colour and the glyph matches the text colour. The thumb uses
                // Highlight when static and HighlightHighlight while hovered or pressed, and the
                // disabled glyph falls back to Highlight.
                window.Resources["Theme.ScrollBar.Static.Background"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.Static.Border"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.Static.Glyph"] = colourTextDark;
                window.Resources["Theme.ScrollBar.Static.Thumb"] = colourHighlightDark;
                window.Resources["Theme.ScrollBar.MouseOver.Background"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.MouseOver.Border"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.MouseOver.Glyph"] = colourTextDark;
                window.Resources["Theme.ScrollBar.MouseOver.Thumb"] = colourHighlightHighlightDark;
                window.Resources["Theme.ScrollBar.Pressed.Background"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.Pressed.Border"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.Pressed.Glyph"] = colourTextDark;
                window.Resources["Theme.ScrollBar.Pressed.Thumb"] = colourHighlightHighlightDark;
                window.Resources["Theme.ScrollBar.Disabled.Background"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.Disabled.Border"] = colourWindowDark;
                window.Resources["Theme.ScrollBar.Disabled.Glyph"] = colourHighlightDark;
            }
            else
            {
                // The light branch mirrors the dark one key for key; only the order differs, with
                // the toggle keys written last.
                window.Resources["Theme.Window.Colour"] = colourWindowLight;
                window.Resources["Theme.Panel.Colour"] = colourPanelLight;
                window.Resources["Theme.Text.Colour"] = colourTextLight;
                window.Resources["Theme.Text.Disabled.Colour"] = colourTextDisabledLight;
                window.Resources["Theme.Text.Pending.Colour"] = colourTextPendingLight;
                window.Resources["Theme.Warning.Colour"] = colourWarningLight;
                window.Resources["Theme.Alert.Colour"] = colourAlertLight;
                window.Resources["Theme.Alert2.Colour"] = colourAlert2Light;
                window.Resources["Theme.Busy.Colour"] = colourBusyLight;
                window.Resources["Theme.OK.Colour"] = colourOKLight;
                window.Resources["Theme.Input.Colour"] = colourInputLight;
                window.Resources["Theme.Line.Colour"] = colourLineLight;
                window.Resources["Theme.Button.Colour"] = colourButtonLight;
                window.Resources["Theme.Button.Disabled.Colour"] = colourButtonDisabledLight;
                window.Resources["Theme.Highlight.Colour"] = colourHighlightLight;
                window.Resources["Theme.Selected.Colour"] = colourSelectedLight;
                window.Resources["Theme.Insert.Colour"] = colourInsertLight;
                window.Resources["Theme.Outline.Colour"] = colourOutlineLight;
                window.Resources["Theme.ActionButton.Colour"] = colourActionButtonLight;
                window.Resources["Theme.ActionButton.Highlight.Colour"] = colourActionButtonHighlightLight;
                window.Resources["Theme.ScrollBar.Static.Background"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.Static.Border"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.Static.Glyph"] = colourTextLight;
                window.Resources["Theme.ScrollBar.Static.Thumb"] = colourHighlightLight;
                window.Resources["Theme.ScrollBar.MouseOver.Background"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.MouseOver.Border"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.MouseOver.Glyph"] = colourTextLight;
                window.Resources["Theme.ScrollBar.MouseOver.Thumb"] = colourHighlightHighlightLight;
                window.Resources["Theme.ScrollBar.Pressed.Background"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.Pressed.Border"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.Pressed.Glyph"] = colourTextLight;
                window.Resources["Theme.ScrollBar.Pressed.Thumb"] = colourHighlightHighlightLight;
                window.Resources["Theme.ScrollBar.Disabled.Background"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.Disabled.Border"] = colourWindowLight;
                window.Resources["Theme.ScrollBar.Disabled.Glyph"] = colourHighlightLight;
                // The toggle resources are the same brushes getColourToggle returns, so code-set
                // and resource-set toggles agree.
                window.Resources["Theme.Toggle.Selected"] = colourToggleSelectedLight;
                window.Resources["Theme.Toggle.Unselected"] = colourToggleUnselectedLight;
            }
        }


        //**************************************************************
        //* GET ROW COLOUR
        //**************************************************************

        public static SolidColorBrush getRowColour(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowDark[lineNumber % 2];
            }
            else
            {
                return colourRowLight[lineNumber % 2];
            }
        }

        /// <summary>
        /// Same parity striping as getRowColour, using the darker Dk pair for the current mode.
        /// </summary>
        public static SolidColorBrush getRowColourDk(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowDarkDk[lineNumber % 2];
            }
            else
            {
                return colourRowLightDk[lineNumber % 2];
            }
        }

        /// <summary>
        /// Same parity striping, using the darkest Dkr pair.
        /// </summary>
        public static SolidColorBrush getRowColourDkr(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowDarkDkr[lineNumber % 2];
            }
            else
            {
                return colourRowLightDkr[lineNumber % 2];
            }
        }

        /// <summary>
        /// Hatch striping with the same parity rule and the same non-negative requirement on
        /// lineNumber.
        /// </summary>
        public static SolidColorBrush getRowColourHatch(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowHatchDark[lineNumber % 2];
            }
            else
            {
                return colourRowHatchLight[lineNumber % 2];
            }
        }

        /// <summary>
        /// Error-row striping; both modes give two close reddish shades chosen by lineNumber % 2.
        /// </summary>
        public static SolidColorBrush getRowColourError(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowErrorDark[lineNumber % 2];
            }
            else
            {
                return colourRowErrorLight[lineNumber % 2];
            }
        }

        /// <summary>
        /// Note-row striping with the same parity rule.
        /// </summary>
        public static SolidColorBrush getRowColourNote(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowNoteDark[lineNumber % 2];
            }
            else
            {
                return colourRowNoteLight[lineNumber % 2];
            }
        }

        /// <summary>
        /// OK-row striping with the same parity rule.
        /// </summary>
        public static SolidColorBrush getRowColourOK(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowOKDark[lineNumber % 2];
            }
            else
            {
                return colourRowOKLight[lineNumber % 2];
            }
        }

        /// <summary>
        /// Because both hover entries are the same brush, the parity here never changes the result.
        /// </summary>
        public static SolidColorBrush getRowColourHover(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowHoverDark[lineNumber % 2];
            }
            else
            {
                return colourRowHoverLight[lineNumber % 2];
            }
        }

        /// <summary>
        /// Parameterless form: passing 0 is enough because every hover slot holds the same brush.
        /// </summary>
        public static SolidColorBrush getRowColourHover()
        {
            return getRowColourHover(0);
        }

        /// <summary>
        /// The border flag picks the opaque brush and otherwise the half-transparent fill; the
        /// result is the same in both modes.
        /// </summary>
        public static SolidColorBrush getColourOutput(bool border)
        {
            return border ? colourOutputBorder : colourOutput;
        }

        /// <summary>
        /// Same fill or border choice for the monitor colour, also independent of the mode.
        /// </summary>
        public static SolidColorBrush getColourMonitor(bool border)
        {
            return border ? colourMonitorBorder : colourMonitor;
        }

        /// <summary>
        /// Same fill or border choice for the overlay-media colour.
        /// </summary>
        public static SolidColorBrush getColourOverlayMedia(bool border)
        {
            return border ? colourOverlayMediaBorder : colourOverlayMedia;
        }

        /// <summary>
        /// Returns the same brushes that setTheme stores under Theme.Toggle.Selected and
        /// Theme.Toggle.Unselected. The selected colour is identical in both modes, so only the
        /// unselected colour changes with the mode.
        /// </summary>
        public static SolidColorBrush getColourToggle(bool selected)
        {
            if (isDarkMode)
            {
                return selected ? colourToggleSelectedDark : colourToggleUnselectedDark;
            }
            else
            {
                return selected ? colourToggleSelectedLight : colourToggleUnselectedLight;
            }
        }

        /// <summary>
        /// Picks the dark or light shade from isDarkMode alone, with no array or parity involved.
        /// </summary>
        public static SolidColorBrush getColourOutsideBounds()
        {
            return isDarkMode ? colourOutsideBoundsDark : colourOutsideBoundsLight;
        }

        /// <summary>
        /// Pending-row striping with the same parity rule and the same non-negative requirement.
        /// </summary>
        public static SolidColorBrush getRowColourPending(int lineNumber)
        {

            if (isDarkMode)
            {
                return colourRowPendingDark[lineNumber % 2];
            }
            else
            {
                return colourRowPendingLight[lineNumber % 2];
            }
        }

        /// <summary>
        /// The single-brush getters from here on return the same instances setTheme puts in window
        /// resources; getWindowColour, for example, matches Theme.Window.Colour. They serve code
        /// that sets colours directly, and a brush fetched here keeps its colour when the mode
        /// later switches.
        /// </summary>
        public static SolidColorBrush getWindowColour()
        {
            if (isDarkMode)
            {
                return colourWindowDark;
            }
            else
            {
                return colourWindowLight;
            }
        }

        public static SolidColorBrush getPanelColour()
        {
            if (isDarkMode)
            {
                return colourPanelDark;
            }
            else
            {
                return colourPanelLight;
            }
        }

        public static SolidColorBrush getLineColour()
        {
            if (isDarkMode)
            {
                return colourLineDark;
            }
            else
            {
                return colourLineLight;
            }
        }


        /// <summary>
        /// The same instance setTheme stores as Theme.Button.Colour.
        /// </summary>
        public static SolidColorBrush getButtonColour()
        {
            if (isDarkMode)
            {
                return colourButtonDark;
            }
            else
            {
                return colourButtonLight;
            }
        }

        /// <summary>
        /// The same instance setTheme stores as Theme.Selected.Colour.
        /// </summary>
        public static SolidColorBrush getSelectedColour()
        {
            if (isDarkMode)
            {
                return colourSelectedDark;
            }
            else
            {
                return colourSelectedLight;
            }
        }

        /// <summary>
        /// File-icon selection has its own pair, which matches the general selected colour in light
        /// mode but differs from it in dark mode.
        /// </summary>
        public static SolidColorBrush getFileIconSelectedColour()
        {
            if (isDarkMode)
            {
                return colourFileIconSelectedDark;
            }
            else
            {
                return colourFileIconSelectedLight;
            }
        }


        /// <summary>
        /// Both fields hold the same colour, so the branch only matters if one of these public
        /// fields is reassigned.
        /// </summary>
        public static SolidColorBrush getFileIconBorderSelectedColour()
        {
            if (isDarkMode)
            {
                return colourFileIconBorderSelectedDark;
            }
            else
            {
                return colourFileIconBorderSelectedLight;
            }
        }

        /// <summary>
        /// Same as the selected border: the two fields are equal unless reassigned elsewhere.
        /// </summary>
        public static SolidColorBrush getFileIconBorderHoverColour()
        {
            if (isDarkMode)
            {
                return colourFileIconBorderHoverDark;
            }
            else
            {
                return colourFileIconBorderHoverLight;
            }
        }


        public static SolidColorBrush getWarningColour()
        {
            if (isDarkMode)
            {
                return colourWarningDark;
            }
            else
            {
                return colourWarningLight;
            }
        }

        /// <summary>
        /// Both modes hold the same colour, so this returns the same shade either way.
        /// </summary>
        public static SolidColorBrush getAlert2Colour()
        {
            if (isDarkMode)
            {
                return colourAlert2Dark;
            }
            else
            {
                return colourAlert2Light;
            }
        }


        /// <summary>
        /// setTheme never writes the Info colour into window resources, so within this class this
        /// getter is the only way to reach it. The colour is the same in both modes.
        /// </summary>
        public static SolidColorBrush getInfoColour()
        {
            if (isDarkMode)
            {
                return colourInfoDark;
            }
            else
            {
                return colourInfoLight;
            }
        }


        /// <summary>
        /// Both modes hold the same colour here too.
        /// </summary>
        public static SolidColorBrush getBusyColour()
        {
            if (isDarkMode)
            {
                return colourBusyDark;
            }
            else
            {
                return colourBusyLight;
            }
        }


        /// <summary>
        /// The dark OK colour equals the first entry of colourRowOKDark in value, but it is a
        /// separate brush instance.
        /// </summary>
        public static SolidColorBrush getOKColour()
        {
            if (isDarkMode)
            {
                return colourOKDark;
            }
            else
            {
                return colourOKLight;
            }
        }


        /// <summary>
        /// Both modes hold the same colour.
        /// </summary>
        public static SolidColorBrush getInsertColour()
        {
            if (isDarkMode)
            {
                return colourInsertDark;
            }
            else
            {
                return colourInsertLight;
            }
        }

        /// <summary>
        /// The same instance setTheme stores as Theme.Text.Colour; in light mode it is a
        /// SolidColorBrush built from Colors.Black rather than parsed from a string.
        /// </summary>
        public static SolidColorBrush getTextColour()
        {
            if (isDarkMode)
            {
                return colourTextDark;
            }
            else
            {
                return colourTextLight;
            }
        }

        public static SolidColorBrush getTextPendingColour()
        {
            if (isDarkMode)
            {
                return colourTextPendingDark;
            }
            else
            {
                return colourTextPendingLight;
            }
        }

        /// <summary>
        /// The same instance setTheme uses for Theme.Highlight.Colour and for the static scroll bar
        /// thumb.
        /// </summary>
        public static SolidColorBrush getHighlightColour()
        {

            if (isDarkMode)
            {
                return colourHighlightDark;
            }
            else
            {
                return colourHighlightLight;
            }
        }

        public static SolidColorBrush getTextDisabledColour()
        {
            if (isDarkMode)
            {
                return colourTextDisabledDark;
            }
            else
            {
                return colourTextDisabledLight;
            }
        }


        /// <summary>
        /// Exposes the resolved flag, not mode; with mode 2 it reports what Windows said at the
        /// last setMode call.
        /// </summary>
        public static bool IsDarkMode()
        {
            return isDarkMode;
        }


        /// <summary>
        /// Builds a bitmap from an absolute URI and returns null instead of throwing on any
        /// failure. That includes a null or relative name, which fails the UriKind.Absolute
        /// requirement, and any exception from creating the BitmapImage, so callers must handle
        /// null.
        /// </summary>
        private static ImageSource LoadResource(string name)
        {
            try
            {
                return new BitmapImage(new Uri(name, UriKind.Absolute));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the per-user Windows setting for app themes. It returns true only when the value
        /// exists as an integer equal to 0. A missing key, a missing value or a value of another
        /// type all fall back to false, meaning light.
        /// </summary>
        public static bool IsWindowsDarkMode()
        {
            // OpenSubKey returns null when the key is absent. The using statement then has nothing
            // to dispose, and the ?. below turns the lookup into null instead of throwing.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
            {
                // The is-pattern both type-checks and unpacks: a DWORD value comes back boxed as
                // int, while a string or any other type fails the pattern and falls through to
                // false.
                if (key?.GetValue("AppsUseLightTheme") is int val)
                    return val == 0; // 0 = dark, 1 = light
            }
            return false; // default to light if not found
        }


    }
}
