/*
 * Declares a callback delegate that takes a double and returns nothing.
 */
namespace BraraRia.Controls
{
    public delegate void ValueChangeHandler(double value);
}
