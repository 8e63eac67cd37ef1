/*
 * A themed modal message dialog used in place of the standard message box, with either a standard
 * button set or up to four custom-labelled buttons. Each static Show method builds a HintBox and
 * makes the main window its owner. It then blocks in ShowDialog and reads the result fields that a
 * button click handler sets just before closing. Standard-set dialogs report a MessageBoxResult
 * taken from the clicked button's Tag. Custom dialogs report which of buttons A to D was pressed.
 * If the window is closed without a button, both results stay None.
 */
using Acquire;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraraRia.Dialogues;

public partial class HintBox : Window
{
    /// <summary>
    /// Identifies the clicked button by position; the custom-label form relies on it because its
    /// Tags carry no result.
    /// </summary>
    public enum MessageBoxButtonPressed { None, ButtonA, ButtonB, ButtonC, ButtonD };

    private MessageBoxButton buttonsShown;
    /// <summary>
    /// The result stored in the clicked button's Tag; callers read it after ShowDialog returns.
    /// </summary>
    public MessageBoxResult buttonTypePressed;
    public MessageBoxButtonPressed buttonPressed;

    /// <summary>
    /// Convenience form with no control to deselect; the optional strings replace the default
    /// button labels when they are not empty.
    /// </summary>
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "", bool wrap = false)
    {
        return ShowWithDeselectControl(messageBoxText, caption, button, icon, null, _strOK, _strYes, _strNo, _strCancel, wrap);
    }

    /// <summary>
    /// wrap turns off horizontal scrolling of the text area. If the main window cannot be set as
    /// owner, the exception is swallowed and the dialog centres on screen instead.
    /// </summary>
    public static MessageBoxResult ShowWithDeselectControl(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, UserControl? deselectControl = null, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "", bool wrap = false)
    {
        HintBox _messageBox = new HintBox(messageBoxText, caption, "", button, icon, false, _strOK, _strYes, _strNo, _strCancel);
        if (wrap)
        {
            _messageBox.svText.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
        try
        {
            _messageBox.Owner = Application.Current.MainWindow;
        }
        catch
        {
            _messageBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        _messageBox.ShowDialog();
        // After the dialog closes, a FileIcon passed in is deselected; other control types are
        // ignored.
        if (deselectControl is Controls.General.FileIcon)
        {
            (deselectControl as Controls.General.FileIcon)!.deselect();
        }
        return _messageBox.buttonTypePressed;
    }

    /// <summary>
    /// Shows the "don't show again" checkbox and copies its state back through the ref argument
    /// once the dialog closes, whichever button was pressed.
    /// </summary>
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, ref bool dontShowAgain, string dontShowAgainText = "")
    {
        HintBox _messageBox = new HintBox(messageBoxText, caption, "", button, icon, true);
        _messageBox.Owner = Application.Current.MainWindow;
        if (!string.IsNullOrEmpty(dontShowAgainText)) _messageBox.cbDontShowAgain.Content = dontShowAgainText;
        _messageBox.ShowDialog();
        dontShowAgain = _messageBox.cbDontShowAgain.IsChecked!.Value;
        return _messageBox.buttonTypePressed;
    }

    /// <summary>
    /// Like the plain form, but with a footer line below the text and the default button labels.
    /// </summary>
    public static MessageBoxResult Show(string messageBoxText, string caption, string footer, MessageBoxButton button, MessageBoxImage icon)
    {
        HintBox _messageBox = new HintBox(messageBoxText, caption, footer, button, icon, false);
        _messageBox.Owner = Application.Current.MainWindow;
        _messageBox.ShowDialog();
        return _messageBox.buttonTypePressed;
    }

    /// <summary>
    /// Custom-label form: each non-empty label shows one of buttons A to D. It returns which button
    /// was pressed, because all their Tags are None.
    /// </summary>
    public static MessageBoxButtonPressed Show(string messageBoxText,
                                             string caption,
                                             string buttonAStr,
                                             string buttonBStr,
                                             string buttonCStr,
                                             string buttonDStr,
                                             MessageBoxImage icon,
                                             string footer = "",
                                             bool dontShowAgainOption = false)
    {
        HintBox _messageBox = new HintBox(messageBoxText, caption, buttonAStr, buttonBStr, buttonCStr, buttonDStr, icon, footer, dontShowAgainOption);
        _messageBox.Owner = Application.Current.MainWindow;
        _messageBox.ShowDialog();
        return _messageBox.buttonPressed;
    }

    /// <summary>
    /// Default labels; the first constructor replaces them for one instance with any non-empty
    /// overrides.
    /// </summary>
    string strOK = "OK";
    string strYes = "Yes";
    string strNo = "No";
    string strCancel = "Cancel";

    /// <summary>
    /// Maps a standard button set onto buttons A to C and writes the matching MessageBoxResult into
    /// each Tag; btnD is always hidden here. Example: YesNo shows Yes on A as the Enter default and
    /// No on B as the Esc button, and hides C.
    /// </summary>
    public HintBox(string messageBoxText, string caption, string footer, MessageBoxButton buttons, MessageBoxImage icon, bool dontShowAgainOption, string _strOK = "", string _strYes = "", string _strNo = "", string _strCancel = "")
    {
        InitializeComponent();
        Classes.CThemes.setTheme(this);

        buttonsShown = buttons;
        buttonTypePressed = MessageBoxResult.None;
        buttonPressed = MessageBoxButtonPressed.None;
        if (!string.IsNullOrEmpty(_strOK)) strOK = _strOK;
        if (!string.IsNullOrEmpty(_strYes)) strYes = _strYes;
        if (!string.IsNullOrEmpty(_strNo)) strNo = _strNo;
        if (!string.IsNullOrEmpty(_strCancel)) strCancel = _strCancel;

        Title = caption;
        lblTitle.Content = caption;
        // The text goes through the shared formatting helper here, while the custom-label
        // constructor assigns it directly.
        Acquire.Utils.SetFormattedTextBlockText(tbText, messageBoxText);
        lblFooter.Content = footer;
        // An empty footer is collapsed so it takes no space.
        lblFooter.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;

        if (icon == MessageBoxImage.Exclamation)
        {
            lblTitle.Foreground = Brushes.OrangeRed;    // Softer than bright red
        }
        if (icon == MessageBoxImage.Stop)
        {
            lblTitle.Foreground = Brushes.OrangeRed;    // Softer than bright red
        }
        if (icon == MessageBoxImage.Warning)
        {
            lblTitle.Foreground = Brushes.Orange;
        }

        cbDontShowAgain.Visibility = dontShowAgainOption ? Visibility.Visible : Visibility.Collapsed;
        btnD.Visibility = Visibility.Collapsed;

        // Tags are reset to None first, so a button that the chosen set does not assign reports
        // None.
        btnA.Tag = MessageBoxResult.None;
        btnB.Tag = MessageBoxResult.None;
        btnC.Tag = MessageBoxResult.None;
        btnD.Tag = MessageBoxResult.None;

        // With OK alone, only A is visible, and Enter activates it.
        if (buttonsShown == MessageBoxButton.OK)
        {
            btnA.Content = strOK;
            btnA.Tag = MessageBoxResult.OK;
            btnA.IsDefault = true;
            btnB.Visibility = Visibility.Collapsed;
            btnC.Visibility = Visibility.Collapsed;
        }
        if (buttonsShown == MessageBoxButton.YesNo)
        {
            btnA.Content = strYes;
            btnA.Tag = MessageBoxResult.Yes;
            btnA.IsDefault = true;
            btnB.Content = strNo;
            btnB.Tag = MessageBoxResult.No;
            btnB.IsCancel = true;
            btnC.Visibility = Visibility.Collapsed;
        }
        if (buttonsShown == MessageBoxButton.OKCancel)
        {
            btnA.Content = strOK;
            btnA.Tag = MessageBoxResult.OK;
            btnA.IsDefault = true;
            btnB.Content = strCancel;
            btnB.Tag = MessageBoxResult.Cancel;
            btnB.IsCancel = true;
            btnC.Visibility = Visibility.Collapsed;
        }
        // YesNoCancel uses all three buttons; Cancel on C is the Esc button, so pressing Esc
        // reports Cancel.
        if (buttonsShown == MessageBoxButton.YesNoCancel)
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
    /// Custom-label constructor: a button is shown only when its label is not empty, and every Tag
    /// is None, so callers read buttonPressed instead of buttonTypePressed.
    /// </summary>
    public HintBox(string messageBoxText, string caption, string buttonAStr, string buttonBStr, string buttonCStr, string buttonDStr, MessageBoxImage icon, string footer = "", bool dontShowAgainOption = false)
    {
        InitializeComponent();
        Classes.CThemes.setTheme(this);

        buttonsShown = MessageBoxButton.OK;
        buttonTypePressed = MessageBoxResult.None;
        buttonPressed = MessageBoxButtonPressed.None;

        Title = caption;
        lblTitle.Content = caption;
        tbText.Text = messageBoxText;
        lblFooter.Content = footer;
        lblFooter.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;

        if (icon == MessageBoxImage.Exclamation)
        {
            lblTitle.Foreground = Brushes.OrangeRed;    // Softer than bright red
        }
        if (icon == MessageBoxImage.Stop)
        {
            lblTitle.Foreground = Brushes.OrangeRed;    // Softer than bright red
        }
        if (icon == MessageBoxImage.Warning)
        {
            lblTitle.Foreground = Brushes.Orange;
        }

        cbDontShowAgain.Visibility = dontShowAgainOption ? Visibility.Visible : Visibility.Collapsed;

        btnA.Visibility = string.IsNullOrEmpty(buttonAStr) ? Visibility.Collapsed : Visibility.Visible;
        btnA.Content = buttonAStr;
        btnA.Tag = MessageBoxResult.None;                     // Indicates actual button to main window

        btnB.Visibility = string.IsNullOrEmpty(buttonBStr) ? Visibility.Collapsed : Visibility.Visible;
        btnB.Content = buttonBStr;
        btnB.Tag = MessageBoxResult.None;                     // Indicates actual button to main window

        btnC.Visibility = string.IsNullOrEmpty(buttonCStr) ? Visibility.Collapsed : Visibility.Visible;
        btnC.Content = buttonCStr;
        btnC.Tag = MessageBoxResult.None;                     // Indicates actual button to main window

        btnD.Visibility = string.IsNullOrEmpty(buttonDStr) ? Visibility.Collapsed : Visibility.Visible;
        btnD.Content = buttonDStr;
        btnD.Tag = MessageBoxResult.None;                     // Indicates actual button to main window
    }

    /// <summary>
    /// Each click handler records the Tag result and the button position, then closes the window,
    /// which returns control to ShowDialog in the calling Show method.
    /// </summary>
    void btnA_Click(object sender, RoutedEventArgs e)
    {
        this.buttonTypePressed = (MessageBoxResult)btnA.Tag;
        this.buttonPressed = MessageBoxButtonPressed.ButtonA;
        this.Close();
    }

    void btnB_Click(object sender, RoutedEventArgs e)
    {
        this.buttonTypePressed = (MessageBoxResult)btnB.Tag;
        this.buttonPressed = MessageBoxButtonPressed.ButtonB;
        this.Close();
    }

    void btnC_Click(object sender, RoutedEventArgs e)
    {
        this.buttonTypePressed = (MessageBoxResult)btnC.Tag;
        this.buttonPressed = MessageBoxButtonPressed.ButtonC;
        this.Close();
    }

    void btnD_Click(object sender, RoutedEventArgs e)
    {
        this.buttonTypePressed = (MessageBoxResult)btnD.Tag;
        this.buttonPressed = MessageBoxButtonPressed.ButtonD;
        this.Close();
    }
}
