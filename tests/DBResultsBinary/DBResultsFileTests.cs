/*
 * Tests that ESO text is turned into DRB binary results by two routes, ESOFile's load-and-convert
 * path and DBResultsFile.ImportESOResults, and that DBResultsFile reads either result back with
 * the expected areas, schedules, units, frequencies, DST start and values. Each helper writes the
 * shared ESO text into a new temporary folder and converts it there. Readers open the DRB with
 * InitialiseDRB and set Frequency before querying values. The tests also reuse one DBResultsFile
 * across several files to check that nothing carries over from an earlier file, check the text
 * dump, and check DrbConstants' block offsets for each DRB version.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DBResultsBinary;
using DBUtil;
using RVFileHandling.ESO;
using UtilityClasses;
using Xunit;

namespace DBResults.Tests.BinaryResults
{
    public class DBResultsFileTests
    {
        /// <summary>
        /// An ESO file's version line and the report-time lines of its data dictionary.
        /// </summary>
        internal const string EsoHeader =
            "Program Version,EnergyPlus, Version 9.4.0-998c4b761e, YMD=2021.01.01 12:00\n" +
            "1,5,Environment Title[],Latitude[deg],Longitude[deg],Time Zone[],Elevation[m]\n" +
            "2,8,Day of Simulation[],Month[],Day of Month[],DST Indicator[1=yes 0=no],Hour[],StartMinute[],EndMinute[],DayType\n" +
            "3,5,Cumulative Day of Simulation[],Month[],Day of Month[],DST Indicator[1=yes 0=no],DayType  ! When Daily Report Variables Requested\n" +
            "4,2,Cumulative Days of Simulation[],Month[]  ! When Monthly Report Variables Requested\n" +
            "5,1,Cumulative Days of Simulation[] ! When Run Period Report Variables Requested\n" +
            "6,1,Calendar Year of Simulation[] ! When Annual Report Variables Requested\n";

        // Two hours across the DST change (indicator 0 then 1), one scheduled variable, one daily.
        internal const string Eso = EsoHeader +
            "7,1,Environment,Site Outdoor Air Drybulb Temperature [C] !Hourly\n" +
            "8,1,ZONE ONE,Zone Mean Air Temperature [C] !Hourly,ON PERIODS\n" +
            "9,7,ZONE ONE,Zone Mean Air Temperature [C] !Daily [Value,Min,Hour,Minute,Max,Hour,Minute]\n" +
            "End of Data Dictionary\n" +
            "1,RUN PERIOD 1,  51.15,  -0.18,   0.00,  62.00\n" +
            "2,1, 3,27, 0, 1, 0.00,60.00,Sunday\n7,1.5\n8,20.25\n" +
            "2,1, 3,27, 1, 2, 0.00,60.00,Sunday\n7,2.5\n8,21.0\n" +
            "3,1, 3,27, 1,Sunday\n9,19.5,18.0, 1,60,21.0, 2,60\n" +
            "End of Data\n";

        /// <summary>
        /// Each call makes a new temporary folder, so files from different calls never collide; the
        /// folder comes back through the out parameter so callers can put their DRB beside the ESO.
        /// </summary>
        private static string WriteEso(out string folder)
        {
            folder = Disc.CreateNewTempFolder(Path.GetTempPath());
            var eso = Path.Combine(folder, "run.eso");
            // The full Eso constant is written, so every caller starts from the same two hourly
            // records and one daily record.
            File.WriteAllText(eso, Eso);
            return eso;
        }

        // As the Importer's worker does: load, convert, write the single period's DRB.
        private static string WriteDrbThroughRVFileHandling()
        {
            var eso = WriteEso(out var folder);
            var drb = Path.Combine(folder, "rv.drb");
            // ESOFile's Load and ConvertToDRB take a BackgroundWorker, so one is made with
            // progress and cancellation enabled, though no handlers are attached to it.
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            var esoFile = new ESOFile();
            esoFile.Load(worker, eso);
            // Single() throws unless the conversion yields exactly one DRB, which matches the one
            // RUN PERIOD environment record in the ESO text.
            esoFile.ConvertToDRB(worker).Single().Write(worker, drb);
            return drb;
        }

        private static string WriteDrbThroughImportESOResults()
        {
            var eso = WriteEso(out var folder);
            var drb = Path.Combine(folder, "own.drb");
            // The writer is used through the interface, and Close is called before returning so
            // later InitialiseDRB calls open a file this writer has finished with.
            IDBResultsFile writer = new DBResultsFile();
            writer.ImportESOResults(eso, drb);
            writer.Close();
            return drb;
        }

        [Fact]
        public void EsoConvertedByImportESOResultsReadsBack()
        {
            var drb = WriteDrbThroughImportESOResults();

            var file = new DBResultsFile();
            file.InitialiseDRB(drb);
            // Only Hourly and Daily are expected because the dictionary declares only !Hourly and
            // !Daily variables.
            Assert.Equal(new[] { FrequencyType.Hourly, FrequencyType.Daily }, file.PossibleRFs);
            // This route stores the schedule with its space removed, so "ON PERIODS" from the
            // dictionary reads back as "ONPERIODS"; the RVFileHandling route in the next test
            // keeps the space.
            Assert.Equal(new[] { "", "ONPERIODS" }, file.GetResultsVariableLabels(FrequencyType.Hourly).Select(l => l.Schedule));
            // The second hourly record (month 3, day 27, ESO hour 2) is the first with DST
            // indicator 1 after a 0; the expected start hour is 1, one less than that record's
            // hour field.
            Assert.Equal(new[] { 3, 27, 1 }, new[] { file.DstStartDate.Month, file.DstStartDate.DayOfMonth, file.DstStartDate.Hour });
            // The value queries read the block of the Frequency set here, which is why it is
            // switched to Daily before the daily query.
            file.Frequency = FrequencyType.Hourly;
            Assert.True(file.GetVariableResults("Site Outdoor Air Drybulb Temperature", "Environment", "", out var outdoor));
            Assert.Equal(new[] { 1.5, 2.5 }, outdoor);
            Assert.True(file.GetVariableResults("Zone Mean Air Temperature", "ZONE ONE", "ONPERIODS", out var zone));
            Assert.Equal(new[] { 20.25, 21.0 }, zone);
            file.Frequency = FrequencyType.Daily;
            // The daily record's first field is the value, so only 19.5 comes back; the min and
            // max with their hours and minutes are not part of the result.
            Assert.True(file.GetVariableResults("Zone Mean Air Temperature", "ZONE ONE", "", out var daily));
            Assert.Equal(new[] { 19.5 }, daily);
            file.Close();

            // One object converts two ESO files, the second with another zone and no DST change.
            var eso = WriteEso(out var folder);
            file.ImportESOResults(eso, Path.Combine(folder, "first.drb"));
            // Changing the second hour's DST field from 1 to 0 leaves no DST change, and replacing
            // " ONE" renames the zone in the dictionary lines.
            File.WriteAllText(eso, Eso.Replace("27, 1, 2,", "27, 0, 2,").Replace(" ONE", " TWO"));
            file.ImportESOResults(eso, Path.Combine(folder, "second.drb"));
            // After the second import the properties describe only the second file: no DST start,
            // and ZONE TWO where ZONE ONE was.
            Assert.Null(file.DstStartDate);
            Assert.Equal(new[] { "Environment", "ZONE TWO" }, file.Areas);
            file.Close();
        }

        [Fact]
        public void DrbWrittenByRVFileHandlingReadsThroughDBResultsFile()
        {
            var file = new DBResultsFile();
            var first = WriteDrbThroughRVFileHandling();
            file.InitialiseDRB(first);

            Assert.Equal(new[] { "Environment", "ZONE ONE" }, file.Areas);
            // Report types are trimmed before comparing, so any padding around the stored names is
            // ignored.
            Assert.Equal(new[] { "Site Outdoor Air Drybulb Temperature", "Zone Mean Air Temperature" }, file.ReportTypes.Select(s => s.Trim()));
            Assert.Equal(new[] { "", "ON PERIODS" }, file.Schedules);
            // One unit is expected although all three variables are in C, so the lists hold each
            // value once.
            Assert.Equal(new[] { "C" }, file.Units);
            Assert.Equal(new[] { FrequencyType.Hourly, FrequencyType.Daily }, file.PossibleRFs);
            file.Frequency = FrequencyType.Hourly;
            // Two hourly data records give two intervals.
            Assert.Equal(2, file.IntervalCount);
            Assert.Equal(new DateTime(2002, 3, 27, 0, 0, 0), file.StartDate);
            Assert.Equal(new[] { 3, 27, 1 }, new[] { file.DstStartDate.Month, file.DstStartDate.DayOfMonth, file.DstStartDate.Hour });
            // No record switches the indicator back to 0, so there is no DST end.
            Assert.Null(file.DstEndDate);

            var labels = file.GetResultsVariableLabels(FrequencyType.Hourly);
            Assert.Equal(new[] { "Environment", "ZONE ONE" }, labels.Select(l => l.area));
            Assert.Equal(new[] { "", "ON PERIODS" }, labels.Select(l => l.Schedule));
            Assert.Equal(new[] { "C", "C" }, labels.Select(l => l.unit));
            var zone = labels[1];
            Assert.True(file.GetVariableResults(zone.reportType, zone.area, zone.Schedule, out var results));
            Assert.Equal(new[] { 20.25, 21.0 }, results);
            // The schedule is part of the lookup: asking for the scheduled zone variable with an
            // empty schedule finds nothing.
            Assert.False(file.GetVariableResults(zone.reportType, zone.area, "", out _));
            file.Close();

            // The same object opens a second file, one that another reader holds open.
            var second = WriteDrbThroughImportESOResults();
            // The test passes only if InitialiseDRB can open the file while another handle holds
            // it for reading with FileShare.Read.
            using (File.Open(second, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                file.InitialiseDRB(second);
            }
            // "ONPERIODS" shows the tables now come from the second file, the one written by
            // ImportESOResults.
            Assert.Equal(new[] { "", "ONPERIODS" }, file.Schedules);
            // Opened again with no Close between, it holds only that file's tables.
            file.InitialiseDRB(first);
            Assert.Equal(new[] { "", "ON PERIODS" }, file.Schedules);
            file.Close();
        }

        [Fact]
        public void DumpFileListsBlocksValuesAndStringTables()
        {
            var drb = WriteDrbThroughImportESOResults();
            var dump = drb + ".txt";
            var file = new DBResultsFile();
            file.InitialiseDRB(drb);
            file.DumpFile(dump);
            file.Close();

            var text = File.ReadAllText(dump);
            // The dump is checked in fragments: the version header, the hourly zone values 20.25
            // and 21, the daily 19.5, the area name and the schedule table with its offset,
            // indices and quoted strings.
            Assert.Contains("***** DRB Version: 4", text);
            Assert.Contains(":  20.25, 21, ", text);
            Assert.Contains(":  19.5, ", text);
            Assert.Contains("ZONE ONE:", text);
            Assert.Matches("Schedule string table\\(offset=\\d+\\):\\s+0: \"\"\\s+1: \"ONPERIODS\"", text);
        }

        /// <summary>
        /// Each row gives a DRB version and its expected offsets, with -1 meaning the call throws:
        /// version 1 has a frequency offset but no DST block, version 2 has both, and versions 0
        /// and 5 have neither.
        /// </summary>
        [Theory]
        [InlineData(1, 0, -1)]
        [InlineData(2, 12, 60)]
        [InlineData(0, -1, -1)]
        [InlineData(5, -1, -1)]
        public void DrbVersionsFixTheBlockOffsets(int version, int frequencyOffset, long dstOffset)
        {
            // Assert.Throws<Exception> passes only for exactly Exception, not a subclass, so the
            // offset methods are expected to throw a plain Exception.
            if (frequencyOffset < 0)
                Assert.Throws<Exception>(() => DrbConstants.GetOffsetForFrequencyBlock(version));
            else
                Assert.Equal(frequencyOffset, DrbConstants.GetOffsetForFrequencyBlock(version));
            if (dstOffset < 0)
                Assert.Throws<Exception>(() => DrbConstants.GetOffsetForDstBlock(version));
            else
                Assert.Equal(dstOffset, DrbConstants.GetOffsetForDstBlock(version));
        }
    }
}
