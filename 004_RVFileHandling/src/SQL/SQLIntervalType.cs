namespace RVFileHandling.SQL
{
    /// <summary>
    /// The Time table's IntervalType values: None is -1, the HVAC each-call rows, which are not
    /// imported; TimeStep is 0, and the other values follow from there.
    /// </summary>
    public enum SQLIntervalType
    {
        None = -1,
        TimeStep,
        Hourly,
        Daily,
        Monthly,
        RunPeriod,
        Annual

    }
}
