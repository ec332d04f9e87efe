using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LandaRia;
using SPIStdEnumLib;

namespace MFTCommonLib
{
    /// <summary>
    /// Helpers shared by the MFT programs: the form of rule subfolders, the names of rule methods
    /// and the next run time of a schedule.
    /// </summary>
    public static class MFTCommon
    {
        const string ModuleName = "MFTCommon";

        /// <summary>
        /// A subfolder, or a '|' list of them, in rule form: backslash separators, one leading and one
        /// trailing backslash ("sub/dir" gives "\sub\dir\", an empty folder "\"); a leading '-'
        /// (exclusion) and leading wildcards are kept.
        /// </summary>
        public static string ProperSubDir(string SubDir)
        {
            if (SubDir == null)
                return null;
            return string.Join("|", SubDir.Split('|').Select(Item =>
            {
                string lItem = Item.Trim().Replace('/', '\\');
                string lExclude = lItem.StartsWith("-") ? "-" : "";
                lItem = Regex.Replace(lItem.Substring(lExclude.Length).Trim(), @"\\{2,}", @"\");
                if (!lItem.StartsWith(@"\") && !lItem.StartsWith("*") && !lItem.StartsWith("?"))
                    lItem = @"\" + lItem;
                if (!lItem.EndsWith(@"\"))
                    lItem += @"\";
                return lExclude + lItem;
            }));
        }

        /// <summary>Display name of a rule method, e.g. "Differing Master"; with archive paths " with Archive" follows.</summary>
        public static string MethodName(MFTEnums.Rule_Methods RuleMethod, bool HasArchivePaths = false)
        {
            return MethodDescription(RuleMethod) + (HasArchivePaths ? " with Archive" : "");
        }

        /// <summary>The words of the method's name, e.g. "Restore Fastest".</summary>
        public static string MethodDescription(MFTEnums.Rule_Methods RuleMethod)
        {
            string lName = RuleMethod.ToString();
            if (lName.EndsWith("Method"))
                lName = lName.Substring(0, lName.Length - "Method".Length);
            return Regex.Replace(lName, "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// The next local time the schedule runs after now, or new DateTime(0) when it has no
        /// recurrence or none within five years. The recurrence is an RRULE value (FREQ, INTERVAL,
        /// BYDAY, BYMONTHDAY, BYSETPOS, BYMONTH); intervals count from the day the schedule was last
        /// changed. Each run day starts at RunTime (seconds after midnight) and, with Repeat set,
        /// runs again every RepeatInterval seconds until RepeatUntil (seconds after midnight).
        /// </summary>
        public static DateTime NextScheduledExTime(MFTDbHubLib.Schedule Schedule, SPIBase cSPI)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI?.SPIEnter(ModuleName + ".NextScheduledExTime") ?? 0;
                Dictionary<string, string> lRule = ((Schedule?.Recurrence ?? "").StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase)
                        ? Schedule.Recurrence.Substring(6) : Schedule?.Recurrence ?? "")
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
                    .Where(p => p.Length == 2).ToDictionary(p => p[0].Trim().ToUpperInvariant(), p => p[1].Trim().ToUpperInvariant());
                if (!lRule.TryGetValue("FREQ", out string lFreq))
                    return new DateTime(0);
                int lInterval = lRule.TryGetValue("INTERVAL", out string lIntText) && int.TryParse(lIntText, out int lI) && lI > 0 ? lI : 1;
                List<DayOfWeek> lDays = lRule.TryGetValue("BYDAY", out string lDayText)
                    ? lDayText.Split(',').Select(d => (DayOfWeek)Array.IndexOf(new[] { "SU", "MO", "TU", "WE", "TH", "FR", "SA" }, d.Trim().Substring(Math.Max(0, d.Trim().Length - 2)))).ToList()
                    : new List<DayOfWeek>();
                List<int> lMonthDays = IntList(lRule, "BYMONTHDAY");
                List<int> lMonths = IntList(lRule, "BYMONTH");
                int? lOrdinal = lRule.TryGetValue("BYSETPOS", out string lPos) && int.TryParse(lPos, out int lP) ? lP : (int?)null;

                DateTime lAnchor = Schedule.AlterDate.ToLocalTime().Date;
                DateTime lNow = DateTime.Now;
                for (DateTime lDay = lNow.Date; lDay < lNow.Date.AddYears(5); lDay = lDay.AddDays(1))
                {
                    if (!DayMatches(lFreq, lInterval, lDays, lMonthDays, lMonths, lOrdinal, lAnchor, lDay))
                        continue;
                    foreach (DateTime lRun in RunTimes(Schedule, lDay, lFreq == "HOURLY" ? lInterval * 3600 : 0))
                        if (lRun > lNow)
                            return lRun;
                }
                return new DateTime(0);
            }
            finally
            {
                cSPI?.SPIExit(RoutineIdx);
            }
        }

        private static List<int> IntList(Dictionary<string, string> Rule, string Key)
        {
            return Rule.TryGetValue(Key, out string lText)
                ? lText.Split(',').Select(v => int.TryParse(v, out int n) ? n : 0).Where(n => n != 0).ToList()
                : new List<int>();
        }

        private static bool DayMatches(string Freq, int Interval, List<DayOfWeek> Days, List<int> MonthDays, List<int> Months,
            int? Ordinal, DateTime Anchor, DateTime Day)
        {
            int lMonthsApart = (Day.Year - Anchor.Year) * 12 + Day.Month - Anchor.Month;
            switch (Freq)
            {
                case "HOURLY":
                case "DAILY":
                    return (Day - Anchor).Days % Interval == 0 && (Days.Count == 0 || Days.Contains(Day.DayOfWeek));
                case "WEEKLY":
                    int lWeeks = (int)Math.Floor((Day.AddDays(-(int)Day.DayOfWeek) - Anchor.AddDays(-(int)Anchor.DayOfWeek)).TotalDays / 7);
                    return lWeeks % Interval == 0 && (Days.Count == 0 ? Day.DayOfWeek == Anchor.DayOfWeek : Days.Contains(Day.DayOfWeek));
                case "MONTHLY":
                    return lMonthsApart % Interval == 0 && DayOfMonthMatches(Days, MonthDays, Ordinal, Anchor, Day);
                case "YEARLY":
                    return (Day.Year - Anchor.Year) % Interval == 0 && (Months.Count == 0 ? Day.Month == Anchor.Month : Months.Contains(Day.Month))
                        && DayOfMonthMatches(Days, MonthDays, Ordinal, Anchor, Day);
                default:
                    return false;
            }
        }

        // BYMONTHDAY days (negative counts from the month's end), else the Nth (BYSETPOS, -1 the last)
        // of the BYDAY weekdays, else the anchor's day of the month.
        private static bool DayOfMonthMatches(List<DayOfWeek> Days, List<int> MonthDays, int? Ordinal, DateTime Anchor, DateTime Day)
        {
            int lLast = DateTime.DaysInMonth(Day.Year, Day.Month);
            if (MonthDays.Count > 0)
                return MonthDays.Any(d => (d > 0 ? d : lLast + d + 1) == Day.Day);
            if (Days.Count > 0)
            {
                if (!Days.Contains(Day.DayOfWeek))
                    return false;
                List<int> lCandidates = Enumerable.Range(1, lLast).Where(d => Days.Contains(new DateTime(Day.Year, Day.Month, d).DayOfWeek)).ToList();
                int lIndex = lCandidates.IndexOf(Day.Day);
                return Ordinal == null || (Ordinal > 0 ? lIndex == Ordinal - 1 : lIndex == lCandidates.Count + Ordinal);
            }
            return Day.Day == Math.Min(Anchor.Day, lLast);
        }

        private static IEnumerable<DateTime> RunTimes(MFTDbHubLib.Schedule Schedule, DateTime Day, int EverySeconds)
        {
            int lStep = EverySeconds > 0 ? EverySeconds : Schedule.Repeat != 0 ? Schedule.RepeatInterval : 0;
            int lUntil = lStep > 0 && Schedule.RepeatUntil > Schedule.RunTime ? Schedule.RepeatUntil : 86399;
            for (int lSecond = Schedule.RunTime; lSecond <= (lStep > 0 ? lUntil : Schedule.RunTime); lSecond += Math.Max(lStep, 1))
                yield return Day.AddSeconds(lSecond);
        }
    }
}
