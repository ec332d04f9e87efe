// Stand-in for Telerik UI for WPF: the data filter descriptors (Telerik.Windows.Data) this project uses.
using System;

namespace Telerik.Windows.Data
{
    /// <summary>Comparisons of a filter.</summary>
    public enum FilterOperator { IsEqualTo, IsNotEqualTo }

    /// <summary>A filter on one member of the items.</summary>
    public class FilterDescriptor
    {
        public string Member { get; set; }
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }
        public bool IsCaseSensitive { get; set; }

        /// <summary>True when the item's member passes the filter.</summary>
        public bool Matches(object item)
        {
            object memberValue = item?.GetType().GetProperty(Member)?.GetValue(item);
            bool equal = Equals(memberValue, Value) || string.Equals(Convert.ToString(memberValue), Convert.ToString(Value),
                IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            return Operator == FilterOperator.IsEqualTo ? equal : !equal;
        }
    }
}
