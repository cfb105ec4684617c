/*
 * Describes one EPW column: its name, precision, units and missing-value marker, with Min and Max
 * starting as NaN and IsUsedByRV starting true.
 */
namespace RVFileHandling.EPW
{
  internal class EPWField
  {
    internal string ColumnName { get; set; }

    internal int Precision { get; set; }

    internal string Units { get; set; } = "";

    internal string MissingValue { get; set; } = "";

    internal double Min { get; set; } = double.NaN;

    internal double Max { get; set; } = double.NaN;

    internal bool IsUsedByRV { get; set; } = true;

  }
}
