/// <summary>
/// Holds three string constants used as prefixes for text labels.
/// </summary>
internal class Constants
{
    public const string LocalisationPrefix = "RV";
    public const string RVAreaInternal = "RV Internal: ";
    public const string RVPrecisionPrefix = "Precision: ";
}
