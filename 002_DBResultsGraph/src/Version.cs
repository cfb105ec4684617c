/// <summary>
/// Version constants: VersionString appends ".*" to the short form, giving "4.2.*".
/// </summary>
internal static class Version
{
    public const string VersionStringShort = "4.2";
    public const string VersionString = VersionStringShort + ".*";
}
