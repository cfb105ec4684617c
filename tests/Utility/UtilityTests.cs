/*
 * Checks the DBUtil and UtilityClasses helpers one area per test. These cover unit conversion
 * between SI and IP and between energy and power over a reporting interval, and IntervalDate
 * stepping, labelling and binary round trip. They also cover LocalisedText lookup, Settings
 * persistence, Tree filtering and selection, exception logging, local-host detection, temporary
 * folders and the daily file log. Tests that touch the disc make their own folder under the system
 * temp path. The log test writes to the shared per-day log file under local application data.
 */
using System;
using System.IO;
using System.Linq;
using DBUtil;
using UtilityClasses;
using Xunit;

namespace DBResults.Tests.Utility
{
    public class UtilityTests
    {
        /// <summary>
        /// Each call makes a new, distinct folder, as a later test asserts; nothing removes these
        /// folders.
        /// </summary>
        private static string NewFolder() => Disc.CreateNewTempFolder(Path.GetTempPath());

        [Theory]
        [InlineData("C", "F", 20.0, 68.0)]
        [InlineData("J/K", "Btu/F", 1000.0, 0.526565)]
        public void UnitsConvertFromSiToIpAndBack(string si, string ip, double value, double expected)
        {
            var converter = new UnitConverter();
            // 20 C converts to 68 F, compared to 4 decimal places. The out value is the target
            // unit name.
            Assert.Equal(expected, converter.Convert(si, ip, value, out var units), 4);
            Assert.Equal(ip, units);
            // The round trip is compared to only 3 places because 0.526565 is already rounded.
            Assert.Equal(value, converter.ConvertBack(ip, si, expected), 3);
            // Units that cannot convert, temperature to energy, give NaN rather than throwing.
            Assert.True(double.IsNaN(converter.Convert("C", "Btu", 1.0)));
        }

        [Fact]
        public void EnergyAndPowerConvertOverTheReportingInterval()
        {
            var converter = new UnitConverter();
            var hourly = new IntervalDate(FrequencyType.Hourly, 1, 1, 1, 0, 1, 0, 60, "Tuesday");
            // 7200 J over one hourly interval of 3600 s gives 2 W.
            Assert.Equal(2.0, converter.ConvertToPowerOrEnergy(2002, 1, 31, true, "J", 7200.0, 1, hourly, out var units));
            Assert.Equal("W", units);
            var monthly = new IntervalDate(FrequencyType.Monthly, 1, 2);
            // February 2002 has 28 days, so 2 W over the month gives 2 × 28 × 86400 = 4,838,400 J.
            Assert.Equal(2.0 * 28 * 86400, converter.ConvertToPowerOrEnergy(2002, 2, 28, false, "W", 2.0, 1, monthly, out units));
            Assert.Equal("J", units);
            // Units that are neither energy nor power come back unchanged.
            Assert.Equal(5.0, converter.ConvertToPowerOrEnergy(2002, 2, 28, true, "C", 5.0, 1, monthly, out units));
            Assert.Equal("C", units);
            Assert.Equal("J", converter.ConvertUnitsToPowerOrEnergy(false, "W"));
            Assert.Equal("J", converter.ConvertUnitsToPowerOrEnergy(false, "kW"));
            // Converting kW to MW gives a scale factor of 0.001, and the out value names the
            // target unit.
            Assert.Equal(0.001, converter.GetScaleFactor(true, "kW", "MW", out units), 10);
            Assert.Equal("MW", units);
        }

        [Fact]
        public void IntervalDatesStepAndLabelByFrequency()
        {
            // 15-minute steps give 4 per hour. Eight intervals therefore span the two hours from
            // 02:00 to 04:00.
            var timestep = new IntervalDate(FrequencyType.TimeStep, 1, 3, 5, 0, 2, 0, 15, "Monday") { IntervalCount = 8 };
            Assert.Equal(4, timestep.TimestepsPerHour);
            Assert.Equal(new DateTime(2002, 3, 5, 2, 0, 0), timestep.StartDate);
            Assert.Equal(new DateTime(2002, 3, 5, 4, 0, 0), timestep.EndDate);
            // Interval index 2 is the third 15-minute step, which ends at 02:45.
            Assert.Equal(new DateTime(2002, 3, 5, 2, 45, 0), timestep.DateAtIntervalEnd(2));
            // A 15-minute step is 1/96 of a day.
            Assert.Equal(1.0 / 96, IntervalDate.OLETimestep(timestep.StartDate, FrequencyType.TimeStep, 15), 10);
            Assert.Equal(28.0, IntervalDate.OLETimestep(new DateTime(2002, 2, 1), FrequencyType.Monthly, 0));
            Assert.Equal(new DateTime(2002, 4, 1), IntervalDate.AddTimestep(new DateTime(2002, 3, 1), FrequencyType.Monthly, 0));

            var year = LocalisedText.Current["14680", "RV"];
            // Double spaces are collapsed before comparing. The year slot shows 2 for a 2003 date,
            // while the 2002 monthly label shows 1.
            Assert.Equal("5 March " + year + " 2 01:00", IntervalDate.StrDate(new DateTime(2003, 3, 5, 1, 0, 0), FrequencyType.Hourly).Replace("  ", " "));
            Assert.Equal("March " + year + " 1", IntervalDate.StrDate(new DateTime(2002, 3, 1), FrequencyType.Monthly));

            var stream = new MemoryStream();
            timestep.Write(new BinaryWriter(stream));
            stream.Position = 0;
            // Write and a reading constructor must round-trip to an equal IntervalDate.
            Assert.True(timestep.Compare(new IntervalDate(FrequencyType.TimeStep, new BinaryReader(stream))));
            // The result keeps the hour 01:00 rather than the 02:00 start hour.
            Assert.Equal(new DateTime(2002, 3, 3, 1, 0, 0), timestep.NearestSundayBefore());
        }

