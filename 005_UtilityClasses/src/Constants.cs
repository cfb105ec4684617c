/// <summary>
/// Shared string constants: a localisation key prefix and two label prefixes.
/// </summary>
class Constants
{
    public const string LocalisationPrefix = "RV";

    public const string RVAreaInternal = "RV Internal: ";
    public const string RVPrecisionPrefix = "Precision: ";
}
