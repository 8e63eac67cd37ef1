/*
 * Declares spin control delegates for button clicks, with or without a sender and carrying a bool
 * up flag, and for double value changes.
 */
using System.Windows.Controls;

namespace TorriTro.Controls
{
    public delegate void ButtonClickHandler(object sender, bool up);
    public delegate void ButtonClickedHandler(bool up);
    public delegate void ValueChangeHandler(double value);
}
