/*
 * Describes one time window inside an IntervalSet, keyed by IntervalSetId. It holds a weekday
 * mask, start and end times in seconds, a file-size filter, a priority adjustment and two
 * bandwidth limits, plus child IntervalSizeFilters. The UI region turns these raw values into
 * display text, and ToString combines that text with the raw numbers and audit fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandaRia;
using SPIStdEnumLib;
using System.Globalization;

namespace MFTDbHubLib
{
    public class Interval : IIdentifier<Guid>
    {
        // Primary Key
        public Guid IntervalId { get; set; }
        // Parent Key
        public Guid IntervalSetId { get; set; }

        public bool UseOnSunday { get; set; }
        public bool UseOnMonday { get; set; }
        public bool UseOnTuesday { get; set; }
        public bool UseOnWednesday { get; set; }
        public bool UseOnThursday { get; set; }
        public bool UseOnFriday { get; set; }
        public bool UseOnSaturday { get; set; }

        /// <summary>
        /// Seconds, turned into a clock time by StartTimeText and EndTimeText.
        /// </summary>
        public float StartTime { get; set; }
        public float EndTime { get; set; }
        public float FilterFileSize { get; set; }
        public short PriorityAdjust { get; set; }
        public int Flags { get; set; }

        public short AlterHubId { get; set; }
        public DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        /// <summary>
        /// A value of 0 is shown as "(default)" by IntervalMegabitsPerSecondText.
        /// </summary>
        public float IntervalLimitBytesPerMS { get; set; }
        /// <summary>
        /// A fraction, not a percentage: 0.25 means 25%, and 0 is shown as "(default)".
        /// </summary>
        public float IntervalLimitPercentOfNet { get; set; }

        #region Navigation Properties
        public virtual IntervalSet IntervalSet { get; set; }
        public virtual ICollection<IntervalSizeFilter> IntervalSizeFilters { get; set; }
        #endregion Navigation Properties

        /// <summary>
        /// Starting with an empty set lets callers add filters right away without a null check.
        /// </summary>
        public Interval()
        {
            IntervalSizeFilters = new HashSet<IntervalSizeFilter>();
        }

        #region IIdentifier
        Guid IIdentifier<Guid>.Id { get => IntervalId; set => IntervalId = value; }
        #endregion IIdentifier

        #region UI
        public string StartTimeText
        {
            get
            {
                // Adds StartTime as seconds to SPIBase.DBDateZero and prints only the time of day
                // ("T", long time pattern of the current culture). A value of 3600 therefore shows
                // one hour later than DBDateZero's own time, and values of 86400 or more wrap into
                // the next day without any sign of it.
                return string.Format("{0:T}", SPIBase.DBDateZero.AddSeconds(StartTime));
            }
        }
        public string EndTimeText
        {
            get
            {
                return string.Format("{0:T}", SPIBase.DBDateZero.AddSeconds(EndTime));
            }
        }
        public string IntervalLimitPercentOfNetText
        {
            get
            {
                if (IntervalLimitPercentOfNet == 0)
                {
                    return ("(default)");
                }
                else
                {
                    // Scales the fraction to percent with one decimal: 0.25 prints as "25.0%".
                    return string.Format("{0:n1}%", IntervalLimitPercentOfNet * 100);
                }
            }
        }

        public string IntervalMegabitsPerSecondText
        {
            get
            {
                if (IntervalLimitBytesPerMS == 0)
                {
                    return ("(default)");
                }
                else
                {
                    // Bytes per millisecond times 8 gives bits per ms, and dividing by 1000 gives
                    // megabits per second. For example, 125 bytes/ms becomes 1000 bits/ms, which
                    // is 1,000,000 bits/s, shown as "1.0".
                    return string.Format("{0:n1}", IntervalLimitBytesPerMS * 8 / 1000);
                }
            }
        }

        public string DaysText
        {
            get
            {
                string daysText = null;
                // Only when all seven flags are set does this return the fixed "(All Days)" label.
                if (UseOnSunday && UseOnMonday && UseOnTuesday && UseOnWednesday && UseOnThursday && UseOnFriday && UseOnSaturday)
                {
                    daysText = "(All Days)";
                }
                else
                {
                    StringBuilder s = new StringBuilder(256);
                    // AbbreviatedDayNames is ordered like DayOfWeek, with Sunday at index 0, which
                    // is what the fixed indexes below rely on. Each name is followed by a space,
                    // so Monday and Friday under en-US give "Mon Fri " with a trailing space. When
                    // no day is set the result is an empty string.
                    string[] dayNames = DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames;
                    if (UseOnSunday)
                    {
                        s.AppendFormat("{0} ", dayNames[0]);    // 0 = Sunday
                    }
                    if (UseOnMonday)
                    {
                        s.AppendFormat("{0} ", dayNames[1]);    // 1 = Monday
                    }
                    if (UseOnTuesday)
                    {
                        s.AppendFormat("{0} ", dayNames[2]);    // 2 = Tuesday
                    }
                    if (UseOnWednesday)
                    {
                        s.AppendFormat("{0} ", dayNames[3]);    // 3 = Wednesday
                    }
                    if (UseOnThursday)
                    {
                        s.AppendFormat("{0} ", dayNames[4]);    // 4 = Thursday
                    }
                    if (UseOnFriday)
                    {
                        s.AppendFormat("{0} ", dayNames[5]);    // 5 = Friday
                    }
                    if (UseOnSaturday)
                    {
                        s.AppendFormat("{0} ", dayNames[6]);    // 6 = Saturday
                    }
                    daysText = s.ToString();
                }
                return daysText;
            }
        }

        #endregion UI

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(2048);
            s.AppendFormat("Interval IntervalSetId={0}, IntervalId={1}", IntervalSetId, IntervalId);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("StartTimeText={0}", StartTimeText);
            s.AppendFormat(", EndTimeText={0}", EndTimeText);
            s.AppendFormat(", DaysText={0}", DaysText);
            s.Append(Environment.NewLine);
            s.Append("    ");
            // "n0" rounds the float seconds to whole numbers, so fractional seconds do not show
            // here.
            s.AppendFormat("StartTime={0:n0}", StartTime);
            s.AppendFormat(", EndTime={0:n0}", EndTime);
            s.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
            s.AppendFormat(", Flags={0}", Flags);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("IntervalLimitBytesPerMS={0:n0}", IntervalLimitBytesPerMS);
            // Printed as the raw fraction with two decimals, unlike the percent text above.
            s.AppendFormat(", IntervalLimitPercentOfNet={0:n2}", IntervalLimitPercentOfNet);
            s.Append(Environment.NewLine);
            s.Append("    ");
            s.AppendFormat("FilterFileSize={0:n0}", FilterFileSize);
            s.AppendFormat(", AlterHubId={0}", AlterHubId);
            s.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            s.AppendFormat(", AlterUser={0}", AlterUser);
            return s.ToString();
        }
    }
}
