/*
 * Internal EPW enums: condition-period labels, and header-read outcomes.
 */
namespace RVFileHandling.EPW
{
    internal enum ConditionLabels
    {
        None,
        Heating,
        Cooling,
        Extremes
    }

    internal enum EpwError
    {
        Ok,
        HeaderReadError
    }
}
