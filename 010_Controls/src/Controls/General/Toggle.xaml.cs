/*
 * An on/off switch drawn as two overlapping rectangles over a themed tray. Clicking flips the
 * state and then invokes changedCallback with the new value. setSelected only updates the visuals,
 * so changes made in code do not fire the callback.
 */
namespace ZenmeLio.Controls.General
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using BraraRia;
    using BraraRia.Configuration;
    
    /// <summary>
    /// Interaction logic for Toggle.xaml
    /// </summary>
    public partial class Toggle : UserControl
    {
        private bool selected = false;
        public Toggle()
        {
            InitializeComponent();

            // Applies the off visuals and tray colour straight away, since the field's default
            // alone does not touch the rectangles.
            setSelected(false);
        }

        public bool isSelected() { return selected; }
        public void setSelected(bool _selected)
        {
            selected = _selected;
            rctButtonOn.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
            rctButtonOff.Visibility = selected ? Visibility.Hidden : Visibility.Visible;
            rctTray.Fill = CThemes.getColourToggle(selected);
        }
        /// <summary>
        /// State and visuals are updated before the callback runs, so it can read isSelected and
        /// get the new value.
        /// </summary>
        private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            setSelected(!selected);

            if (changedCallback != null)
                changedCallback(selected);
        }
        public Action<bool> changedCallback { get; set; }

    }
}
