/*
 * Parses a comma-separated information line into program, version, date and time. It then sets
 * HasAnnual for versions 8.9 and later.
 */
using System;
using System.Globalization;

namespace RVFileHandling.ESO
{
  internal class EsoInfo
  {
    internal string Program { get; set; }
    internal string Version { get; set; }
    internal string Date { get; set; }
    internal string Time { get; set; }
    internal bool HasAnnual { get; set; }

    internal void Parse(string line)
    {
      string[] lineValues = line.Split(',');
      int n = 1;
      Program = lineValues[n++];
      // The version is the second space-separated word of field 2; field 3 splits into a YMD= date
      // and a time.
      string[] versionArray = lineValues[n++].Trim().Split(' ');
      Version = versionArray[1];
      string[] dateArray = lineValues[n].Trim().Split(' ');
      Date = dateArray[0].Replace("YMD=", "");
      Time = dateArray[1];

      HasAnnual = CanHaveAnnualResults();
    }

    /// <summary>
    /// Cuts the version at the first '-' and drops its last dot part: "8.9.0-x" gives 8.9 and true,
    /// while "8.8.1" gives 8.8 and false.
    /// </summary>
    private bool CanHaveAnnualResults()
    {
      // 9.2.0-aa4c4e9176	YMD=3235-08-16 07
      string[] parts = Version.Split('-');
      string fullversion = parts[0];
      int lastDot = fullversion.LastIndexOf(".", StringComparison.Ordinal);
      string simpleVersion = fullversion.Substring(0, lastDot);

      double version = double.Parse(simpleVersion, CultureInfo.InvariantCulture);

      return version >= 8.9;
    }
  }
}
