/*
 * Main settings window for the text widget. The constructor reads the media root, config file and
 * media directory from the command line, exits if either of the last two is missing, and loads a
 * CConfigs from the root and config file. That one CConfigs instance is passed to every font and
 * text dialogue, which edit its list entries in place. The list boxes are rebuilt from those lists
 * after each change, and their indices are used to find entries again. m_configs.Save() is called
 * only from the OK handler.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Xml.XPath;

using BraraRia;
using BraraRia.Dialogues;
using BraraRia.Configuration;

namespace Text
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor; every editing handler reads and changes this instance.
        /// </summary>
        private CConfigs m_configs;

        public MainWindow()
        {
            InitializeComponent();

            CThemes.load(null);
            CThemes.setTheme(this);

            string mediaRoot = "";
            string configFile = "";
            string mediaDir = "";

            string[] args = Environment.GetCommandLineArgs();
            // Each flag takes the next argument as its value, and the bound check skips a flag
            // given last. The media directory is built from whatever mediaRoot holds when -md is
            // seen, so -mr must come earlier on the command line for the root to be prefixed.
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "-mr") && (i < args.Length - 1)) mediaRoot = args[i + 1];
                if ((args[i] == "-cf") && (i < args.Length - 1)) configFile = args[i + 1];
                if ((args[i] == "-md") && (i < args.Length - 1)) mediaDir = CConfigs.IncludeTrailingPathDelimiter(mediaRoot) + args[i + 1];

                if ((args[i] == "-mw") && (i < args.Length - 1)) { int.Parse(args[i + 1]); }
                if ((args[i] == "-gn") && (i < args.Length - 1)) { string g = args[i + 1]; }
            }

            if (string.IsNullOrEmpty(mediaDir) || string.IsNullOrEmpty(configFile))
            {
                MessageBox.Show("This Widget App can only be run from within the Advanced Player Editor.", "Error");
                // Environment.Exit ends the process here, so the code below never runs with an
                // empty config file name.
                Environment.Exit(1);
            }

            m_configs = new CConfigs(mediaRoot, configFile);

            // Duration is kept in milliseconds but edited in whole seconds: 1500 ms shows as 1
            // after integer division and is saved back as 1000. Start-early is shown and saved
            // without any conversion.
            numDuration.SetRange(0, 604800);
            numDuration.SetValue(m_configs.duration / 1000);
            numStartEarly.SetRange(0, 600000);
            numStartEarly.SetValue(m_configs.startEarly);
            edColour.Text = m_configs.colour;
            edBackground.Text = m_configs.background;

            // Force number edits to stretch
            numDuration.Width = double.NaN;
            numStartEarly.Width = double.NaN;

            populateFonts();
            populateTexts();
            SetEnablements();
        }

        private void populateFonts()
        {
            // Fonts are added in list order, so a list box index is also the index into
            // m_configs.fonts, which the edit and delete handlers rely on. Clearing the items
            // drops the selection, so the SetEnablements call that follows hides the edit and
            // delete buttons.
            lbFonts.Items.Clear();
            foreach (CSettingsFont font in m_configs.fonts)
                lbFonts.Items.Add(font.id + " (" + font.name + ")");
        }

        private void populateTexts()
        {
            lbTexts.Items.Clear();
            // Each entry shows the full content string, and indices match m_configs.texts in the
            // same way as the font list.
            foreach (CSettingsText text in m_configs.texts)
                lbTexts.Items.Add(text.content);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            m_configs.duration = ((int)numDuration.GetValue() * 1000);
            m_configs.startEarly = (int)numStartEarly.GetValue();
            m_configs.colour = edColour.Text;
            m_configs.background = edBackground.Text;
            m_configs.Save();

            // A null sender saves without closing the window.
            if (sender != null) Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnBackgroundMedia_Click(object sender, RoutedEventArgs e)
        {
            MediaSelectorDialogue dlg = new MediaSelectorDialogue("Select a Background Media File", (int)MediaType.Image, false);
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog().Value)
            {
                string filename = dlg.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(filename))
                {
                    // Only the base file name is stored, not the full name returned by the
                    // selector.
                    edBackground.Text = Utils.baseFilename(filename);
                }
            }
        }

        private void btnColour_Click(object sender, RoutedEventArgs e)
        {
            string colour = edColour.Text;
            if (CColourPicker.Show("Select a colour", ref colour))
            {
                edColour.Text = colour;
            }
        }

        private void btnFont_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves the add, edit and delete buttons and branches on which one sent
            // the event.
            if (sender.Equals(btnAddFont))
            {
                // The new font gets a generated unique id and joins the list only if the dialogue
                // returns true; on cancel it is dropped.
                CSettingsFont newFont = new CSettingsFont();
                newFont.id = m_configs.UniqueFontName();
                EditFontDlg dlg = new EditFontDlg(newFont, m_configs, "Add Font");
                dlg.Owner = Application.Current.MainWindow;
                if (dlg.ShowDialog().Value)
                {
                    m_configs.fonts.Add(newFont);
                    populateFonts();
                    SetEnablements();
                }
            }

            if (sender.Equals(btnEditFont))
            {
                if (lbFonts.SelectedIndex > -1)
                {
                    // The dialogue receives the list element itself and edits it in place, so only
                    // the list box needs rebuilding afterwards.
                    EditFontDlg dlg = new EditFontDlg(m_configs.fonts[lbFonts.SelectedIndex], m_configs, "Edit Font");
                    dlg.Owner = Application.Current.MainWindow;
                    if (dlg.ShowDialog().Value)
                    {
                            populateFonts();
                        SetEnablements();
                    }
                }
            }

            if (sender.Equals(btnDeleteFont))
            {
                int i = lbFonts.SelectedIndex;
                // The upper bound check guards against the list box and the font list being out of
                // step.
                if ((i > -1) && (i < m_configs.fonts.Count))
                {
                    if (HintBox.Show("Delete this Font?\n\n\"" + m_configs.fonts[i].id + "\"", "Delete Font",
                        "NB If a font is deleted, any texts that uses it will no longer be displayed.",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        m_configs.fonts.RemoveAt(i);
                        populateFonts();
                        SetEnablements();
                    }
                }
            }
        }

        private void lbFonts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking reuses the Edit button path; the null event arguments are never
            // read.
            btnFont_Click(btnEditFont, null);
        }

        private void btnText_Click(object sender, RoutedEventArgs e)
        {
            if (sender.Equals(btnAddText) || sender.Equals(btnEditText))
            {
                // A text needs a font: a new text takes the first font id, and the text dialogue
                // falls back to the first font entry.
                if (m_configs.fonts.Count == 0)
                {
                    HintBox.Show("Please add a Font before adding or editing Text.", "Warning");
                    return;
                }
            }

            if (sender.Equals(btnAddText))
            {
                CSettingsText newText = new CSettingsText();
                // New texts default to the first font; like fonts, they are added to the list only
                // when the dialogue returns true.
                newText.font = m_configs.fonts[0].id;
                EditTextDlg dlg = new EditTextDlg(newText, m_configs, "Add Text");
                dlg.Owner = Application.Current.MainWindow;
                if (dlg.ShowDialog().Value)
                {
                    m_configs.texts.Add(newText);
                    populateTexts();
                    SetEnablements();
                }
            }

            if (sender.Equals(btnEditText))
            {
                if (lbTexts.SelectedIndex > -1)
                {
                    EditTextDlg dlg = new EditTextDlg(m_configs.texts[lbTexts.SelectedIndex], m_configs, "Edit Text");
                    dlg.Owner = Application.Current.MainWindow;
                    if (dlg.ShowDialog().Value)
                    {
                            populateTexts();
                        SetEnablements();
                    }
                }
            }

            if (sender.Equals(btnDeleteText))
            {
                int i = lbTexts.SelectedIndex;
                if ((i > -1) && (i < m_configs.texts.Count))
                {
                    // Long content is shortened by Utils.EllipseString to 80 characters for the
                    // prompt.
                    if (HintBox.Show("Delete this Text?\n\n\"" + Utils.EllipseString(m_configs.texts[i].content, 80) + "\"", "Delete Text",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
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

        private void SetEnablements()
        {
            // Edit and delete buttons are shown only while their list has a selection; this runs
            // on every selection change and after each list rebuild.
            btnEditFont.Visibility = lbFonts.SelectedItem != null ? Visibility.Visible : Visibility.Hidden;
            btnDeleteFont.Visibility = lbFonts.SelectedItem != null ? Visibility.Visible : Visibility.Hidden;
            btnEditText.Visibility = lbTexts.SelectedItem != null ? Visibility.Visible : Visibility.Hidden;
            btnDeleteText.Visibility = lbTexts.SelectedItem != null ? Visibility.Visible : Visibility.Hidden;
        }

        private void SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SetEnablements();
        }
    }
}
