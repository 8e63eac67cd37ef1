/*
 * A themed modal message box, reached through static Show overloads that each build a HintBox,
 * give it the main window as owner, block on ShowDialog and return a result field. The first
 * constructor maps a standard MessageBoxButton set onto btnA to btnC, with their labels and
 * MessageBoxResult tags. The second constructor shows up to four caller-labelled buttons, and its
 * callers identify the click by slot through MessageBoxButtonPressed. Each click handler records
 * the result and closes the window, so the result fields are final once ShowDialog returns. If the
 * window is closed without a button, both fields stay None.
 */
using System.Windows;
using BraraRia.Controls.General;

namespace BraraRia.Dialogues
{
    /// <summary>
    /// Interaction logic for HintBox.xaml
    /// </summary>
    public partial class HintBox : Window
    {
        /// <summary>
        /// The button set the caller asked for; only the first constructor reads it, to pick each
        /// button's label and tag.
        /// </summary>
        private MessageBoxButton buttonsShown;
        /// <summary>
        /// Copied from the Tag of the clicked button. It stays None when no button was clicked, and
        /// in the four-button layout every tag is None, so it is always None there.
        /// </summary>
        public MessageBoxResult buttonTypePressed;
        /// <summary>
        /// Which of the four slots was clicked; this is the result the four-button Show overload
        /// returns.
        /// </summary>
        public MessageBoxButtonPressed buttonPressed;
        /// <summary>
        /// Default labels; the first constructor replaces each one only with a non-empty argument,
        /// so passing "" keeps the text set here.
        /// </summary>
        private string strOK = "OK";
        private string strYes = "Yes";
        private string strNo = "No";
        private string strCancel = "Cancel";

        // The Advanced Editor also deselects the playlist cell the control stands in (its HintBox.Editor.cs)
        static partial void DeselectOwner(System.Windows.Controls.UserControl deselectControl);

        /// <summary>
        /// Plain entry point that forwards to ShowWithDeselectControl with no control to deselect.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "", bool wrap = false)
        {
            return ShowWithDeselectControl(messageBoxText, caption, button, icon, null, _strOK, _strYes, _strNo, _strCancel, wrap);
        }

        /// <summary>
        /// The label arguments override the button texts when non-empty, and wrap disables the
        /// horizontal scroll bar of the text's scroll viewer.
        /// </summary>
        public static MessageBoxResult ShowWithDeselectControl(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, System.Windows.Controls.UserControl deselectControl = null, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "", bool wrap = false)
        {
            HintBox hintBox = new HintBox(messageBoxText, caption, "", button, icon, false, _strOK, _strYes, _strNo, _strCancel);
            if (wrap)
            {
                hintBox.svText.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            }
            try
            {
                // If the owner assignment throws, for example when Application.Current is null,
                // the box is centred on the screen instead.
                hintBox.Owner = Application.Current.MainWindow;
            }

            catch
            {
                hintBox.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            }
            // Blocks until the box closes, so the deselect steps below run only after the user has
            // answered.
            hintBox.ShowDialog();
            DeselectOwner(deselectControl);
            // A FileIcon is also deselected directly here; a null control fails the type test and
            // is skipped.
            if (deselectControl is FileIcon)
            {
                (deselectControl as FileIcon).deselect();
            }
            return hintBox.buttonTypePressed;
        }

        /// <summary>
        /// Variant with a "don't show again" check box. Its checked state is copied into the ref
        /// argument after the box closes, and dontShowAgainText replaces the caption only when
        /// non-empty. Unlike the first overload, the owner assignment here is not guarded.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, ref bool dontShowAgain, string dontShowAgainText = "")
        {
            HintBox hintBox = new HintBox(messageBoxText, caption, "", button, icon, true);
            hintBox.Owner = Application.Current.MainWindow;
            if (!string.IsNullOrEmpty(dontShowAgainText))
            {
                hintBox.cbDontShowAgain.Content = dontShowAgainText;
            }
            hintBox.ShowDialog();
            dontShowAgain = (bool)hintBox.cbDontShowAgain.IsChecked;
            return hintBox.buttonTypePressed;
        }

