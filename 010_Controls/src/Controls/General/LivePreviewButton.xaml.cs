/*
 * Shows a live-preview button whose small status label reflects the connection state passed to
 * setStatus. setStatus runs on the application dispatcher, picks one status by priority, and sets
 * the label's colour, icon and tooltip. It also starts or stops the spin storyboard and records
 * whether the button is disabled. Button clicks are forwarded through the public Click event only
 * while the control is not disabled.
 */
namespace ZenmeLio.Controls.General
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using BraraRia;
    using BraraRia.Configuration;

    /// <summary>
    /// Interaction logic for LivePreviewButton.xaml
    /// </summary>
    public partial class LivePreviewButton : UserControl
    {
        /// <summary>
        /// Set from the busy flag on each setStatus call; while true, clicks are swallowed instead
        /// of raising Click.
        /// </summary>
        private bool disabled = false;
        private Storyboard spin;

        public LivePreviewButton()
        {
            InitializeComponent();
            // The status label stays hidden until the first setStatus call decides its visibility.
            lblLivePreviewStatus.Visibility = System.Windows.Visibility.Collapsed;
            spin = (Storyboard)this.lblLivePreviewStatus.Resources["SpinStoryboard"];
        }

        /// <summary>
        /// Raised with this control as sender rather than the inner button.
        /// </summary>
        public event RoutedEventHandler Click;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!disabled && Click != null)
                this.Click(this, e);
        }

        /// <summary>
        /// Invoke is synchronous on the application dispatcher, so callers on other threads wait
        /// until the UI is updated. Branch priority is busy or connecting, then diffGroup, then
        /// errors while active, then active. Example: active=true, hasClientErrors=true, others
        /// false gives the error icon, "Connected with errors" and a stopped spin.
        /// </summary>
        public void setStatus(bool active, bool hasClientErrors, bool isConnecting, bool busy, bool diffGroup)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                bool hasClientErrorsAndActive = active && hasClientErrors;
                bool activeOK = active && !hasClientErrorsAndActive;

                // isConnecting alone selects the busy icon and spin but does not make the label
                // visible.
                lblLivePreviewStatus.Visibility = (activeOK || hasClientErrorsAndActive || busy || diffGroup) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (busy || isConnecting)
                {
                    lblLivePreviewStatus.Foreground = CThemes.getTextColour();
                    lblLivePreviewStatus.Content = CConfigs.LivePreviewStatusIconBusy;
                    btnLivePreview.ToolTip = "Live Preview - Busy";
                }
                else if (diffGroup)
                {
                    lblLivePreviewStatus.Foreground = CThemes.getInfoColour();
                    lblLivePreviewStatus.Content = CConfigs.LivePreviewStatusIconInfo;
                    btnLivePreview.ToolTip = "Live Preview - Connected to a different group";
                }
                else if (hasClientErrorsAndActive)
                {
                    lblLivePreviewStatus.Foreground = CThemes.getAlert2Colour();
                    lblLivePreviewStatus.Content = CConfigs.LivePreviewStatusIconError;
                    btnLivePreview.ToolTip = "Live Preview - Connected with errors";
                }
                else if (activeOK)
                {
                    lblLivePreviewStatus.Foreground = CThemes.getOKColour();
                    lblLivePreviewStatus.Content = CConfigs.LivePreviewStatusIconOK;
                    btnLivePreview.ToolTip = "Live Preview - Connected";
                }
                else
                {
                    // No icon is set here because in this case the label has just been collapsed.
                    btnLivePreview.ToolTip = "Live Preview - Not connected";
                }

                if (busy || isConnecting)
                {
                    spin.Begin();
                }
                else
                {
                    spin.Stop();
                    rt.Angle = 0;
                }

                lblLivePreviewStatus.ToolTip = btnLivePreview.ToolTip;

                // Only busy disables clicks; connecting alone leaves the button usable.
                disabled = busy;
            });
        }

    }
}
