using System.Globalization;
using System.IO;
using DBUtil;

namespace DBResultsGraph.Entry
{
    /// <summary>
    /// The user's results display options, kept in DBUtil's user settings file so they last
    /// between runs. An option never set reads its default.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// 0 always shows the Schedule column, 2 shows it when schedules are present, anything
        /// else hides it.
        /// </summary>
        public static int ScheduleVisibility
        {
            get => GetInt("ResultsScheduleVisibility", 2);
        }

        public static bool GridUnitsVisible
        {
            get => GetBool("ResultsGridUnitsVisible", false);
        }

        public static bool DisplayTimestepAsPower
        {
            get => GetBool("ResultsDisplayTimestepAsPower", true);
        }

        public static bool DisplayHourlyAsPower
        {
            get => GetBool("ResultsDisplayHourlyAsPower", true);
        }

        public static bool DisplayDailyAsPower
        {
            get => GetBool("ResultsDisplayDailyAsPower", false);
        }

        public static bool DisplayMonthlyAsPower
        {
            get => GetBool("ResultsDisplayMonthlyAsPower", false);
        }

        public static bool DisplayYearlyAsPower
        {
            get => GetBool("ResultsDisplayYearlyAsPower", false);
        }

        /// <summary>
        /// "SI" for SI units; any other value (e.g. "IP") converts to IP units.
        /// </summary>
        public static string SelectedUnits
        {
            get => Get("ResultsSelectedUnits", "SI");
            set => Set("ResultsSelectedUnits", value);
        }

        public static string EnergyUnits
        {
            get => Get("ResultsEnergyUnits", "kWh");
            set => Set("ResultsEnergyUnits", value);
        }

        public static string PowerUnits
        {
            get => Get("ResultsPowerUnits", "kW");
            set => Set("ResultsPowerUnits", value);
        }

        /// <summary>
        /// Widths of the six variable grid columns, "w0,w1,w2,w3,w4,w5".
        /// </summary>
        public static string GridColumnSizes
        {
            get => Get("ResultsGridColumnSizes", "30,200,200,80,80,80");
            set => Set("ResultsGridColumnSizes", value);
        }

        // Calibration limits in percent (ASHRAE Guideline 14). The GOF limit is the GOF of the
        // hourly CV(RMSE) and NMBE limits: sqrt(2)/2 * sqrt(30² + 10²).
        public static double CalibrationThresholdHourlyCVRMSE
        {
            get => GetDouble("ResultsCalibrationThresholdHourlyCVRMSE", 30);
        }

        public static double CalibrationThresholdHourlyNMBE
        {
            get => GetDouble("ResultsCalibrationThresholdHourlyNMBE", 10);
        }

        public static double CalibrationThresholdMonthlyCVRMSE
        {
            get => GetDouble("ResultsCalibrationThresholdMonthlyCVRMSE", 15);
        }

        public static double CalibrationThresholdMonthlyNMBE
        {
            get => GetDouble("ResultsCalibrationThresholdMonthlyNMBE", 5);
        }

        public static double CalibrationThresholdR2
        {
            get => GetDouble("ResultsCalibrationThresholdR2", 0.75);
        }

        public static double CalibrationThresholdGOF
        {
            get => GetDouble("ResultsCalibrationThresholdGOF", 22.36);
        }

        /// <summary>
        /// Writes the options to the user settings file, creating its folder when needed.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Util.UserApplicationPath);
            UserSettings.Settings.Save();
        }

        private static string Get(string name, string defaultValue)
        {
            var value = UserSettings.Settings[name];
            return value == "" ? defaultValue : value;
        }

        private static void Set(string name, string value)
        {
            UserSettings.Settings[name] = value;
        }

        private static int GetInt(string name, int defaultValue)
        {
            return int.TryParse(Get(name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        private static bool GetBool(string name, bool defaultValue)
        {
            return bool.TryParse(Get(name, ""), out var value) ? value : defaultValue;
        }

        private static double GetDouble(string name, double defaultValue)
        {
            return double.TryParse(Get(name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
    }
}
