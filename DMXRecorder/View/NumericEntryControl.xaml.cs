using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace DMXRecorder.View
{
    /// <summary>
    /// A number typed in a text box, kept within MinValue and MaxValue and rounded to
    /// DecimalPlaces. ValueChanged is raised when the user changes the value, not when code does.
    /// </summary>
    public partial class NumericEntryControl : UserControl
    {
        public delegate void ValueChangedHandler(NumericEntryControl control);

        private double m_value = 1;
        private double m_minValue = 1;
        private double m_maxValue = 1000;
        private int m_decimalPlaces = 2;

        public event ValueChangedHandler ValueChanged;

        public NumericEntryControl()
        {
            InitializeComponent();

            valueBox.LostFocus += ValueBox_LostFocus;
            valueBox.KeyDown += ValueBox_KeyDown;
            showValue();
        }

        public double Value
        {
            get
            {
                return m_value;
            }
            set
            {
                m_value = bounded(value);
                showValue();
            }
        }

        public double MinValue
        {
            get
            {
                return m_minValue;
            }
            set
            {
                m_minValue = value;
                Value = m_value;
            }
        }

        public double MaxValue
        {
            get
            {
                return m_maxValue;
            }
            set
            {
                m_maxValue = value;
                Value = m_value;
            }
        }

        public int DecimalPlaces
        {
            get
            {
                return m_decimalPlaces;
            }
            set
            {
                m_decimalPlaces = value;
                Value = m_value;
            }
        }

        private double bounded(double value)
        {
            return Math.Max(m_minValue, Math.Min(m_maxValue, Math.Round(value, m_decimalPlaces)));
        }

        private void showValue()
        {
            valueBox.Text = m_value.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Takes the typed text; text that is no number brings the previous value back.
        /// </summary>
        private void commitText()
        {
            double typed;
            if (!double.TryParse(valueBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out typed))
            {
                showValue();
                return;
            }
            double previous = m_value;
            Value = typed;
            if (m_value != previous && ValueChanged != null)
            {
                ValueChanged(this);
            }
        }

        private void ValueBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            commitText();
        }

        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                commitText();
            }
        }
    }
}
