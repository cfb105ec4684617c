/// <summary>
/// Shared strings; LocalisationPrefix qualifies the LocalisedText key lookups.
/// </summary>
internal class Constants
{
    public const string LocalisationPrefix = "RV";
    public const string RVAreaInternal = "RV Internal: ";
    public const string RVPrecisionPrefix = "Precision: ";
}
