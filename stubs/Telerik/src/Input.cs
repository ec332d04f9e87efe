// Stand-in for Telerik UI for WPF: the input controls (numeric up-down, masked input, date and time
// pickers) this project uses, with only the members its code and XAML use.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>Arguments of RadRangeBase.ValueChanged.</summary>
    public class RadRangeBaseValueChangedEventArgs : RoutedEventArgs { }

    /// <summary>A nullable value kept between Minimum and Maximum.</summary>
    public class RadRangeBase : Control
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(RadRangeBase), new PropertyMetadata(0d));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RadRangeBase), new PropertyMetadata(100d));
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(RadRangeBase),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double? Value { get { return (double?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }

        public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged;

        private static object CoerceValue(DependencyObject d, object value)
        {
            var range = (RadRangeBase)d;
            if (value == null)
                return null;
            return Math.Max(range.Minimum, Math.Min(range.Maximum, (double)value));
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var range = (RadRangeBase)d;
            range.ValueChanged?.Invoke(range, new RadRangeBaseValueChangedEventArgs());
        }
    }

    /// <summary>Numeric up-down.</summary>
    public class RadNumericUpDown : RadRangeBase
    {
        /// <summary>
        /// IsInteger and NumberDecimalDigits are only stored in this stub and never round or format
        /// Value, whereas Telerik's RadNumericUpDown uses them to limit what the value shows and
        /// accepts.
        /// </summary>
        public static readonly DependencyProperty IsIntegerProperty =
            DependencyProperty.Register(nameof(IsInteger), typeof(bool), typeof(RadNumericUpDown), new PropertyMetadata(false));
        public static readonly DependencyProperty NumberDecimalDigitsProperty =
            DependencyProperty.Register(nameof(NumberDecimalDigits), typeof(int), typeof(RadNumericUpDown), new PropertyMetadata(2));

        public bool IsInteger { get { return (bool)GetValue(IsIntegerProperty); } set { SetValue(IsIntegerProperty, value); } }
        public int NumberDecimalDigits { get { return (int)GetValue(NumberDecimalDigitsProperty); } set { SetValue(NumberDecimalDigitsProperty, value); } }
    }

    /// <summary>Text input with a mask and a placeholder shown while it is empty.</summary>
    public class RadMaskedInputBase : TextBox
    {
        /// <summary>
        /// The Mask is only stored in this stub and never applied to the text, and EmptyContent is
        /// never displayed; Telerik's masked inputs enforce the mask on typed text and show the
        /// empty content while there is no value.
        /// </summary>
        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register(nameof(Mask), typeof(string), typeof(RadMaskedInputBase), new PropertyMetadata(""));
        public static readonly DependencyProperty EmptyContentProperty =
            DependencyProperty.Register(nameof(EmptyContent), typeof(object), typeof(RadMaskedInputBase), new PropertyMetadata(null));

        public string Mask { get { return (string)GetValue(MaskProperty); } set { SetValue(MaskProperty, value); } }
        public object EmptyContent { get { return GetValue(EmptyContentProperty); } set { SetValue(EmptyContentProperty, value); } }
    }

    /// <summary>Masked text input.</summary>
    public class RadMaskedTextInput : RadMaskedInputBase { }

    /// <summary>Date and time picker.</summary>
    public class RadDateTimePicker : Control
    {
        /// <summary>
        /// In this stub SelectedValue, SelectedDate and SelectedTime are three separate properties
        /// that never update one another; in Telerik's picker, setting the date or the time changes
        /// SelectedValue and the other way round.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(nameof(SelectedValue), typeof(DateTime?), typeof(RadDateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(RadDateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(nameof(SelectedTime), typeof(TimeSpan?), typeof(RadDateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>The date and time chosen.</summary>
        public DateTime? SelectedValue { get { return (DateTime?)GetValue(SelectedValueProperty); } set { SetValue(SelectedValueProperty, value); } }
        /// <summary>The date chosen.</summary>
        public DateTime? SelectedDate { get { return (DateTime?)GetValue(SelectedDateProperty); } set { SetValue(SelectedDateProperty, value); } }
        /// <summary>The time of day chosen.</summary>
        public TimeSpan? SelectedTime { get { return (TimeSpan?)GetValue(SelectedTimeProperty); } set { SetValue(SelectedTimeProperty, value); } }

        /// <summary>The culture whose formats the picker shows.</summary>
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
    }

    /// <summary>Date picker.</summary>
    public class RadDatePicker : RadDateTimePicker { }

    /// <summary>Time picker.</summary>
    public class RadTimePicker : RadDateTimePicker { }
}
