namespace RVFileHandling.SQL
{
    /// <summary>
    /// TimeStep is -1 so that None is 0, and the other values follow from there.
    /// </summary>
    public enum SQLIntervalType
    {
        TimeStep = -1,
        None,
        Hourly,
        Daily,
        Monthly,
        RunPeriod,
        Annual

    }
}
