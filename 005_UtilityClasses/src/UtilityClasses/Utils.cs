using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace UtilityClasses
{
    public static class Utils
    {
        /// <summary>
        /// The number of decimal places of a number, e.g. 2 for "12.50"; 0 for anything else.
        /// </summary>
        public static int CalculatePrecision(string value)
        {
            var text = value?.Trim();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                return 0;
            }
            var point = text.IndexOf('.');
            return point < 0 ? 0 : text.Skip(point + 1).TakeWhile(char.IsDigit).Count();
        }

        /// <summary>
        /// The name of a reporting frequency, used as the default graph title.
        /// </summary>
        public static string FrequencyTypeAsLocalisedString(FrequencyType frequency)
        {
            switch (frequency)
            {
                case FrequencyType.TimeStep:
                    return "Timestep";
                case FrequencyType.Hourly:
                    return "Hourly";
                case FrequencyType.Daily:
                    return "Daily";
                case FrequencyType.Monthly:
                    return "Monthly";
                case FrequencyType.RunPeriod:
                    return "Run period";
                case FrequencyType.Annual:
                    return "Annual";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Shows an error box.
        /// </summary>
        public static void Failed(string message)
        {
            MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
