/*
 * Header banner that shows the logo image for the current theme and, during a trial, a label with
 * the days left.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraraRia.Controls
{
    /// <summary>
    /// Interaction logic for Banner.xaml
    /// </summary>
    public partial class Banner : UserControl
    {
        public Banner()
        {
            InitializeComponent();
        }

        public void ThemeChanged()
        {
            // Exactly one of the two logo images is visible: the dark one in dark mode, the light
            // one otherwise.
            imgLogoLt.Visibility = CThemes.IsDarkMode() ? Visibility.Collapsed : Visibility.Visible;
            imgLogoDk.Visibility = CThemes.IsDarkMode() ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetText(bool isTrial, int daysRemaining)
        {
            lblTrial.Visibility = isTrial ? Visibility.Visible : Visibility.Collapsed;
            // When not a trial the label is only hidden; its old text is left in place.
            if (isTrial)
            {
                lblTrial.Content = "Trial is due to expire in " + daysRemaining.ToString() + " days";
            }
        }
    }
}
