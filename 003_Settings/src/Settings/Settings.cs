/*
 * Edits a widget's stored settings in a WPF window. The constructor reads the media root, config
 * file and media file from the command-line flags and exits if the config or media file is
 * missing. It then builds a CConfigs from the root and config path and copies its values into the
 * controls. OK writes the control values back into that same CConfigs instance and calls Save,
 * while Cancel closes without writing. The two media buttons fill the background text box from a
 * media selector dialogue.
 */
using BraraRia.Configuration;
using System;
using System.Linq;
using System.Windows;
using BraraRia;
using System.Windows.Controls;


namespace DeckLink
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        private CConfigs m_configs;

        public MainWindow()
        {
            InitializeComponent();

            CThemes.load(null);
            CThemes.setTheme(this);

            // retrieve our Parameters

            string mediaRoot = "";
            string configFile = "";
            string mediaFile = "";
            string[] args = System.Environment.GetCommandLineArgs();
            // Each flag takes the next argument as its value; the n < args.Length-1 guard skips a
            // flag that is the last argument, so args[n+1] never runs past the end.
            for (int n=0; n<args.Length; n++)
            {
                if ((args[n] == "-mr") && (n < args.Length-1))
                    mediaRoot = args[n+1];
                if ((args[n] == "-cf") && (n < args.Length - 1))
                    configFile = args[n + 1];
                // The media file is prefixed with whatever mediaRoot holds at this point, so -mr
                // must come before -md; otherwise the prefix is built from an empty or earlier
                // root.
                if ((args[n] == "-md") && (n < args.Length - 1))
                    mediaFile = CConfigs.IncludeTrailingPathDelimiter(mediaRoot)+args[n + 1];
                if ((args[n] == "-mw") && (n < args.Length - 1))
                    Int32.Parse(args[n + 1]);
                if ((args[n] == "-gn") && (n < args.Length - 1))
                    _ = args[n + 1];
            }

            // Only -md and -cf are required, so mediaRoot may stay empty.
            if (String.IsNullOrEmpty(mediaFile) || String.IsNullOrEmpty(configFile))
            {
                MessageBox.Show("This Widget App can only be run from within the Advanced Player Editor.", "Error");
                Environment.Exit(1);
            }

            m_configs = new CConfigs(mediaRoot, configFile);

            // If the stored value matches no item, SelectedIndex becomes -1; falling back to index
            // 0 keeps SelectedValue non-null for the ToString calls in btnOK_Click.
            cbSource.SelectedValue = m_configs.source;
			if (cbSource.SelectedIndex == -1)
			{
				cbSource.SelectedIndex = 0;
			}
			cbMode.SelectedValue = m_configs.mode;
			if (cbMode.SelectedIndex == -1)
			{
				cbMode.SelectedIndex = 0;
			}
            cbFormat.SelectedValue = m_configs.format;
			if (cbFormat.SelectedIndex == -1)
			{
				cbFormat.SelectedIndex = 0;
			}
            edBackgroundMedia.Text = m_configs.background;
            cbAspect.IsChecked = m_configs.aspect;

			// Values below CConfigs.MIN_STARTEARLY or above 600000 are outside the range set on
			// the control.
			numStartEarly.SetRange(CConfigs.MIN_STARTEARLY, 600000d);
			numStartEarly.SetValue(m_configs.startEarly);
		}

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            m_configs.source = cbSource.SelectedValue.ToString();
            m_configs.mode = cbMode.SelectedValue.ToString();
            m_configs.format = cbFormat.SelectedValue.ToString();
            m_configs.background = edBackgroundMedia.Text;
            m_configs.aspect = cbAspect.IsChecked.Value;
            // The control's value is cast to int, so any fractional part is truncated.
            m_configs.startEarly = (int) numStartEarly.GetValue();
            m_configs.Save();
            // A call with a null sender saves the settings but leaves the window open.
            if (sender != null)
                Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnMedia_Click(object sender, RoutedEventArgs e)
        {
            BraraRia.Dialogues.MediaSelectorDialogue msDialog =
                   new BraraRia.Dialogues.MediaSelectorDialogue("Select a Background Media File", 3, false);
            msDialog.Owner = Application.Current.MainWindow;
            if (msDialog.ShowDialog().Value)
            {
                string fn = msDialog.mediaSelector.GetSelectedFileName();
                if (!String.IsNullOrEmpty(fn))
                    edBackgroundMedia.Text = Utils.baseFilename(fn);
            }

        }
        private void btnBackgroundMedia_Click(object sender, RoutedEventArgs e)
        {
            BraraRia.Dialogues.MediaSelectorDialogue msDialog =
                   new BraraRia.Dialogues.MediaSelectorDialogue("Select a Background Media File", 3, false);
            msDialog.Owner = Application.Current.MainWindow;
            if (msDialog.ShowDialog().Value)
            {
                string fn = msDialog.mediaSelector.GetSelectedFileName();
                if (!string.IsNullOrEmpty(fn))
                    edBackgroundMedia.Text = Utils.baseFilename(fn);
            }

        }

        private void cbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			// Format is only editable when the mode is not "AUTO"; the label and combo box are
			// enabled and disabled together.
			lblFormat.IsEnabled = cbMode.SelectedValue.ToString() != "AUTO";
			cbFormat.IsEnabled = lblFormat.IsEnabled;
		}
	}
}
