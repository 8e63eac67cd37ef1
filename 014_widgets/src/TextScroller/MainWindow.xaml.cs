/*
 * Settings window for a text scroller widget. The constructor reads command-line switches, stops
 * the process unless both a config file and a media directory were given, then loads a CConfigs
 * object and copies its values into the numeric, text and combo controls. Font and text entries
 * are edited through dialogs that change m_configs directly, after which the list boxes are
 * rebuilt and button visibility refreshed. Only OK copies the control values back and calls Save;
 * Cancel closes without saving anything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls;
using BraraRia.Dialogues;

namespace TextScroller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor; list box rows are rebuilt from its fonts and texts
        /// lists in the same order, so a list box index doubles as an index into those lists.
        /// </summary>
        CConfigs m_configs;

        public MainWindow()
        {

            InitializeComponent();

            // The themes are loaded first so that setTheme has something to apply to this window.
            CThemes.load(null);
            CThemes.setTheme(this);

            string mediaRoot = "";
            string configFile = "";
            string outputFile = "";


            // Each switch takes the following argument as its value; the i < args.Length - 1 test
            // skips a switch that is the last argument.
            var args = Environment.GetCommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {

                if (args[i] == "-mr" && i < args.Length - 1) // mediafilesroot
                {
                    mediaRoot = args[i + 1];
                }

                if (args[i] == "-cf" && i < args.Length - 1) // config file
                {
                    configFile = args[i + 1];
                }

                if (args[i] == "-md" && i < args.Length - 1) // media directory
                {
                    // mediaRoot is read at the moment -md is met, so -mr must come before -md on
                    // the command line for the root to be prefixed.
                    outputFile = CConfigs.IncludeTrailingPathDelimiter(mediaRoot) + args[i + 1];
                }

                if (args[i] == "-mw" && i < args.Length - 1) // app window handle
                {
                    int _APPWIN = int.Parse(args[i + 1]);
                }

                if (args[i] == "-gn" && i < args.Length - 1) // group name
                {
                    string gn = args[i + 1];
                }

            }

            // outputFile is used only for this presence check and is not passed to CConfigs.
            if (String.IsNullOrEmpty(outputFile) || string.IsNullOrEmpty(configFile))
            {
                MessageBox.Show($"This Widget App can only be run from within the Advanced Player Editor.", "Error");
                // Exits before m_configs exists, so nothing below runs without both switches.
                Environment.Exit(1);
            }

            m_configs = new CConfigs(mediaRoot, configFile);

            // The range is in seconds (604800 for a week) while the stored duration is in
            // milliseconds, so 90000 ms is shown as 90 and turned back into 90000 on OK.
            numDuration.SetRange(0, 60 * 60 * 24 * 7); // one week
            numDuration.SetValue(m_configs.duration / 1000);

            // Unlike duration, startEarly stays in milliseconds, so the upper bound is 600000.
            numStartEarly.SetRange(0, 10 * 60 * 1000); // 0-10mins in ms
            numStartEarly.SetValue(m_configs.startEarly);

            edColour.Text = m_configs.colour;

            edBackground.Text = m_configs.background;

            numPPS.SetRange(0, 4000);
            numPPS.SetValue(m_configs.pixelsPerSecond);

            // The combo item order must match the ScrollerVPosition enum order, because the index
            // is cast directly in both directions.
            cbPosition.SelectedIndex = (int)m_configs.vPosition;

            numPixels.SetRange(-4000, 4000);
            numPixels.SetValue(m_configs.vPixels);

            // NaN width lets WPF size these controls to their content.
            numDuration.Width = double.NaN;
            numStartEarly.Width = double.NaN;
            numPPS.Width = double.NaN;
            numPixels.Width = double.NaN;

            populateFonts();
            populateTexts();

            // Nothing is selected yet, so this collapses the edit and delete buttons.
            SetEnablements();

        }

        void populateFonts()
        {
            lbFonts.Items.Clear();

            foreach (var item in m_configs.fonts)
            {
                // Each row reads as "id (name)".
                lbFonts.Items.Add($"{item.id} ({item.name})");
            }

        }

        void populateTexts()
        {
            lbTexts.Items.Clear();

            foreach (var item in m_configs.texts)
            {
                lbTexts.Items.Add(item.content);
            }

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {

            // The cast applies to GetValue before the multiplication, turning seconds back into
            // milliseconds.
            m_configs.duration = (int)numDuration.GetValue()*1000;
            m_configs.startEarly = (int)numStartEarly.GetValue();
            m_configs.colour = edColour.Text;
            m_configs.background = edBackground.Text;
            m_configs.pixelsPerSecond = numPPS.GetValue();
            m_configs.vPosition = (CConfigs.ScrollerVPosition)cbPosition.SelectedIndex;
            m_configs.vPixels = (int)numPixels.GetValue();

            // Font and text changes were already written into m_configs by the dialogs and are
            // persisted together with these values here.
            m_configs.Save();

            // A null sender saves without closing the window.
            if (sender != null)
                Close();

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();    
        }

        private void btnBackgroundMedia_Click(object sender, RoutedEventArgs e)
        {

            MediaSelectorDialogue dlg = new MediaSelectorDialogue("Select a Background Media File", 3, false);
            dlg.Owner = Application.Current.MainWindow;

            if (dlg.ShowDialog() == true)
            {
                string filename = dlg.mediaSelector.GetSelectedFileName();

                if (!String.IsNullOrEmpty(filename))
                {
                    // Only the base file name is stored, not the full path.
                    edBackground.Text = Utils.baseFilename(filename);
                }

            }

        }

        private void btnColour_Click(object sender, RoutedEventArgs e)
        {
            // c is passed by ref and copied back only when the picker returns true.
            string c = edColour.Text;
            if (CColourPicker.Show("Select a colour", ref c))
                edColour.Text = c;

        }



        private void cbPosition_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Index 3 switches numPixels from a relative adjustment to an absolute baseline
            // position, so only the label changes.
            if (cbPosition.SelectedIndex == 3) 
                lblPixels.Content = "Baseline Pixel Position";
            else
                lblPixels.Content = "Adjust Position by (+/-) Pixels";

        }

        /// <summary>
        /// Shared by the add, edit and delete font buttons, choosing its branch by comparing
        /// sender.
        /// </summary>
        void btnFont_Click(object sender, RoutedEventArgs e)
        {
            EditFontDlg dlg;

            if (sender == btnAddFont)
            {
                CSettingsFont item = new CSettingsFont();
                // The new font is added to the list only after the dialog returns true, so
                // cancelling discards it.
                item.id = m_configs.UniqueFontName();

                dlg = new EditFontDlg(item, m_configs, "Add Font");
                dlg.Owner = Application.Current.MainWindow;

                if (dlg.ShowDialog() == true)
                {
                    m_configs.fonts.Add(item);
                    populateFonts();
                    SetEnablements();
                }

            }

            if (sender == btnEditFont && lbFonts.SelectedIndex > -1)
            {
                // Edits the list entry in place; the list box is then rebuilt so a changed id or
                // name shows.
                dlg = new EditFontDlg(m_configs.fonts[lbFonts.SelectedIndex], m_configs, "Edit Font");
                dlg.Owner = Application.Current.MainWindow;

                if (dlg.ShowDialog() == true)
                {
                    populateFonts();
                    SetEnablements();
                }

            }
            
            if (sender == btnDeleteFont)
            {
                int i = lbFonts.SelectedIndex;
                // The bounds check covers an empty list and no selection (-1).
                if (i > -1 && i < m_configs.fonts.Count)
                {
                    if (HintBox.Show($"Delete this Font?\n\n\"{m_configs.fonts[i].id}\"", "Delete Font", "NB If a font is deleted, any texts that uses it will no longer be displayed.", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // Texts that name this font are left unchanged, as the hint text warns.
                        m_configs.fonts.RemoveAt(i);
                        populateFonts();
                        SetEnablements();
                    }
                }
            }
        }

        private void lbFonts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reuses the edit branch; e may be null because the handler never reads it.
            btnFont_Click(btnEditFont, null);


        }

        void btnText_Click(object sender, RoutedEventArgs e)
        {
            EditTextDlg dlg;


            if (sender == btnAddText || sender == btnEditText)
            {
                // Add and edit need at least one font, because a new text takes fonts[0] as its
                // default; delete is allowed regardless.
                if (m_configs.fonts.Count == 0)
                {
                    HintBox.Show("Please add a Font before adding or editing Text.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (sender == btnAddText)
            {

                CSettingsText item = new CSettingsText();
                // A new text starts with the first font's id.
                item.font = m_configs.fonts[0].id;

                dlg = new EditTextDlg(item, m_configs, "Add Text");
                dlg.Owner = Application.Current.MainWindow;

                if (dlg.ShowDialog() == true)
                {
                    m_configs.texts.Add(item);
                    populateTexts();
                    SetEnablements();
                }

            }

            if (sender == btnEditText && lbTexts.SelectedIndex > -1)
            {
                dlg = new EditTextDlg(m_configs.texts[lbTexts.SelectedIndex], m_configs, "Edit Text");
                dlg.Owner = Application.Current.MainWindow;

                if (dlg.ShowDialog() == true)
                {
                    populateTexts();
                    SetEnablements();
                }

            }

            if (sender == btnDeleteText)
            {
                int i = lbTexts.SelectedIndex;
                if (i > -1 && i < m_configs.texts.Count)
                {
                    // The prompt shortens the text to 80 characters through EllipseString.
                    if (HintBox.Show($"Delete this Text?\n\n\"{Utils.EllipseString(m_configs.texts[i].content,80)}\"", "Delete Text", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        m_configs.texts.RemoveAt(i);
                        populateTexts();
                        SetEnablements();
                    }

                }
            }

        }

        private void lbTexts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            btnText_Click(btnEditText, null);
        }
        /// <summary>
        /// Buttons are collapsed rather than disabled; rebuilding a list box clears its selection,
        /// so its edit and delete buttons hide until a row is picked again.
        /// </summary>
        void SetEnablements()
        {
            btnEditFont.Visibility = (lbFonts.SelectedItem != null) ? Visibility.Visible : Visibility.Collapsed;
            btnDeleteFont.Visibility = (lbFonts.SelectedItem != null) ? Visibility.Visible : Visibility.Collapsed;

            btnEditText.Visibility = (lbTexts.SelectedItem != null) ? Visibility.Visible : Visibility.Collapsed;
            btnDeleteText.Visibility = (lbTexts.SelectedItem != null) ? Visibility.Visible : Visibility.Collapsed;


        }

        /// <summary>
        /// Keeps button visibility in step with whichever list raised the selection change.
        /// </summary>
        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetEnablements();
        }

    }
}
