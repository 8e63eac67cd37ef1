/*
 * Declares a handler type that receives one double value.
 */
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace BraraRia.Controls
{
    public delegate void ValueChangeHandler(double value);
}
