namespace MFTDesktop
{
    /// <summary>
    /// How a schedule recurs, as ScheduleObject works it out from the recurrence frequency and pattern.
    /// </summary>
    public enum RecurrenceType
    {
        Daily,
        WeekDaysOnly,
        Weekly,
        Monthly,
        Nth,
        Yearly,
        NthYear,
        AnyDayCount,
        Custom
    }
}
