/// <summary>
/// Both version constants are compile-time values, so changing them means rebuilding every assembly
/// that reads them.
/// </summary>
internal static class Version
{

    /// <summary>
    /// The version of this VersionInfo.cs
    /// </summary>
    #region Properties
    public const string VersionStringShort = "4.2";

    public const string VersionString = "4.2.*";

    #endregion
}
