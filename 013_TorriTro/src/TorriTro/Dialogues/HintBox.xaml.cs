/*
 * Shows a themed modal message box in two modes. One uses the standard MessageBoxButton layouts
 * with optional custom labels and reports a MessageBoxResult. The other has up to four freely
 * labelled buttons and reports the one clicked by position. The static Show overloads build a
 * HintBox, give it an owner and block in ShowDialog. They then read the public buttonTypePressed
 * or buttonPressed field, which the click handlers set before closing. Both fields start as None,
 * so closing the window without clicking a button returns None. One overload also clears the
 * selection on a playlist or transition control once the dialog is answered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SharedResources;
using TorriTro.Controls.Playlist;
using BraraRia.Controls.General;

namespace BraraRia.Dialogues
{
    /// <summary>
    /// Interaction logic for HintBox.xaml
    /// </summary>
    public partial class HintBox : Window
    {
        /// <summary>
        /// Names the button by position, A to D from left, with None meaning no button was clicked.
        /// </summary>
        public enum MessageBoxButtonPressed
        {
            None,
            ButtonA,
            ButtonB,
            ButtonC,
            ButtonD
        }

        /// <summary>
        /// Same as ShowWithDeselectControl with no control to deselect.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "", bool wrap = false)
        {
            return HintBox.ShowWithDeselectControl(messageBoxText, caption, button, icon, null, _strOK, _strYes, _strNo, _strCancel, wrap);
        }

        /// <summary>
        /// Custom labels replace the default OK, Yes, No and Cancel texts only when non-empty. The
        /// wrap flag turns off horizontal scrolling so long text breaks across lines instead.
        /// </summary>
        public static MessageBoxResult ShowWithDeselectControl(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, UserControl deselectControl = null, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "", bool wrap = false)
        {
            HintBox msgbox = new HintBox(messageBoxText, caption, "", button, icon, false, _strOK, _strYes, _strNo, _strCancel);

            if (wrap)
            {
                msgbox.svText.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            // If setting the main window as owner throws, the dialog falls back to centring on the
            // screen.
            try
            {
                msgbox.Owner = Application.Current.MainWindow;
            }
            catch
            {
                msgbox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // ShowDialog blocks until the box closes, so the deselection below runs only after the
            // user has answered.
            msgbox.ShowDialog();

            // Deselect_FileIcon_Owner.
            if (deselectControl is FileIcon)
            {
                // An icon inside a PlaylistCellControl or CTransitionPresetsCellControl clears
                // that cell first and then the icon itself.
                if ((deselectControl as FileIcon).owner is PlaylistCellControl)
                {
                    ((deselectControl as FileIcon).owner as PlaylistCellControl).deselect();
                }

                if ((deselectControl as FileIcon).owner is CTransitionPresetsCellControl)
                {
                    ((deselectControl as FileIcon).owner as CTransitionPresetsCellControl).deselect();
                }

                (deselectControl as FileIcon).deselect();
            }

            // A null or unrelated control matches none of these checks, and nothing is deselected.
            if (deselectControl is PlaylistCellControl)
            {
                (deselectControl as PlaylistCellControl).deselect();
            }

            if (deselectControl is CTransitionPresetsCellControl)
            {
                (deselectControl as CTransitionPresetsCellControl).deselect();
            }

            return msgbox.buttonTypePressed;
        }

        /// <summary>
        /// Adds the don't-show-again check box and writes its final state to dontShowAgain after
        /// the box closes. Custom button labels are not offered here, and the check box keeps its
        /// XAML text unless dontShowAgainText is non-empty.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, ref bool dontShowAgain, string dontShowAgainText = "")
        {
            HintBox msgbox = new HintBox(messageBoxText, caption, "", button, icon, true, "", "", "", "");
            msgbox.Owner = Application.Current.MainWindow;

            if (!string.IsNullOrEmpty(dontShowAgainText))
            {
                msgbox.cbDontShowAgain.Content = dontShowAgainText;
            }

            msgbox.ShowDialog();

            dontShowAgain = (bool)msgbox.cbDontShowAgain.IsChecked;

            return msgbox.buttonTypePressed;
        }

        /// <summary>
        /// Uses a standard button layout plus a footer line under the message, shown only when
        /// footer is non-empty.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, string footer, MessageBoxButton button, MessageBoxImage icon)
        {
            HintBox msgbox = new HintBox(messageBoxText, caption, footer, button, icon, false, "", "", "", "");
            msgbox.Owner = Application.Current.MainWindow;

            msgbox.ShowDialog();

            return msgbox.buttonTypePressed;
        }

        /// <summary>
        /// Returns the clicked position rather than a result, because the freely labelled buttons
        /// all carry MessageBoxResult.None. For example, with labels "Save", "Discard", "" and "",
        /// only A and B appear, and pressing Discard returns ButtonB.
        /// </summary>
        public static MessageBoxButtonPressed Show(string messageBoxText, string caption, string buttonAStr, string buttonBStr, string buttonCStr, string buttonDStr, MessageBoxImage icon, string footer = "", bool dontShowAgainOption = false)
        {
            HintBox msgbox = new HintBox(messageBoxText, caption, buttonAStr, buttonBStr, buttonCStr, buttonDStr, icon, footer, dontShowAgainOption);
            msgbox.Owner = Application.Current.MainWindow;

            msgbox.ShowDialog();

            return msgbox.buttonPressed;
        }

        private MessageBoxButton buttonsShown;

        // Type of button pressed.
        public MessageBoxResult buttonTypePressed;

        // Position of button pressed.
        public MessageBoxButtonPressed buttonPressed;

        /// <summary>
        /// Default labels. The constructor overwrites each one only with a non-empty argument, so
        /// passing "" keeps these.
        /// </summary>
        string strOK = "OK";
        string strYes = "Yes";
        string strNo = "No";
        string strCancel = "Cancel";

        public HintBox(string messageBoxText, string caption, string footer, MessageBoxButton buttons, MessageBoxImage icon, bool dontShowAgainOption, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "")
        {
            InitializeComponent();

            CThemes.setTheme(this);

            buttonsShown = buttons;
            buttonTypePressed = MessageBoxResult.None;
            buttonPressed = MessageBoxButtonPressed.None;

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

            // Message text goes through the shared formatting helper here, whereas the free-label
            // constructor assigns plain text.
            Acquire.Utils.SetFormattedTextBlockText(tbText, messageBoxText);

            lblFooter.Content = footer;
            lblFooter.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;

            // MessageBoxImage.Warning and Exclamation share one enum value, so a warning passes
            // both the first and third checks and ends up Orange. Error ends up OrangeRed, and any
            // other icon keeps the title colour from XAML.
            if (icon == MessageBoxImage.Warning)
            {
                lblTitle.Foreground = Brushes.OrangeRed;
            }
            if (icon == MessageBoxImage.Error)
            {
                lblTitle.Foreground = Brushes.OrangeRed;
            }
            if (icon == MessageBoxImage.Exclamation)
            {
                lblTitle.Foreground = Brushes.Orange;
            }

            cbDontShowAgain.Visibility = dontShowAgainOption ? Visibility.Visible : Visibility.Collapsed;

            // D not used.
            btnD.Visibility = Visibility.Collapsed;

            // Every tag gets a MessageBoxResult so the click handlers can always cast it. Buttons
            // not configured below stay None.
            btnA.Tag = MessageBoxResult.None;
            btnB.Tag = MessageBoxResult.None;
            btnC.Tag = MessageBoxResult.None;
            btnD.Tag = MessageBoxResult.None;

            // Enter triggers the IsDefault button and Escape the IsCancel one. With YesNoCancel,
            // Escape maps to Cancel on btnC rather than to No.
            if (buttonsShown == MessageBoxButton.OK)
            {
                btnA.Content = strOK;
                btnA.Tag = MessageBoxResult.OK;
                btnA.IsDefault = true;

                btnB.Visibility = Visibility.Collapsed;
                btnC.Visibility = Visibility.Collapsed;
            }
            else if (buttonsShown == MessageBoxButton.YesNo)
            {
                btnA.Content = strYes;
                btnA.Tag = MessageBoxResult.Yes;
                btnA.IsDefault = true;

                btnB.Content = strNo;
                btnB.Tag = MessageBoxResult.No;
                btnB.IsCancel = true;

                btnC.Visibility = Visibility.Collapsed;
            }
            else if (buttonsShown == MessageBoxButton.OKCancel)
            {
                btnA.Content = strOK;
                btnA.Tag = MessageBoxResult.OK;
                btnA.IsDefault = true;

                btnB.Content = strCancel;
                btnB.Tag = MessageBoxResult.Cancel;
                btnB.IsCancel = true;

                btnC.Visibility = Visibility.Collapsed;
            }
            else if (buttonsShown == MessageBoxButton.YesNoCancel)
            {
                btnA.Content = strYes;
                btnA.Tag = MessageBoxResult.Yes;
                btnA.IsDefault = true;

                btnB.Content = strNo;
                btnB.Tag = MessageBoxResult.No;

                btnC.Content = strCancel;
                btnC.Tag = MessageBoxResult.Cancel;
                btnC.IsCancel = true;
            }
        }

        /// <summary>
        /// Shows each of the four buttons only if its label is non-empty and leaves every tag at
        /// None. As a result, buttonTypePressed stays None and callers must read buttonPressed.
        /// buttonsShown is set here but plays no part in this layout.
        /// </summary>
        public HintBox(string messageBoxText, string caption, string buttonAStr, string buttonBStr, string buttonCStr, string buttonDStr, MessageBoxImage icon, string footer = "", bool dontShowAgainOption = false)
        {
            InitializeComponent();

            CThemes.setTheme(this);

            buttonsShown = MessageBoxButton.OK;
            buttonTypePressed = MessageBoxResult.None;
            buttonPressed = MessageBoxButtonPressed.None;

            this.Title = caption;
            lblTitle.Content = caption;
            tbText.Text = messageBoxText;

            lblFooter.Content = footer;
            lblFooter.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;

            if (icon == MessageBoxImage.Warning)
            {
                lblTitle.Foreground = Brushes.OrangeRed;
            }
            if (icon == MessageBoxImage.Error)
            {
                lblTitle.Foreground = Brushes.OrangeRed;
            }
            if (icon == MessageBoxImage.Exclamation)
            {
                lblTitle.Foreground = Brushes.Orange;
            }

            cbDontShowAgain.Visibility = dontShowAgainOption ? Visibility.Visible : Visibility.Collapsed;

            btnA.Visibility = string.IsNullOrEmpty(buttonAStr) ? Visibility.Collapsed : Visibility.Visible;
            btnA.Content = buttonAStr;
            btnA.Tag = MessageBoxResult.None;

            btnB.Visibility = string.IsNullOrEmpty(buttonBStr) ? Visibility.Collapsed : Visibility.Visible;
            btnB.Content = buttonBStr;
            btnB.Tag = MessageBoxResult.None;

            btnC.Visibility = string.IsNullOrEmpty(buttonCStr) ? Visibility.Collapsed : Visibility.Visible;
            btnC.Content = buttonCStr;
            btnC.Tag = MessageBoxResult.None;

            btnD.Visibility = string.IsNullOrEmpty(buttonDStr) ? Visibility.Collapsed : Visibility.Visible;
            btnD.Content = buttonDStr;
            btnD.Tag = MessageBoxResult.None;
        }

        /// <summary>
        /// Each handler records the button's tag and position before Close, which ends the
        /// ShowDialog call in the static Show methods.
        /// </summary>
        private void btnA_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnA.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonA;
            this.Close();
        }

        private void btnB_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnB.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonB;
            this.Close();
        }

        private void btnC_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnC.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonC;
            this.Close();
        }

        private void btnD_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnD.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonD;
            this.Close();
        }
    }
}