        /// <summary>
        /// Variant that adds a footer under the text; the constructor hides the footer label when
        /// footer is empty.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, string footer, MessageBoxButton button,
            MessageBoxImage icon)
        {
            HintBox hintBox = new HintBox(messageBoxText, caption, footer, button, icon, false);
            hintBox.Owner = Application.Current.MainWindow;
            hintBox.ShowDialog();
            return hintBox.buttonTypePressed;
        }

       /// <summary>
       /// Custom-button variant: each non-empty label shows one of the four buttons, and the return
       /// value is the slot that was clicked, not a MessageBoxResult. The check box can be shown,
       /// but this method does not read it back.
       /// </summary>
       public static MessageBoxButtonPressed Show(string messageBoxText, string caption, string buttonAStr, string buttonBStr,
            string buttonCStr, string buttonDStr, MessageBoxImage icon, string footer = "", bool dontShowAgainOption = false)
        {
            HintBox hintBox = new HintBox(messageBoxText, caption, buttonAStr, buttonBStr, buttonCStr, buttonDStr, 
                icon, footer, dontShowAgainOption);
            hintBox.Owner = System.Windows.Application.Current.MainWindow;
            hintBox.ShowDialog();
            return hintBox.buttonPressed;
        }

        /// <summary>
        /// Identifies a button by position; ButtonA to ButtonD match btnA to btnD in the click
        /// handlers.
        /// </summary>
        public enum MessageBoxButtonPressed
        {
            None,
            ButtonA,
            ButtonB,
            ButtonC,
            ButtonD
        }

