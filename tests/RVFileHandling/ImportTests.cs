/*
 * Exercises the importers end to end. Each test feeds a sample ESO, EPW or CSV file, or a
 * hand-built SQLite results file, through an Importer owned by a shown WinForms form. It then
 * reads the written DRB back with the private Drb reader and checks the source code, block names,
 * labels, interval bounds and values. Import swaps in a UI synchronization context for the
 * blocking call and restores the caller's one afterwards. HoldingContext stalls the background
 * worker at a chosen progress report so a timer can click Cancel mid-write. Each test instance
 * writes into its own temporary folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DBUtil;
using RVFileHandling;
using RVFileHandling.DRB;
using RVFileHandling.ESO;
using RVFileHandling.SQL;
using Xunit;

namespace DBResults.Tests.RVFileHandling
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel. This matters because these tests change
    /// process-wide state: the synchronization context,
    /// WindowsFormsSynchronizationContext.AutoInstall and the default thread culture.
    /// </summary>
    [Collection("WinForms")]
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh folder whose name ends
        /// in a hyphen-free Guid.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rvimport" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The recursive delete removes the written DRBs along with any inputs a test wrote beside
        /// them.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Samples are resolved under the test output folder, so the Data files must be copied
        /// there on build.
        /// </summary>
        private static string Sample(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RVFileHandling", "Data", name);

        /// <summary>
        /// Runs an import as a host does: an open main form, the UI thread's context, the blocking call.
        /// </summary>
        private static List<string> Import(Func<Importer, string, string, List<string>> import, string source, string dest, SynchronizationContext ui = null)
        {
            // The caller's context is kept so that the finally block can put it back.
            var context = SynchronizationContext.Current;
            // A fresh WinForms context is used unless a test passes its own, as the cancel test
            // does with HoldingContext.
            SynchronizationContext.SetSynchronizationContext(ui ?? new WindowsFormsSynchronizationContext());
            try
            {
                using (var owner = new Form { ShowInTaskbar = false })
                {
                    // The owner is shown before the import starts, so it is an open form while the
                    // importer uses it.
                    owner.Show();
                    // The delegate picks the import method; the result is the list of DRB paths
                    // that were written.
                    return import(new Importer { Owner = owner }, source, dest);
                }
            }
            finally
            {
                // The context is restored even when the import throws, so later tests start clean.
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public void EsoWritesOneDrbPerEnvironment()
        {
            var dest = Path.Combine(_dir, "out.drb");
            // TwoDays.eso holds two environments; one file is expected for each, in file order.
            var files = Import((i, s, d) => i.ImportEso(s, d), Sample("TwoDays.eso"), dest);

            // Each environment's name is added in brackets before the extension, e.g. out.drb
            // becomes out (WINTER DAY).drb.
            Assert.Equal(new[] { Path.Combine(_dir, "out (WINTER DAY).drb"), Path.Combine(_dir, "out (SUMMER DAY).drb") }, files);
            var winter = new Drb(files[0]);
            // The source code seen in these tests is 1 for ESO, 2 for CSV, 3 for EPW and 4 for
            // SQL.
            Assert.Equal(1, winter.Source);
            Assert.Equal(new[] { "Hourly", "Daily", "Monthly" }, winter.Blocks.Keys);
            // The bounds are read as day of simulation 1, 21 January, no DST, hour 0, minutes 0 to
            // 60. The last bound is hour 2, so there are three hourly values.
            winter.Check("Hourly", "Site Outdoor Air Drybulb Temperature", "Environment", "C", new[] { 1, 1, 21, 0, 0, 0, 60 }, new[] { 1, 1, 21, 0, 2, 0, 60 }, -5.5, -6.0, -6.5);
            // Null bounds skip the interval check, since the block's bounds were already checked
            // for the first variable.
            winter.Check("Hourly", "Zone Mean Air Temperature", "ZONE ONE", "C", null, null, 19.25, 19.0, 18.75);
            winter.Check("Daily", "Zone Air Relative Humidity", "ZONE ONE", "%", new[] { 1, 1, 21, 0, 0, 0, 0 }, null, 45.5);
            // The ESO meter area keeps a space before the bracketed unit, unlike the SQL import's
            // "Electricity:Facility[J]". Monthly bounds carry day 0 and hour 0.
            winter.Check("Monthly", "Electricity:Facility", "Electricity:Facility [J]", "J", new[] { 1, 1, 0, 0, 0, 0, 0 }, null, 1500000.0);

            var summer = new Drb(files[1]);
            // The summer file restarts at day of simulation 1 and has its DST flag set to 1.
            summer.Check("Hourly", "Site Outdoor Air Drybulb Temperature", "Environment", "C", new[] { 1, 7, 21, 1, 0, 0, 60 }, new[] { 1, 7, 21, 1, 1, 0, 60 }, 22.5, 21.0);
            summer.Check("Daily", "Zone Air Relative Humidity", "ZONE ONE", "%", new[] { 1, 7, 21, 1, 0, 0, 0 }, null, 60.25);
            summer.Check("Monthly", "Electricity:Facility", "Electricity:Facility [J]", "J", new[] { 1, 7, 0, 0, 0, 0, 0 }, null, 2500000.0);
        }

        [Fact]
        public void EsoWithoutEndOfDataIsLoadIncomplete()
        {
            var cut = Path.Combine(_dir, "cut.eso");
            // The cut copy keeps every line before the "End of Data" marker and drops the marker
            // and everything after it.
            File.WriteAllLines(cut, File.ReadAllLines(Sample("TwoDays.eso")).TakeWhile(l => l != "End of Data"));

            // Load is called directly with a progress-reporting worker; the test expects a plain
            // Exception rather than a subclass.
            var error = Assert.Throws<Exception>(() => new ESOFile().Load(new BackgroundWorker { WorkerReportsProgress = true }, cut));
            Assert.Equal("Load incomplete", error.Message);
        }

        [Fact]
        public void EpwWritesHourlyWeather()
        {
            var dest = Path.Combine(_dir, "weather.drb");
            // A weather file yields a single DRB at exactly the destination path, with no
            // bracketed suffix.
            Assert.Equal(new[] { dest }, Import((i, s, d) => i.ImportEpw(s, d), Sample("OneDay.epw"), dest));

            var drb = new Drb(dest);
            Assert.Equal(3, drb.Source);
            Assert.Equal(new[] { "Hourly" }, drb.Blocks.Keys);
            // 29 weather fields after the date and flags, less the two present-weather ones.
            Assert.Equal(27, drb.Blocks["Hourly"].Vars);
            // Labels are looked up through LocalisedText keys, so the assertions hold in any text
            // language.
            var area = LocalisedText.Current["14699", "RV"];
            var hours = Enumerable.Range(1, 24).ToArray();
            // Temperature for file hour h is -6 + 0.5h, so hour 1 gives -5.5 and hour 24 gives
            // 6.0. These land on intervals starting at hours 0 to 23.
            drb.Check("Hourly", LocalisedText.Current["14706", "RV"], area, "C", new[] { 1, 1, 1, 0, 0, 0, 60 }, new[] { 1, 1, 1, 0, 23, 0, 60 },
                hours.Select(h => -6.0 + 0.5 * h).ToArray());
            // The dew point of hour 5, 99.90, holds its missing value 99.9.
            var dewPoints = hours.Select(h => h == 5 ? double.MinValue : -10.0 + 0.25 * h).ToArray();
            drb.Check("Hourly", LocalisedText.Current["14707", "RV"], area, "C", null, null, dewPoints);
            // Relative humidity runs from 71 at hour 1 to 94 at hour 24.
            drb.Check("Hourly", LocalisedText.Current["14708", "RV"], area, "%", null, null, hours.Select(h => 70.0 + h).ToArray());

            // The same under a comma-decimal culture.
            dest = Path.Combine(_dir, "comma.drb");
            // The app domain default culture is set to de-DE, whose decimal separator is a comma.
            // This lets the test check that parsing does not follow the thread culture.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                Import((i, s, d) => i.ImportEpw(s, d), Sample("OneDay.epw"), dest);
            }
            finally
            {
                // Null restores the system default before the assertions and before any later
                // test.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            // The dew points, including the gap at hour 5, must come out the same under the comma
            // culture.
            new Drb(dest).Check("Hourly", LocalisedText.Current["14707", "RV"], area, "C", null, null, dewPoints);
        }

        [Fact]
        public void CsvWritesEachColumnAsVariable()
        {
            var dest = Path.Combine(_dir, "table.drb");
            // A CSV file yields one DRB at the destination path.
            Assert.Equal(new[] { dest }, Import((i, s, d) => i.ImportCsv(s, d), Sample("Hourly.csv"), dest));

            var drb = new Drb(dest);
            Assert.Equal(2, drb.Source);
            Assert.Equal(new[] { "Hourly" }, drb.Blocks.Keys);
            // Every column gets "CSV" as its area. Four rows give hours 0 to 3.
            drb.Check("Hourly", "Outside Temp", "CSV", "C", new[] { 1, 1, 1, 0, 0, 0, 60 }, new[] { 1, 1, 1, 0, 3, 0, 60 }, 1.5, 1.25, 0.75, 0.5);
            // The empty cell is left out and written as the gap value.
            drb.Check("Hourly", "Zone Load", "CSV", "W", null, null, 120.0, double.MinValue, 90.5, 80.0);

            // Monthly rows from a 30-day month.
            var monthly = Path.Combine(_dir, "monthly.csv");
            // The first row holds column names and the second holds units, with the date column's
            // unit cell empty. The rows are a calendar month apart, starting in 30-day April.
            File.WriteAllLines(monthly, new[] { "Date/Time,Zone Load", ",W", "2002-04-01 00:00,1", "2002-05-01 00:00,2", "2002-06-01 00:00,3" });
            dest = Path.Combine(_dir, "monthly.drb");
            Assert.Equal(new[] { dest }, Import((i, s, d) => i.ImportCsv(s, d), monthly, dest));
            // Rows a month apart go into the Monthly block, with one value per row.
            new Drb(dest).Check("Monthly", "Zone Load", "CSV", "W", null, null, 1.0, 2.0, 3.0);
        }

        [Fact]
        public void SqlWritesEachFrequency()
        {
            var source = Path.Combine(_dir, "eplusout.sql");
            // System.Data.SQLite creates the database file on Open when it does not exist.
            using (var con = new SQLiteConnection($"Data Source={source}"))
            {
                con.Open();
                // The positional INSERTs below depend on the column order of these four tables.
                Exec(con, "CREATE TABLE EnvironmentPeriods (EnvironmentPeriodIndex INTEGER PRIMARY KEY, SimulationIndex INTEGER, EnvironmentName TEXT, EnvironmentType INTEGER)");
                Exec(con, "CREATE TABLE Time (TimeIndex INTEGER PRIMARY KEY, Year INTEGER, Month INTEGER, Day INTEGER, Hour INTEGER, Minute INTEGER, Dst INTEGER, Interval INTEGER, IntervalType INTEGER, SimulationDays INTEGER, DayType TEXT, EnvironmentPeriodIndex INTEGER, WarmupFlag INTEGER)");
                Exec(con, "CREATE TABLE ReportDataDictionary (ReportDataDictionaryIndex INTEGER PRIMARY KEY, IsMeter INTEGER, Type TEXT, IndexGroup TEXT, TimestepType TEXT, KeyValue TEXT, Name TEXT, ReportingFrequency TEXT, ScheduleName TEXT, Units TEXT)");
                Exec(con, "CREATE TABLE ReportData (ReportDataIndex INTEGER PRIMARY KEY, TimeIndex INTEGER, ReportDataDictionaryIndex INTEGER, Value REAL)");
                // There is one environment period, and every Time row points at its index 1.
                Exec(con, "INSERT INTO EnvironmentPeriods VALUES (@p0, @p1, @p2, @p3)", 1, 1, "RUN PERIOD 1", 3);
                const string time = "INSERT INTO Time VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)";
                // Timestep (type 0) and hourly rows on 31 March, then on 1 April with DST on; the daily
                // row ends at hour 24, the monthly row at the month's last day.
                Exec(con, time, 1, 2002, 3, 31, 0, 30, 0, 30, 0, 1, "Sunday", 1, 0);
                // Time rows hold the interval's end: hour 1, minute 0, 60 minutes long. The
                // expected hourly first bound is therefore hour 0, minutes 0 to 60.
                Exec(con, time, 2, 2002, 3, 31, 1, 0, 0, 60, 1, 1, "Sunday", 1, 0);
                Exec(con, time, 3, 2002, 4, 1, 0, 30, 1, 30, 0, 2, "Monday", 1, 0);
                // This row ends at 01:00 on 1 April with DST set. It gives the hourly last bound:
                // day of simulation 2, month 4, day 1, DST 1, hour 0.
                Exec(con, time, 4, 2002, 4, 1, 1, 0, 1, 60, 1, 2, "Monday", 1, 0);
                // The daily row has interval 1440 minutes and type 2. It must give a first bound
                // of day 31, hour 0, minutes 0 to 0.
                Exec(con, time, 5, 2002, 3, 31, 24, 0, 0, 1440, 2, 1, "Sunday", 1, 0);
                // 44640 minutes is 31 days × 1440, the length of March. The null DayType is
                // written as DBNull by Exec.
                Exec(con, time, 6, 2002, 3, 31, 24, 0, 0, 44640, 3, 1, null, 1, 0);
                const string dictionary = "INSERT INTO ReportDataDictionary VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)";
                Exec(con, dictionary, 1, 0, "Avg", "Zone", "Zone", "ZONE ONE", "Zone Mean Air Temperature", "Hourly", null, "C");
                // This meter row has a null KeyValue. The import must derive its area from the
                // name and units.
                Exec(con, dictionary, 2, 1, "Sum", "Facility:Electricity", "Zone", null, "Electricity:Facility", "Hourly", null, "J");
                Exec(con, dictionary, 3, 0, "Avg", "Zone", "Zone", "ZONE ONE", "Zone Air Relative Humidity", "Daily", null, "%");
                Exec(con, dictionary, 4, 1, "Sum", "Facility:Electricity", "Zone", null, "Electricity:Facility", "Monthly", null, "J");
                // "Zone Timestep" frequency rows go into the Timestep block.
                Exec(con, dictionary, 5, 0, "Avg", "Zone", "Zone", "ZONE ONE", "Zone Mean Air Temperature", "Zone Timestep", null, "C");
                // Each triple is TimeIndex, dictionary index and value. For example, {1, 5, 19.75}
                // is the timestep temperature ending 00:30 on 31 March.
                var data = new object[,] { { 1, 5, 19.75 }, { 2, 1, 19.5 }, { 2, 2, 3600.0 }, { 3, 5, 19.0 }, { 4, 1, 19.25 }, { 4, 2, 7200.0 }, { 5, 3, 41.5 }, { 6, 4, 1.25e9 } };
                for (int n = 0; n < data.GetLength(0); n++)
                {
                    // ReportDataIndex is n + 1, so the keys run 1 to 8 in array order.
                    Exec(con, "INSERT INTO ReportData VALUES (@p0, @p1, @p2, @p3)", n + 1, data[n, 0], data[n, 1], data[n, 2]);
                }
                // The using block closes the connection before the import opens the same file.
                Assert.Equal(1, new SQLData(con).GetSQLEnvironmentsCount());
            }

            var dest = Path.Combine(_dir, "results.drb");
            Assert.Equal(new[] { dest }, Import((i, s, d) => i.ImportSql(s, d), source, dest));

            var drb = new Drb(dest);
            Assert.Equal(4, drb.Source);
            // Dictionary keys keep the order in which the reader met the block offsets, so this
            // also checks the block order in the file.
            Assert.Equal(new[] { "Timestep", "Hourly", "Daily", "Monthly" }, drb.Blocks.Keys);
            // The timestep rows end at 00:30 and 00:30 + DST. This gives bounds of minutes 0 to
            // 30, at hour 0 on both days.
            drb.Check("Timestep", "Zone Mean Air Temperature", "ZONE ONE", "C", new[] { 1, 3, 31, 0, 0, 0, 30 }, new[] { 2, 4, 1, 1, 0, 0, 30 }, 19.75, 19.0);
            drb.Check("Hourly", "Zone Mean Air Temperature", "ZONE ONE", "C", new[] { 1, 3, 31, 0, 0, 0, 60 }, new[] { 2, 4, 1, 1, 0, 0, 60 }, 19.5, 19.25);
            // A meter has no key, so its name and units stand in as the area.
            drb.Check("Hourly", "Electricity:Facility", "Electricity:Facility[J]", "J", null, null, 3600.0, 7200.0);
            drb.Check("Daily", "Zone Air Relative Humidity", "ZONE ONE", "%", new[] { 1, 3, 31, 0, 0, 0, 0 }, null, 41.5);
            // The monthly block starts in month 3 with day 0 and carries the single meter total.
            drb.Check("Monthly", "Electricity:Facility", "Electricity:Facility[J]", "J", new[] { 1, 3, 0, 0, 0, 0, 0 }, null, 1.25e9);
            // DST comes on with the 1 April rows of each frequency and never goes off.
            var file = new DBResultsBinary.DBResultsFile();
            // The file is read a second time through the product's own reader to get the DST
            // dates.
            file.InitialiseDRB(dest);
            Assert.Equal(new[] { 4, 1 }, new[] { file.DstStartDate.Month, file.DstStartDate.DayOfMonth });
            // A null DstEndDate means DST never ends within the results.
            Assert.Null(file.DstEndDate);
            // Close releases the file before Dispose deletes the folder.
            file.Close();
        }

        [Fact]
        public void CancelledEsoWriteReturnsNoFiles()
        {
            // The worker is held as it writes the second environment's file, after the first one
            // is listed; Cancel is clicked then.
            var ui = new HoldingContext();
            // WinForms timer ticks arrive through this thread's message loop. They run only while
            // the blocking import pumps messages.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The handler polls until HoldingContext has stalled the worker, then stops
                    // the timer so Cancel is clicked once.
                    if (ui.Held.IsSet)
                    {
                        timer.Stop();
                        ((Button)Application.OpenForms["LoadProgress"].Controls["ButtonCancel"]).PerformClick();
                    }
                };
                timer.Start();
                // Else the progress dialog puts a context of its own in place of this one.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                try
                {
                    // The test expects an empty list even though the first environment's file was
                    // already listed when Cancel was clicked.
                    Assert.Empty(Import((i, s, d) => i.ImportEso(s, d), Sample("TwoDays.eso"), Path.Combine(_dir, "out.drb"), ui));
                }
                finally
                {
                    // AutoInstall is restored for later tests. Release is set even if the
                    // assertion fails, so the worker thread is not left blocked forever.
                    WindowsFormsSynchronizationContext.AutoInstall = true;
                    ui.Release.Set();
                }
            }
        }

        [Fact]
        public void DrbWriteProgressEndsAtHundred()
        {
            var drb = new DRBFile();
            // The DRB holds one hourly interval and a single variable with the value 1.0.
            drb.AddVariable(IntervalType.Hourly, drb.AddInterval(IntervalType.Hourly, 2002, 1, 1, 1, 0, 0, 0, 60), "T", "Zone", "C", "", 1.0);
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            var reported = new List<int>();
            // reported collects every percentage that Write reports through the worker.
            worker.ProgressChanged += (s, e) => reported.Add(e.ProgressPercentage);

            drb.Write(worker, Path.Combine(_dir, "one.drb"));
            // A maximum of exactly 100 means the reports reach 100 and never go past it.
            Assert.Equal(100, reported.Max());
        }

        private static void Exec(SQLiteConnection con, string sql, params object[] values)
        {
            using (var cmd = new SQLiteCommand(sql, con))
            {
                for (int n = 0; n < values.Length; n++)
                {
                    cmd.Parameters.AddWithValue("@p" + n, values[n] ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Passes posts on to the UI thread, but holds the worker at its first progress report on
        /// the second environment's file until released.
        /// </summary>
        private class HoldingContext : SynchronizationContext
        {
            /// <summary>
            /// Held tells the test thread the worker is stalled; Release lets the worker go on.
            /// </summary>
            internal readonly ManualResetEventSlim Held = new ManualResetEventSlim(), Release = new ManualResetEventSlim();
            /// <summary>
            /// This is built on the test thread, so forwarded posts run there.
            /// </summary>
            private readonly SynchronizationContext _ui = new WindowsFormsSynchronizationContext();

            /// <summary>
            /// The worker thread reports progress through Post. Blocking here stalls only the
            /// worker, while the UI thread keeps pumping and the timer keeps ticking.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                // The hold applies only once: at the first progress status that names the summer
                // environment's output file.
                if (!Held.IsSet && (state as ProgressChangedEventArgs)?.UserState is string status && status.Contains("(SUMMER DAY).drb"))
                {
                    Held.Set();
                    Release.Wait();
                }
                // Every post is forwarded, including the held one once it is released.
                _ui.Post(callback, state);
            }
        }

        /// <summary>
        /// Reads a written DRB file: header, block offsets, DST, one value block per frequency, string tables.
        /// </summary>
        private class Drb
        {
            /// <summary>
            /// First and Last hold eight ints per interval bound. Refs holds four indexes per
            /// variable into the string tables.
            /// </summary>
            internal class Block
            {
                internal int Vars, Intervals;
                internal int[] First, Last;
                internal double[] Values;
                internal int[] Refs;
            }

            internal readonly short Source;
            internal readonly Dictionary<string, Block> Blocks = new Dictionary<string, Block>();
            /// <summary>
            /// Check uses table 0 for areas, 1 for names and 2 for units; table 3 is read but not
            /// checked.
            /// </summary>
            private readonly string[][] _strings = new string[4][];

            internal Drb(string path)
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    // The header's fixed int and string must match before anything else is read.
                    Assert.Equal(777143638, r.ReadInt32());
                    Assert.Equal("004", r.ReadString());
                    Source = r.ReadInt16();
                    // One header short is read past and not checked.
                    r.ReadInt16();
                    // Six block offsets come first and then the string-table offset. long.MinValue
                    // marks a frequency that has no block.
                    var offsets = Enumerable.Range(0, 7).Select(_ => r.ReadInt64()).ToArray();
                    foreach (var offset in offsets.Take(6).Where(o => o != long.MinValue))
                    {
                        r.BaseStream.Position = offset;
                        // The block title is trimmed of '=' and spaces to give keys such as
                        // Hourly.
                        var name = r.ReadString().Trim('=', ' ');
                        var block = Blocks[name] = new Block { Vars = r.ReadInt32(), Intervals = r.ReadInt32() };
                        // Each bound record must be eight ints long.
                        Assert.Equal(8, r.ReadInt32());
                        block.First = Ints(r, 8);
                        block.Last = Ints(r, 8);
                        // Values are variable-major. For example, the EPW's 27 variables × 24
                        // intervals give 648 doubles, with variable 0's hours first.
                        block.Values = Enumerable.Range(0, block.Vars * block.Intervals).Select(_ => r.ReadDouble()).ToArray();
                        block.Refs = Ints(r, block.Vars * 4);
                    }
                    r.BaseStream.Position = offsets[6];
                    for (int t = 0; t < 4; t++)
                    {
                        _strings[t] = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray();
                    }
                    // Reaching exactly the end of the stream shows that nothing was written past
                    // the string tables.
                    Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
                }
            }

            private static int[] Ints(BinaryReader r, int count) => Enumerable.Range(0, count).Select(_ => r.ReadInt32()).ToArray();

            /// <summary>
            /// Checks one variable's labels and values, and the block's first and last interval
            /// (day of simulation, month, day, DST, hour, start and end minute) when given.
            /// </summary>
            internal void Check(string block, string name, string area, string unit, int[] first, int[] last, params double[] values)
            {
                var b = Blocks[block];
                Assert.Equal(values.Length, b.Intervals);
                // Single demands exactly one variable with this trimmed name and area; a duplicate
                // or a missing variable fails.
                var v = Enumerable.Range(0, b.Vars).Single(i => _strings[1][b.Refs[i * 4 + 1]].Trim() == name && _strings[0][b.Refs[i * 4]] == area);
                Assert.Equal(unit, _strings[2][b.Refs[v * 4 + 2]]);
                // Variable v's values are taken from the slice starting at v × Intervals.
                Assert.Equal(values, b.Values.Skip(v * b.Intervals).Take(b.Intervals));
                if (first != null)
                {
                    // Only the first seven of the eight bound ints are compared.
                    Assert.Equal(first, b.First.Take(7));
                }
                if (last != null)
                {
                    Assert.Equal(last, b.Last.Take(7));
                }
            }
        }
    }
}
