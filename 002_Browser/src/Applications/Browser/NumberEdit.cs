/*
 * Declares a callback type that receives a changed value as a double.
 */
using System.Windows;
using System.Windows.Controls;
using BraraRia;

namespace BraraRia.Controls
{
    public delegate void ValueChangeHandler(double value);
}
