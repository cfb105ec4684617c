namespace UtilityClasses
{
    /// <summary>
    /// Unit names that the unit conversions switch on.
    /// </summary>
    public static class DBConstants
    {
        public static class EnergyUnits
        {
            public const string J = "J";
        }

        public static class PowerUnits
        {
            public const string W = "W";
            public const string kW = "kW";
        }
    }
}
