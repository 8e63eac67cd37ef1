/*
 * Shows a themed modal message box in place of the system MessageBox. Each static Show overload
 * builds a HintBox, gives it an owner, shows it modally and returns its public result field. The
 * constructor fits the requested MessageBoxButton set onto up to three button slots (A, B, C),
 * labels them and removes the unused ones. Each click handler uses the stored button set to turn
 * its slot back into a MessageBoxResult, then closes the window. If the window is closed any other
 * way, result stays None.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraraRia.Configuration;

namespace BraraRia.Dialogues
{
    /// <summary>
    /// Interaction logic for HintBox.xaml
    /// </summary>
    public partial class HintBox : Window
    {
        /// <summary>
        /// The requested button set, kept so the click handlers can tell what slot A, B or C means.
        /// </summary>
        private MessageBoxButton _button;

        /// <summary>
        /// Empty label arguments keep the default captions. If setting the main window as owner
        /// throws, the dialog is centred on screen instead.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "")
        {
            HintBox w = new HintBox(messageBoxText, caption, "", button, icon, false, _strOK, _strYes, _strNo, _strCancel);

            try
            {
                w.Owner = Application.Current.MainWindow;
            }
            catch
            {
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            w.ShowDialog();
            // This is None when the dialog was closed without pressing a button.
            return w.result;
        }

        /// <summary>
        /// Only this overload shows the "don't show again" checkbox, and it copies the checkbox
        /// state back to the caller once the dialog has closed.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, ref bool dontShowAgain)
        {
            HintBox w = new HintBox(messageBoxText, caption, "", button, icon, true);

            w.Owner = Application.Current.MainWindow;

            w.ShowDialog();

            dontShowAgain = (bool)w.cbDontShowAgain.IsChecked;
            return w.result;
        }

        /// <summary>
        /// The footer is shown under the text only when it is not empty.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, string footer, MessageBoxButton button, MessageBoxImage icon)
        {
            HintBox w = new HintBox(messageBoxText, caption, footer, button, icon, false)
            {
                Owner = Application.Current.MainWindow
            };
            w.ShowDialog();
            return w.result;
        }

        /// <summary>
        /// Default captions, replaced by any non-empty label passed to the constructor.
        /// </summary>
        string strOK = "OK";
        string strYes = "Yes";
        string strNo = "No";
        string strCancel = "Cancel";

        public MessageBoxResult result;


        public HintBox(string messageBoxText, string caption, string footer, MessageBoxButton button, MessageBoxImage icon, bool dontShowAgainOption,
            string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "")
        {
            InitializeComponent();
            CThemes.setTheme(this);
            this.FontFamily = Configuration.CConfigs.defaultFont;

            _button = button;
            // Starts as None so that closing from the title bar reports None.
            result = MessageBoxResult.None;

            if (!string.IsNullOrEmpty(_strOK))
            {
                strOK = _strOK;
            }

            if (!string.IsNullOrEmpty(_strYes))
            {
                strYes = _strYes;
            }

            if (!string.IsNullOrEmpty(_strNo))
            {
                strNo = _strNo;
            }

            if (!string.IsNullOrEmpty(_strCancel))
            {
                strCancel = _strCancel;
            }

            this.Title = caption;

            lblTitle.Content = caption;
            this.tbText.Text = messageBoxText;
            lblFooter.Content = footer;
            lblFooter.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;

            //  icon should be Error, Warning, Info or None
            if (icon == MessageBoxImage.Exclamation)
            {
                // In WPF, Exclamation and Warning share one enum value, so the later Warning check
                // also matches and such titles end up Orange. Stop, which shares its value with
                // Error and Hand, gives OrangeRed.
                this.lblTitle.Foreground = System.Windows.Media.Brushes.OrangeRed;
            }

            if (icon == MessageBoxImage.Stop)
            {
                this.lblTitle.Foreground = System.Windows.Media.Brushes.OrangeRed;
            }

            if (icon == MessageBoxImage.Warning)
            {
                this.lblTitle.Foreground = System.Windows.Media.Brushes.Orange;
            }

            // Collapsed takes the checkbox out of the layout when it is not wanted.
            this.cbDontShowAgain.Visibility = dontShowAgainOption ? Visibility.Visible : Visibility.Collapsed;


            // buttons should be OK, OKCancel, YesNo or YesNoCancel - default is OK
            if (button == MessageBoxButton.OK)
            {
                this.btnA.Content = strOK;
                // Hidden alone would still reserve space, so the unused buttons are also removed
                // from the panel and the single button does not sit offset.
                this.btnB.Visibility = Visibility.Hidden; this.stackButtons.Children.Remove(this.btnB);
                this.btnC.Visibility = Visibility.Hidden; this.stackButtons.Children.Remove(this.btnC);
            }

            if (button == MessageBoxButton.YesNo)
            {
                // Slot A is always the affirmative choice (OK or Yes) and slot B the negative one
                // (No or Cancel).
                this.btnA.Content = strYes;
                this.btnB.Content = strNo;
                this.btnC.Visibility = Visibility.Hidden; this.stackButtons.Children.Remove(this.btnC);
            }

            if (button == MessageBoxButton.OKCancel)
            {
                this.btnA.Content = strOK;
                this.btnB.Content = strCancel;
                this.btnC.Visibility = Visibility.Hidden; this.stackButtons.Children.Remove(this.btnC);
            }

            if (button == MessageBoxButton.YesNoCancel)
            {
                // Only this set uses all three slots; slot C is Cancel.
                this.btnA.Content = strYes;
                this.btnB.Content = strNo;
                this.btnC.Content = strCancel;
            }
        }


        /// <summary>
        /// Slot A gives OK or Yes, matching the labels the constructor gave it.
        /// </summary>
        private void btnA_Click(object sender, RoutedEventArgs e)
        {
            if (_button == MessageBoxButton.OK)
            {
                result = MessageBoxResult.OK;
            }

            if (_button == MessageBoxButton.YesNo)
            {
                result = MessageBoxResult.Yes;
            }

            if (_button == MessageBoxButton.OKCancel)
            {
                result = MessageBoxResult.OK;
            }

            if (_button == MessageBoxButton.YesNoCancel)
            {
                result = MessageBoxResult.Yes;
            }

            this.Close();
        }

        /// <summary>
        /// With the OK set this button has been removed, so a click only ever comes with the other
        /// three sets.
        /// </summary>
        private void btnB_Click(object sender, RoutedEventArgs e)
        {
            if (_button == MessageBoxButton.YesNo)
            {
                result = MessageBoxResult.No;
            }

            if (_button == MessageBoxButton.OKCancel)
            {
                result = MessageBoxResult.Cancel;
            }

            if (_button == MessageBoxButton.YesNoCancel)
            {
                result = MessageBoxResult.No;
            }

            this.Close();
        }


        /// <summary>
        /// Slot C stays in the window only for YesNoCancel.
        /// </summary>
        private void btnC_Click(object sender, RoutedEventArgs e)
        {
            if (_button == MessageBoxButton.YesNoCancel)
            {
                result = MessageBoxResult.Cancel;
            }
            this.Close();
        }



    }
}
