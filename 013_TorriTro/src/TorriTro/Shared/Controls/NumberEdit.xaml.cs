/*
 * Numeric entry box with up/down buttons that keeps its value within a set range. Typed characters
 * are filtered, text is parsed with the invariant culture and formatted with a fixed count of
 * leading zeros, and values are clamped when set or when focus is lost. _last remembers the last
 * good value so that bad text can be rolled back. Listeners hear of each parsed value through
 * OnValueChanged and of button steps through the two button events.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BraraRia.Controls
{
    public delegate void ValueChangeHandler(double number);

    /// <summary>
    /// Interaction logic for NumberEdit.xaml
    /// </summary>
    public partial class NumberEdit : UserControl
    {
        double _min = 0;
        double _max = 9999;
        double _last = 0;
        /// <summary>
        /// Caret position recorded along with _last, restored when unparsable text is rolled back.
        /// </summary>
        int _lastCaret = 0;
        /// <summary>
        /// Minimum number of integer digits shown; 0 means default formatting.
        /// </summary>
        int _digits = 0;

        /// <summary>
        /// Read by SetRange to size MaxLength, so set it before calling SetRange.
        /// </summary>
        public bool decimalMode { get; set; }

        public NumberEdit()
        {
            InitializeComponent();
        }

        public void SetValue(double value)
        {
            // With _digits 3 this builds "{0:000}", so 7 is shown as "007"; with 0 it builds
            // "{0:}", the plain default format. The value is clamped before formatting.
            string formatString = string.Format("{{0:{0}}}", new string('0', _digits));
            string formatValue = string.Format(CultureInfo.InvariantCulture, formatString, Range(value));
            edNumber.Text = formatValue;
        }

        public double GetValue()
        {
            try
            {
                // Empty or partial text such as "-" fails to parse, and _last is returned instead.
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
            // Decimal mode sets 0, which lifts the length limit. Otherwise the limit is the longer
            // of the two bounds as text; for example, -50 to 100 gives 3.
            edNumber.MaxLength = (decimalMode ? 0 : Math.Max(min.ToString().Length, max.ToString().Length));
            // Re-formats the current value so it is clamped into the new range.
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
            {
                value = _min;
            }
            if (value > _max)
            {
                value = _max;
            }
            return value;
        }

        private void edNumber_keyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.System)
            {
                e.Handled = true;
            }
        }

        private void edNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A minus is allowed only once and only if the range has negative values, and a point
            // only once and only in decimal mode. Otherwise only input containing a digit gets
            // through, and anything else is blocked.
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
            else
            {
                e.Handled = true;
            }
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            double value = GetValue();
            // In decimal mode, ranges topping out at 1 or less step by 0.1, and all others step by
            // 1. SetValue clamps the result, and the text change it causes also raises
            // OnValueChanged.
            if (decimalMode && _max <= 1.0)
            {
                value += 0.1;
            }
            else
            {
                value++;
            }
            SetValue(value);
            RaiseButtonClicked(true);
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            double value = GetValue();
            if (decimalMode && _max <= 1.0)
            {
                value -= 0.1;
            }
            else
            {
                value--;
            }
            SetValue(value);
            RaiseButtonClicked(false);
        }

        public event TorriTro.Controls.ButtonClickHandler OnButtonClick;
        public event TorriTro.Controls.ButtonClickedHandler OnButtonClicked;

        private void RaiseButtonClicked(bool up)
        {
            if (OnButtonClick != null)
            {
                OnButtonClick(this, up);
            }
            if (OnButtonClicked != null)
            {
                OnButtonClicked(up);
            }
        }

        public delegate void textChanged();
        public event ValueChangeHandler OnValueChanged;

        private void edNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text and a lone "-" or "." are in-between states while typing, so they raise
            // nothing.
            if (string.IsNullOrEmpty(edNumber.Text))
            {
                return;
            }
            if (edNumber.Text == "-" || (decimalMode && edNumber.Text == "."))
            {
                return;
            }

            double no;
            try
            {
                no = double.Parse(edNumber.Text, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Unparsable text is replaced with the last good value and the caret is put back
                // where it was.
                no = _last;
                SetValue(no);
                edNumber.CaretIndex = _lastCaret;
            }

            if (_last != no)
            {
                _last = no;
                _lastCaret = edNumber.CaretIndex;
            }

            // Values are passed on as typed, without clamping; clamping waits for focus loss or
            // the next SetValue.
            if (OnValueChanged != null)
            {
                OnValueChanged(no);
            }
        }

        private void edNumber_LostFocus(object sender, RoutedEventArgs e)
        {
            SetValue(GetValue());
        }
    }
}
