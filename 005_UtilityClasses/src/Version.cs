/// <summary>
/// Short and wildcard-build version strings, held as compile-time constants.
/// </summary>
internal static class Version
{
    public const string VersionStringShort = "4.2";
    public const string VersionString = "4.2.*"; // {major}.{minor}.*
}