        public HintBox(string messageBoxText, string caption, string footer, MessageBoxButton buttons,
            MessageBoxImage icon, bool dontShowAgainOption, string _strOK = "", string _strYes = "",
            string _strNo = "", string _strCancel = "")
        {
            InitializeComponent();

            // Apply our theme if needed
            CThemes.setTheme(this);

            buttonsShown = buttons;
            buttonTypePressed = MessageBoxResult.None;
            buttonPressed = MessageBoxButtonPressed.None;

            if (!string.IsNullOrEmpty(_strOK)) strOK = _strOK;
            if (!string.IsNullOrEmpty(_strYes)) strYes = _strYes;
            if (!string.IsNullOrEmpty(_strNo)) strNo = _strNo;
            if (!string.IsNullOrEmpty(_strCancel)) strCancel = _strCancel;

            this.Title = caption;
 
            this.lblTitle.Content = caption;
            Acquire.Utils.SetFormattedTextBlockText(tbText, messageBoxText);

            lblFooter.Content = footer;
            lblFooter.Visibility = string.IsNullOrEmpty(footer) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            // The icon only tints the title: Error and Stop give OrangeRed, Warning gives Orange,
            // and any other value leaves the colour unchanged.
            if (icon == MessageBoxImage.Error)
            {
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
            this.cbDontShowAgain.Visibility = dontShowAgainOption ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // btnD has no role in the standard sets, so it is hidden. Every tag starts as None so
            // that a button left without a role reports None.
            this.btnD.Visibility = System.Windows.Visibility.Collapsed;

            this.btnA.Tag = MessageBoxResult.None;
            this.btnB.Tag = MessageBoxResult.None;
            this.btnC.Tag = MessageBoxResult.None;
            this.btnD.Tag = MessageBoxResult.None;
            // The affirmative answer always goes on btnA as the default (Enter) button. IsCancel
            // lets Escape click No or Cancel, but the OK-only set marks no cancel button.
            if (buttonsShown == MessageBoxButton.OK)
            {
                this.btnA.Content = strOK;
                this.btnA.Tag = MessageBoxResult.OK;
                this.btnA.IsDefault = true;
                this.btnB.Visibility = System.Windows.Visibility.Collapsed;
                this.btnC.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (buttonsShown == MessageBoxButton.YesNo)
            {
                this.btnA.Content = strYes;
                this.btnA.Tag = MessageBoxResult.Yes;
                this.btnA.IsDefault = true;
                this.btnB.Content = strNo;
                this.btnB.Tag = MessageBoxResult.No;
                this.btnB.IsCancel = true;
                this.btnC.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (buttonsShown == MessageBoxButton.OKCancel)
            {
                this.btnA.Content = strOK;
                this.btnA.Tag = MessageBoxResult.OK;
                this.btnA.IsDefault = true;
                this.btnB.Content = strCancel;
                this.btnB.Tag = MessageBoxResult.Cancel;
                this.btnB.IsCancel = true;
                this.btnC.Visibility = System.Windows.Visibility.Collapsed;
            }
            // All three of btnA to btnC are used, and Cancel moves to btnC, so Escape reports
            // Cancel rather than No.
            if (buttonsShown == MessageBoxButton.YesNoCancel)
            {
                this.btnA.Content = strYes;
                this.btnA.Tag = MessageBoxResult.Yes;
                this.btnA.IsDefault = true;
                this.btnB.Content = strNo;
                this.btnB.Tag = MessageBoxResult.No;
                this.btnC.Content = strCancel;
                this.btnC.Tag = MessageBoxResult.Cancel;
                this.btnC.IsCancel = true;
            }
        }

        /// <summary>
        /// Example: the labels "Save", "", "Discard", "" show only btnA and btnC, and clicking
        /// Discard makes the caller receive ButtonC.
        /// </summary>
        public HintBox(string messageBoxText, string caption, string buttonAStr, string buttonBStr, string buttonCStr, string buttonDStr,
            MessageBoxImage icon, string footer = "", bool dontShowAgainOption = false)
        {

            this.InitializeComponent();
            CThemes.setTheme(this);
            buttonsShown = MessageBoxButton.OK; // doesn't matter
            buttonTypePressed = MessageBoxResult.None;
            buttonPressed = MessageBoxButtonPressed.None;
            this.Title = caption;
            this.lblTitle.Content = caption;
            
            // Assigned as plain text, whereas the first constructor passes it through
            // Acquire.Utils.SetFormattedTextBlockText.
            tbText.Text = messageBoxText;

            lblFooter.Content = footer;
            lblFooter.Visibility = string.IsNullOrEmpty(footer) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            if (icon == MessageBoxImage.Error)
            {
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
            this.cbDontShowAgain.Visibility = dontShowAgainOption ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            this.btnA.Visibility = string.IsNullOrEmpty(buttonAStr) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            this.btnA.Content = buttonAStr;
            this.btnA.Tag = MessageBoxResult.None;
            this.btnB.Visibility = string.IsNullOrEmpty(buttonBStr) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            this.btnB.Content = buttonBStr;
            this.btnB.Tag = MessageBoxResult.None;
            this.btnC.Visibility = string.IsNullOrEmpty(buttonCStr) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            this.btnC.Content = buttonCStr;
            this.btnC.Tag = MessageBoxResult.None;
            this.btnD.Visibility = string.IsNullOrEmpty(buttonDStr) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            this.btnD.Content = buttonDStr;
            this.btnD.Tag = MessageBoxResult.None;
        }
        


        /// <summary>
        /// Each handler records its button's tag and slot and then closes the window, which ends
        /// ShowDialog in the Show methods.
        /// </summary>
        private void btnA_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnA.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonA;
            Close();
        }

        private void btnB_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnB.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonB;
            Close();
        }

        private void btnC_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnC.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonC;
            Close();
        }

        private void btnD_Click(object sender, RoutedEventArgs e)
        {
            buttonTypePressed = (MessageBoxResult)btnD.Tag;
            buttonPressed = MessageBoxButtonPressed.ButtonD;
            Close();
        }
    }
}
