using System;
using System.Windows;
using System.Windows.Controls;

namespace DrariZo.UserControls.CommonControls
{
    /// <summary>
    /// A whole number typed in or stepped with the buttons.
    /// </summary>
    public partial class NumericControl : UserControl
    {
        public delegate void ChangeSizeEventHandler(string size);

        /// <summary>
        /// Raised with the new value as text when the user changes it; text that is not a whole
        /// number is not passed on.
        /// </summary>
        public static event ChangeSizeEventHandler ChangeSize;

        private int _value;
        private bool _settingValue;

        public NumericControl()
        {
            InitializeComponent();
            Value = 0;
        }

        /// <summary>
        /// Setting the value from code shows it without raising ChangeSize.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set
            {
                _value = value;
                _settingValue = true;
                tbValue.Text = value.ToString();
                _settingValue = false;
            }
        }

        private void tbValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            int value;
            if (_settingValue || !int.TryParse(tbValue.Text, out value) || value < 0)
                return;
            _value = value;
            ChangeSize?.Invoke(value.ToString());
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            tbValue.Text = (_value + 1).ToString();
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            tbValue.Text = Math.Max(0, _value - 1).ToString();
        }
    }
}
