/// <summary>
/// Groups three constant string prefixes as compile-time text values.
/// </summary>
internal class Constants
{
    public const string LocalisationPrefix = "RV";
    public const string RVAreaInternal = "RV Internal: ";
    public const string RVPrecisionPrefix = "Precision: ";
}
