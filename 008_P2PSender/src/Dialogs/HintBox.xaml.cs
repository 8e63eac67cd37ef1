using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace P2P
{
    /// <summary>
    /// Interaction logic for HintBox.xaml
    /// </summary>
    public partial class HintBox : Window
    {
        public enum MessageBoxIcon
        {
            None = 0,
            Tick = 1,
            Exclamation = 2,
            Error = 3,
            Information = 4
        }

        private MessageBoxButton _button;
        /// <summary>
        /// Stays None when the window is closed without pressing a button, so callers must handle
        /// None as well as the usual results.
        /// </summary>
        public MessageBoxResult result;

        /// <summary>
        /// Passes an empty footer and false for the don't-show-again option. Empty label arguments
        /// keep the default English captions.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage mode, MessageBoxIcon icon, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "")
        {
            HintBox messageBox = new HintBox(messageBoxText, caption, "", button, mode, icon, false, _strOK, _strYes, _strNo, _strCancel);

            try
            {
                // Owning the main window keeps the dialog above it. If the assignment throws, the
                // dialog is centred on the screen instead.
                messageBox.Owner = Application.Current.MainWindow;
            }
            catch
            {
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until a button handler or the window's own close ends the dialog, so result
            // is final when it is read below.
            messageBox.ShowDialog();

            return messageBox.result;
        }
        /// <summary>
        /// Default button labels, replaced in the constructor by any non-empty custom text.
        /// </summary>
        string strOK = "OK";
        string strYes = "Yes";
        string strNo = "No";
        string strCancel = "Cancel";

        public HintBox(string messageBoxText, string caption, string footer, MessageBoxButton button, MessageBoxImage mode, MessageBoxIcon icon, bool dontShowAgainOption, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "")
        {
            InitializeComponent();

            BraraRia.CThemes.setTheme(this);

            // Mode:
            //  OK = 0
            //  YesNO = 4
            //  OKCancel = 1
            //  YesNoCancel = 3

            _button = button;
            // Reset so that a dialog closed without a button click reports None.
            result = MessageBoxResult.None;

            // Null and empty strings both count as not given, so a caller cannot set a blank
            // label.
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

            tbText.Text = messageBoxText;

            // Exclamation and Error share the warning glyph and the warning colour. Tick and
            // Information share the other glyph with the OK colour. None hides the label.
            lblIcon.Visibility = icon == MessageBoxIcon.None ? Visibility.Collapsed : Visibility.Visible;
            bool warning = icon == MessageBoxIcon.Exclamation || icon == MessageBoxIcon.Error;
            lblIcon.Content = warning ?
                "\uF13C" :
                "\uE73E";
            lblIcon.Foreground = warning ? BraraRia.CThemes.getWarningColour() : BraraRia.CThemes.getOKColour();

            // The mode argument only affects the title colour. Exclamation, Warning and Error turn
            // it to the warning colour, and every other image keeps the theme default.
            if (mode == MessageBoxImage.Exclamation)
            {
                lblTitle.Foreground = BraraRia.CThemes.getWarningColour();
            }
            if (mode == MessageBoxImage.Warning)
            {
                lblTitle.Foreground = BraraRia.CThemes.getWarningColour();
            }
            if (mode == MessageBoxImage.Error)
            {
                lblTitle.Foreground = BraraRia.CThemes.getWarningColour();
            }

            // Unused buttons are removed from stackButtons, not just hidden, so they take no room
            // in the layout. btnA carries OK or Yes, btnB carries No or Cancel, and btnC carries
            // Cancel in the three-button case.
            if (button == MessageBoxButton.OK)
            {
                btnA.Content = strOK;
                btnB.Visibility = Visibility.Hidden;
                stackButtons.Children.Remove(btnB);
                btnC.Visibility = Visibility.Hidden;
                stackButtons.Children.Remove(btnC);
            }
            if (button == MessageBoxButton.YesNo)
            {
                btnA.Content = strYes;
                btnB.Content = strNo;
                btnC.Visibility = Visibility.Hidden;
                stackButtons.Children.Remove(btnC);
            }
            if (button == MessageBoxButton.OKCancel)
            {
                btnA.Content = strOK;
                btnB.Content = strCancel;
                btnC.Visibility = Visibility.Hidden;
                stackButtons.Children.Remove(btnC);
            }
            if (button == MessageBoxButton.YesNoCancel)
            {
                btnA.Content = strYes;
                btnB.Content = strNo;
                btnC.Content = strCancel;
            }
        }

        /// <summary>
        /// Uses the same mapping as the constructor. For example, OKCancel yields OK and
        /// YesNoCancel yields Yes.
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
            Close();
        }

        /// <summary>
        /// Has no OK branch because btnB is removed in that mode. In OKCancel it reports Cancel,
        /// and otherwise it reports No.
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
            Close();
        }

        /// <summary>
        /// btnC stays in the layout just for YesNoCancel, where it reports Cancel.
        /// </summary>
        private void btnC_Click(object sender, RoutedEventArgs e)
        {
            if (_button == MessageBoxButton.YesNoCancel)
            {
                result = MessageBoxResult.Cancel;
            }
            Close();
        }
    }
}
