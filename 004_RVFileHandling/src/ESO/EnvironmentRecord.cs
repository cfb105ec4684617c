/*
 * Stores an environment's Id and title with its location: latitude, longitude, time zone and
 * elevation.
 */
namespace RVFileHandling.ESO
{
    internal class EnvironmentRecord
    {
        internal int Id { get; set; }
        internal string Title { get; set; }
        internal double Latitude { get; set; }
        internal double Longitude { get; set; }
        internal double TimeZone { get; set; }
        internal double Elevation { get; set; }
    }
}
