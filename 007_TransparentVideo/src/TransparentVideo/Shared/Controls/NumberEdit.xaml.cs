/*
 * A numeric text box with up/down buttons that filters typed characters, clamps values to a range
 * and pads them with leading zeros. Typed text is parsed on every change and reported through
 * OnValueChanged. Clamping and padding happen only through SetValue, which runs on button clicks,
 * range or digit changes and loss of focus. _last and _lastCaret hold the most recent parsable
 * value and caret position so a bad edit can be rolled back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BraraRia.Controls;

public partial class NumberEdit : UserControl
{
    public delegate void textChanged();

    /// <summary>
    /// _min starts at 0, so '-' is rejected until a negative minimum is set.
    /// </summary>
    double _min;
    double _max = 9999;
    double _last;
    int _lastCaret;
    int _digits;
    public event ValueChangeHandler? OnValueChanged;

    public NumberEdit()
    {
        InitializeComponent();
    }

    public bool decimalMode { get; set; } = false;

    public void SetValue(double value)
    {
        // Example: _digits 3 and value 7 give the format "{0:000}" and the text "007". Setting
        // Text raises TextChanged, which notifies listeners.
        string val_str = string.Format(CultureInfo.InvariantCulture, "{0:" + new String('0', _digits) + "}", Range(value));
        edNumber.Text = val_str;
    }

    public double GetValue()
    {
        try
        {
            return double.Parse(edNumber.Text, CultureInfo.InvariantCulture);
        }
        catch
        {
            return _last;
        }
    }

    public void SetRange(double min, double max)
    {
        _min = min;
        _max = max;
        _last = _min;
        _lastCaret = 0;
        // MaxLength 0 removes the length limit in decimal mode. Otherwise min -10 and max 9999
        // give lengths 3 and 4, so at most 4 characters.
        edNumber.MaxLength = decimalMode ? 0 : Math.Max(min.ToString().Length, max.ToString().Length);
        SetValue(GetValue());
    }

    public void SetDigits(int digits)
    {
        _digits = digits;
        SetValue(GetValue());
    }

    public double Range(double value)
    {
        if (value < _min)
            value = _min;
        if (value > _max)
            value = _max;
        return value;
    }

    void edNumber_keyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
            e.Handled = true;
    }

    void edNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_min < 0 && e.Text == "-" && !edNumber.Text.Contains("-"))
        {
            e.Handled = false;
        }
        else if (decimalMode && e.Text == "." && !edNumber.Text.Contains("."))
        {
            e.Handled = false;
        }
        else if (e.Text.Any(c => Char.IsDigit(c)))
        {
            e.Handled = false;
        }
        // all others -> skip event handling -> will not invoke TextChanged event
        else
            e.Handled = true;
    }

    void btnUp_Click(object sender, RoutedEventArgs e)
    {
        double val = GetValue();
        // The step is 0.1 for decimal ranges up to 1 and 1 otherwise; SetValue clamps the result.
        if (decimalMode && _max <= 1)
            val += 0.1;
        else
            val += 1;
        SetValue(val);
    }

    void btnDown_Click(object sender, RoutedEventArgs e)
    {
        double val = GetValue();
        if (decimalMode && _max <= 1)
            val -= 0.1;
        else
            val -= 1;
        SetValue(val);
    }

    void edNumber_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Empty text and a lone '-' or '.' are partial entries and are left as typed.
        if (string.IsNullOrEmpty(edNumber.Text))
            return;
        if (edNumber.Text == "-" || (decimalMode && edNumber.Text == "."))
            return;

        double val;
        try
        {
            val = double.Parse(edNumber.Text, CultureInfo.InvariantCulture);
        }
        catch
        {
            // Text that cannot be parsed is replaced with the last good value, and the caret is
            // put back.
            val = _last;
            SetValue(val);
            edNumber.CaretIndex = _lastCaret;
        }
        if (_last != val)
        {
            _last = val;
            _lastCaret = edNumber.CaretIndex;
        }
        if (OnValueChanged != null)
        {
            OnValueChanged(val);
        }
    }

    /// <summary>
    /// Typed values are only clamped and padded here, when focus leaves the control.
    /// </summary>
    void edNumber_LostFocus(object sender, RoutedEventArgs e)
    {
        SetValue(GetValue());
    }
}
