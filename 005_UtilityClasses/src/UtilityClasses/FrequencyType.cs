namespace UtilityClasses
{
    /// <summary>
    /// Reporting frequencies. TimeStep to Annual are the indexes of the six frequency blocks of a
    /// DRB file, so their values and order are fixed; the other names are aliases of them that the
    /// parts use, apart from DaysOfMonth and the unset value.
    /// </summary>
    public enum FrequencyType
    {
        none = -1,
        Null = none,
        TimeStep = 0,
        Timestep = TimeStep,
        Step = TimeStep,
        Hourly = 1,
        Hour = Hourly,
        Hours = Hourly,
        Daily = 2,
        Day = Daily,
        Days = Daily,
        Monthly = 3,
        Month = Monthly,
        Months = Monthly,
        RunPeriod = 4,
        Years = RunPeriod,
        Yearly = RunPeriod,
        Annual = 5,
        YearsOfMonths = Annual,
        Sizing = Annual,
        DaysOfMonth = 6
    }
}
