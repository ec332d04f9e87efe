using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace MFTDesktop
{
    /// <summary>
    /// Checks a radio button or selects a tab while the bound enum value is one of the names in
    /// ConverterParameter (comma separated); checking it sets the first of those names.
    /// </summary>
    [ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && parameter.ToString().Split(',').Contains(value.ToString());
        }

        /// <summary>
        /// Unchecking leaves the value alone: the button or tab checked in its place sets it.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, true) ? Enum.Parse(targetType, parameter.ToString().Split(',')[0]) : Binding.DoNothing;
        }
    }
}
