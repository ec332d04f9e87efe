// Stand-in for Telerik UI for WPF: the schedule view recurrence types this project uses (pattern,
// frequency, days, week of month, name/value items) and the iCalendar RRULE text helper.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telerik.Windows.Controls.ScheduleView
{
    /// <summary>How often a pattern recurs.</summary>
    public enum RecurrenceFrequency { None, Hourly, Daily, Weekly, Monthly, Yearly }

    /// <summary>Days of the week, as flags.</summary>
    [Flags]
    public enum RecurrenceDays
    {
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
        WeekDays = Monday | Tuesday | Wednesday | Thursday | Friday,
        WeekendDays = Saturday | Sunday,
        EveryDay = WeekDays | WeekendDays
    }

    /// <summary>Which week of the month; Last counts from the end.</summary>
    public enum WeekOfMonth { None = 0, First = 1, Second = 2, Third = 3, Fourth = 4, Last = -1 }

    /// <summary>A selectable value with a display name.</summary>
    public class NameValueItem<T> : INotifyPropertyChanged
    {
        private bool m_IsSelected;

        public NameValueItem(T value, string name, bool isSelected)
        {
            Value = value;
            Name = name;
            m_IsSelected = isSelected;
        }

        public T Value { get; }
        public string Name { get; }

        public bool IsSelected
        {
            get { return m_IsSelected; }
            set
            {
                if (m_IsSelected == value)
                    return;
                m_IsSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString() { return Name; }
    }

    /// <summary>A recurrence rule: frequency and interval, narrowed by days of week, days of month, ordinal, months, hours and minutes.</summary>
    public class RecurrencePattern
    {
        public RecurrencePattern() { Interval = 1; }

        public RecurrencePattern(int[] daysOfMonth, RecurrenceDays daysOfWeekMask, RecurrenceFrequency frequency, int interval,
            int[] monthsOfYear, int? dayOrdinal, int[] hoursOfDay, int[] minutesOfHour)
        {
            DaysOfMonth = daysOfMonth;
            DaysOfWeekMask = daysOfWeekMask;
            Frequency = frequency;
            Interval = interval;
            MonthsOfYear = monthsOfYear;
            DayOrdinal = dayOrdinal == 0 ? null : dayOrdinal;
            HoursOfDay = hoursOfDay;
            MinutesOfHour = minutesOfHour;
        }

        public RecurrenceFrequency Frequency { get; set; }
        public int Interval { get; set; }
        public RecurrenceDays DaysOfWeekMask { get; set; }
        public int[] DaysOfMonth { get; set; }
        public int? DayOrdinal { get; set; }
        public int[] MonthsOfYear { get; set; }
        public int[] HoursOfDay { get; set; }
        public int[] MinutesOfHour { get; set; }

        /// <summary>The single month of a yearly pattern (the first of MonthsOfYear).</summary>
        public int? MonthOfYear
        {
            get { return MonthsOfYear != null && MonthsOfYear.Length > 0 ? MonthsOfYear[0] : (int?)null; }
            set { MonthsOfYear = value.HasValue ? new[] { value.Value } : null; }
        }
    }
}

namespace Telerik.Windows.Controls.ScheduleView.ICalendar
{
    /// <summary>Writes and reads a RecurrencePattern as an iCalendar RRULE value.</summary>
    public static class RecurrencePatternHelper
    {
        private static readonly string[] DayCodes = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        /// <summary>The pattern as an RRULE value, e.g. "FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,FR".</summary>
        public static string RecurrencePatternToString(RecurrencePattern pattern)
        {
            var parts = new List<string> { "FREQ=" + pattern.Frequency.ToString().ToUpperInvariant(), "INTERVAL=" + pattern.Interval };
            if (pattern.DaysOfWeekMask != RecurrenceDays.None)
                parts.Add("BYDAY=" + string.Join(",", DayCodes.Where((code, i) => ((int)pattern.DaysOfWeekMask & (1 << i)) != 0)));
            AddList(parts, "BYMONTHDAY", pattern.DaysOfMonth);
            if (pattern.DayOrdinal.HasValue)
                parts.Add("BYSETPOS=" + pattern.DayOrdinal.Value);
            AddList(parts, "BYMONTH", pattern.MonthsOfYear);
            AddList(parts, "BYHOUR", pattern.HoursOfDay);
            AddList(parts, "BYMINUTE", pattern.MinutesOfHour);
            return string.Join(";", parts);
        }

        /// <summary>Reads an RRULE value; false (and a null pattern) when it is not one.</summary>
        public static bool TryParseRecurrencePattern(string text, out RecurrencePattern pattern)
        {
            pattern = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            if (text.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(6);
            var result = new RecurrencePattern();
            try
            {
                foreach (string part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] pair = part.Split('=');
                    string value = pair.Length > 1 ? pair[1] : "";
                    // Keys not listed here, such as COUNT, UNTIL and WKST, are skipped without
                    // error, so a rule that ends after a count or on a date parses as one with no
                    // end; Telerik's RecurrencePattern has MaxOccurrences and RepeatUntil to hold
                    // those limits.
                    switch (pair[0].Trim().ToUpperInvariant())
                    {
                        case "FREQ": result.Frequency = (RecurrenceFrequency)Enum.Parse(typeof(RecurrenceFrequency), value, true); break;
                        case "INTERVAL": result.Interval = int.Parse(value); break;
                        case "BYDAY":
                            foreach (string day in value.Split(','))
                            {
                                int index = Array.IndexOf(DayCodes, day.Trim().ToUpperInvariant());
                                if (index < 0)
                                    return false;
                                result.DaysOfWeekMask |= (RecurrenceDays)(1 << index);
                            }
                            break;
                        case "BYMONTHDAY": result.DaysOfMonth = ParseList(value); break;
                        case "BYSETPOS": result.DayOrdinal = int.Parse(value); break;
                        case "BYMONTH": result.MonthsOfYear = ParseList(value); break;
                        case "BYHOUR": result.HoursOfDay = ParseList(value); break;
                        case "BYMINUTE": result.MinutesOfHour = ParseList(value); break;
                    }
                }
            }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
            catch (OverflowException) { return false; }
            pattern = result;
            return true;
        }

        private static void AddList(List<string> parts, string name, int[] values)
        {
            if (values != null && values.Length > 0)
                parts.Add(name + "=" + string.Join(",", values));
        }

        private static int[] ParseList(string value)
        {
            return value.Split(',').Select(int.Parse).ToArray();
        }
    }
}