        [Fact]
        public void LocalisedTextServesTheTextsFileAndShowsUnknownKeys()
        {
            Assert.Equal("Year", LocalisedText.Current["14680", "RV"]);
            // An unknown key comes back as its group prefix joined to the key.
            Assert.Equal("RV99999", LocalisedText.Current["99999", "RV"]);
        }

        [Fact]
        public void SettingsFilesKeepValuesBetweenLoads()
        {
            var file = Path.Combine(NewFolder(), "settings.txt");
            var settings = new DBUtil.Settings(file);
            settings["Units"] = "IP";
            settings["Formula"] = "a=b";
            settings.Save();

            var reloaded = new DBUtil.Settings(file);
            // Keys are matched without regard to case.
            Assert.Equal("IP", reloaded["units"]);
            Assert.Equal("a=b", reloaded["FORMULA"]);
            Assert.Equal("", reloaded["missing"]);
            // Keys are saved upper-cased and in sorted order. A value containing '=' is kept
            // whole.
            Assert.Equal(new[] { "FORMULA=a=b", "UNITS=IP" }, File.ReadAllLines(file));
            reloaded.Delete("Units");
            Assert.Equal("", reloaded["UNITS"]);
            // A line with no '=' is skipped on load.
            File.WriteAllLines(file, new[] { "NOTE", "UNITS=SI" });
            Assert.Equal("SI", new DBUtil.Settings(file)["Units"]);
            // A settings file that does not exist gives an empty value for every key.
            Assert.Equal("", new DBUtil.Settings(Path.Combine(NewFolder(), "none.txt"))["Units"]);
        }

        [Fact]
        public void TreesFilterLeavesAndSelectTheLeafFound()
        {
            var root = new Tree<string>("Zones");
            var office = root.AddChild("Office");
            office.AddChild("Office air temperature");
            var hall = root.AddChild("Hall");
            var hallTemperature = hall.AddChild("Hall air temperature");
            hall.AddChild("Hall heating");

            // Only leaves whose text contains "heating" pass the filter, which leaves Office with
            // no visible leaf.
            root.FilterLeafNodes(root, (data, text) => data.Contains((string)text), "heating");
            Assert.False(root.AdjustForVisibility(office));
            Assert.True(root.AdjustForVisibility(root));
            Assert.False(office.IsVisible);
            Assert.True(hall.IsVisible);

            // SelectItem searches from the root by data and marks only the leaf it finds.
            Assert.True(root.SelectItem(root, "Hall air temperature"));
            Assert.True(hallTemperature.IsSelected);
            Assert.False(root.IsSelected);
            root.ClearSelections();
            Assert.False(hallTemperature.IsSelected);

            hall.Remove();
            Assert.Equal(1, root.GetChildCount());
            // After the removal only index 0 exists; index 1 throws ArgumentException.
            Assert.Throws<ArgumentException>(() => root.GetChild(1));
        }

        [Fact]
        public void ExceptionsAreLoggedToTheErrorsFolder()
        {
            var folder = NewFolder();
            // One file is written under an Errors subfolder, holding the caller's text and the
            // exception message.
            Assert.True(Util.LogException("Import failed", new InvalidOperationException("bad line"), folder));
            var text = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Errors")).Single());
            Assert.Contains("Import failed", text);
            Assert.Contains("System message is 'bad line'", text);
            // Passing a file path as the folder gives false rather than throwing.
            Assert.False(Util.LogException("x", null, Path.Combine(folder, "Errors", Directory.GetFiles(Path.Combine(folder, "Errors")).Single())));
        }

        [Theory]
        [InlineData("localhost", true)]
        [InlineData("127.0.0.5", true)]
        [InlineData("::1", true)]
        [InlineData("db.example", false)]
        public void LocalHostIsRecognised(string server, bool local)
        {
            Assert.Equal(local, Util.IsLocalHost(server));
            // The machine's own name counts as local in any letter case.
            Assert.True(Util.IsLocalHost(Environment.MachineName.ToUpper()));
        }

        [Fact]
        public void TemporaryFoldersAreNewAndNamesLoseOnlyTheLastExtension()
        {
            var parent = NewFolder();
            var first = Disc.CreateNewTempFolder(parent);
            var second = Disc.CreateNewTempFolder(parent);
            Assert.True(Directory.Exists(first));
            Assert.NotEqual(first, second);
            Assert.Equal(parent, Path.GetDirectoryName(first));
            // A null parent gives a folder under Disc.AppDataPath.
            Assert.StartsWith(Disc.AppDataPath, Disc.GetNewTempFolder(null));
            Assert.Equal("a.b", Disc.GetFileNameWithoutExtension(Path.Combine(parent, "a.b.eso")));
            Assert.Equal("", Disc.GetFileNameWithoutExtension(null));
        }

        [Fact]
        public void TheFileLogRecordsEntriesWhileEnabled()
        {
            // The log file is named by today's date. A fresh Guid marker picks out this run's
            // lines from any earlier entries.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesignBuilder",
                $"ResultsViewer{DateTime.Today:yyMMdd}.log");
            var marker = Guid.NewGuid().ToString();
            Log.LoggingEnabled = true;
            Log.Add("entry {0}", marker);
            Log.LoggingEnabled = false;
            // With logging disabled, Add writes nothing, so exactly one line must carry the
            // marker.
            Log.Add("hidden {0}", marker);
            var lines = File.ReadAllLines(file).Where(l => l.Contains(marker)).ToList();
            Assert.Single(lines);
            // The logged line includes the calling method's name.
            Assert.Contains(nameof(TheFileLogRecordsEntriesWhileEnabled), lines[0]);
        }
    }
}
