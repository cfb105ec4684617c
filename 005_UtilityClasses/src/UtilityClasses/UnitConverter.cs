/*
 * Converts numeric values between unit strings by looking up rows of an ordered table. Each row
 * applies (value + PreBias) * Multiplier + PostBias; names match case-insensitively, the first
 * matching row wins, and double.NaN comes back when none matches. Infinities and
 * double.MinValue/MaxValue skip the lookup and return unchanged. Helpers split a unit into an SI
 * prefix and a base unit, derive prefix scale factors, and decide whether power, energy or other
 * quantities need converting by calling Convert on 1.0 and testing for NaN. Energy summed over a
 * reporting interval becomes average power, or back, by the interval's length in seconds.
 */
namespace UtilityClasses
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using UtilityClasses.Extensions;

    using Constants = DBConstants;

    /// <summary>
    /// Each instance builds its own copies of the tables below through field initializers; no shown
    /// method changes them after construction.
    /// </summary>
    public class UnitConverter
    {
        #region Constants and Fields

        /// <summary>
        ///  A set of recognized SI units.
        /// </summary>
        private readonly string[] _siUnits = { "kJ", "MJ", "GJ", "J", "kW", "MW", "GW", "W" };

        /// <summary>
        /// A set of recognized units that can be scaled to different prefixes.
        /// </summary>
        private readonly string[] _scalableUnits = { "Btu/h", "Wh", "Btu", "J", "W" };

        /// <summary>
        /// Base energy units that GetScaleFactor may rescale when wantPower is false;
        /// IsScalableEnergyUnit tests against it too, without accepting prefixes.
        /// </summary>
        private readonly string[] _scalableEnergyUnits = { "Btu", "J", "Wh" };

        /// <summary>
        /// Base power units that GetScaleFactor rescales when wantPower is true; 'kW' is not in it,
        /// so IsScalablePowerUnit('kW') is false.
        /// </summary>
        private readonly string[] _scalablePowerUnits = { "W", "Btu/h" };

        /// <summary>
        /// IsPowerUnit compares the base unit left by DecomposeUnits against this, so 'kW' and 'MW'
        /// count as power but 'Btu/h' does not.
        /// </summary>
        private readonly string[] _powerUnits = { "W" };


        /// <summary>
        /// Scale factors by SI prefix
        /// </summary>
        private readonly Dictionary<string, double> _scales = new Dictionary<string, double>
                                                                {
                                                                    { "k", 0.001 },
                                                                    { "M", 0.000001 },
                                                                    { "G", 0.000000001 },
                                                                    { string.Empty, 1.0 }, // used as default and never null
                                                                };


        /// <summary>
        /// Rows are searched front to back and the first match is used, so order decides the
        /// default target when Convert gets a null toUnits: 'm/s' yields 'ft/min' not 'miles/hr',
        /// 'm3' yields 'ft3' not 'gal', and 'W/m2' yields 'Btu/h-ft2'. Matching ignores case, so
        /// 'c' finds the 'C' row. Identity rows such as 'W' to 'W' let NeedToConvertPower and
        /// NeedToConvertEnergy succeed when the requested base unit equals the source.
        /// </summary>
        private readonly IList<Conversion> _conversions = new List<Conversion>
                                                                     {
                                                                         new Conversion("$/(m3/s)", "$/(ft3/min)", 0.000472000059660808, 0.0, 0.0),
                                                                         new Conversion("$/(W/K)", "$/(Btu/h-F)", 0.52667614683731, 0.0, 0.0),
                                                                         new Conversion("$/kW", "$/(kBtuh/h)", 0.293083235638921, 0.0, 0.0),
                                                                         new Conversion("$/m2", "$/ft2", 0.0928939733269818, 0.0, 0.0),
                                                                         new Conversion("$/m3", "$/ft3", 0.0283127014102352, 0.0, 0.0),
                                                                         new Conversion("(kg/s)/W", "(lbm/sec)/(Btu/hr)", 0.646078115385742, 0.0, 0.0),
                                                                         new Conversion("1/K", "1/F", 0.555555555555556, 0.0, 0.0),
                                                                         new Conversion("1/m", "1/ft", 0.3048, 0.0, 0.0),
                                                                         new Conversion("A/K", "A/F", 0.555555555555556, 0.0, 0.0),
                                                                         new Conversion("C", "F", 1.8, 32.0, 0.0),
                                                                         new Conversion("°C", "F", 1.8, 32.0, 0.0),
                                                                         new Conversion("cm", "in", 0.3937, 0.0, 0.0),
                                                                         new Conversion("cm2", "inch2", 0.15500031000062, 0.0, 0.0),
                                                                         new Conversion("deltaC", "deltaF", 1.8, 0.0, 0.0),
                                                                         new Conversion("deltaC/hr", "deltaF/hr", 1.8, 0.0, 0.0),
                                                                         new Conversion("deltaJ/kg", "deltaBtu/lb", 0.0004299, 0.0, 0.0),
                                                                         new Conversion("g/GJ", "lb/MWh", 0.00793664091373665, 0.0, 0.0),
                                                                         new Conversion("g/kg", "grains/lb", 7.0, 0.0, 0.0),
                                                                         new Conversion("g/MJ", "lb/MWh", 7.93664091373665, 0.0, 0.0),
                                                                         new Conversion("g/mol", "lb/mol", 0.0022046, 0.0, 0.0),
                                                                         new Conversion("g/m-s", "lb/ft-s", 0.000671968949659, 0.0, 0.0),
                                                                         new Conversion("g/m-s-K", "lb/ft-s-F", 0.000373574867724868, 0.0, 0.0),
                                                                         new Conversion("GJ", "ton-hrs", 78.9889415481832, 0.0, 0.0),
                                                                         new Conversion("J", "Wh", 0.000277777777777778, 0.0, 0.0),
                                                                         new Conversion("J/K", "Btu/F", 0.000526565, 0.0, 0.0),
                                                                         new Conversion("J/kg", "Btu/lb", 0.00042986, 0.0, 0.0),
                                                                         new Conversion("J/kg-K", "Btu/lb-F", 0.000239005736137667, 0.0, 0.0),
                                                                         new Conversion("J/kg-K2", "Btu/lb-F2", 0.000132889924714692, 0.0, 0.0),
                                                                         new Conversion("J/kg-K3", "Btu/lb-F3", 0.0000738277359526066, 0.0, 0.0),
                                                                         new Conversion("J/m2-K", "Btu/ft2-F", 0.0000489224766847393, 0.0, 0.0),
                                                                         new Conversion("J/m3", "Btu/ft3", 0.0000268096514745308, 0.0, 0.0),
                                                                         new Conversion("J/m3-K", "Btu/ft3-F", 0.0000149237004739337, 0.0, 0.0),
                                                                         new Conversion("K", "R", 1.8, 0.0, 0.0),
                                                                         new Conversion("K/m", "F/ft", 0.54861322767449, 0.0, 0.0),
                                                                         new Conversion("kg", "lb", 2.2046, 0.0, 0.0),
                                                                         new Conversion("kg/J", "lb/Btu", 2325.83774250441, 0.0, 0.0),
                                                                         new Conversion("kg/kg-K", "lb/lb-F", 0.555555555555556, 0.0, 0.0),
                                                                         new Conversion("kg/m", "lb/ft", 0.67196893069637, 0.0, 0.0),
                                                                         new Conversion("kg/m2", "lb/ft2", 0.204794053596664, 0.0, 0.0),
                                                                         new Conversion("kg/m3", "lb/ft3", 0.062428, 0.0, 0.0),
                                                                         new Conversion("kg/m-s", "lb/ft-s", 0.67196893069637, 0.0, 0.0),
                                                                         new Conversion("kg/m-s-K", "lb/ft-s-F", 0.373316072609094, 0.0, 0.0),
                                                                         new Conversion("kg/m-s-K2", "lb/ft-s-F2", 0.207397818116164, 0.0, 0.0),
                                                                         new Conversion("kg/Pa-s-m2", "lb/psi-s-ft2", 1412.00523459398, 0.0, 0.0),
                                                                         new Conversion("kg/s", "lb/s", 2.20462247603796, 0.0, 0.0),
                                                                         new Conversion("kg/s2", "lb/s2", 2.2046, 0.0, 0.0),
                                                                         new Conversion("kg/s-m", "lb/s-ft", 0.67196893069637, 0.0, 0.0),
                                                                         new Conversion("kJ/kg", "Btu/lb", 0.429925, 0.0, 0.0),
                                                                         new Conversion("kPa", "psi", 0.145038, 0.0, 0.0),
                                                                         new Conversion("L/day", "pint/day", 2.11337629827348, 0.0, 0.0),
                                                                         new Conversion("L/GJ", "gal/kWh", 0.000951022349025202, 0.0, 0.0),
                                                                         new Conversion("L/kWh", "pint/kWh", 2.11337629827348, 0.0, 0.0),
                                                                         new Conversion("L/MJ", "gal/kWh", 0.951022349025202, 0.0, 0.0),
                                                                         new Conversion("lux", "foot-candles", 0.092902267, 0.0, 0.0),
                                                                         new Conversion("m", "ft", 3.28083989501312, 0.0, 0.0),
                                                                         new Conversion("m/hr", "ft/hr", 3.28083989501312, 0.0, 0.0),
                                                                         new Conversion("m/s", "ft/min", 196.850393700787, 0.0, 0.0),
                                                                         new Conversion("m/s", "miles/hr", 2.2369362920544, 0.0, 0.0),
                                                                         new Conversion("m/yr", "inch/yr", 39.3700787401575, 0.0, 0.0),
                                                                         new Conversion("m2", "ft2", 10.7639104167097, 0.0, 0.0),
                                                                         new Conversion("m2/m", "ft2/ft", 3.28083989501312, 0.0, 0.0),
                                                                         new Conversion("m2/person", "ft2/person", 10.764961, 0.0, 0.0),
                                                                         new Conversion("m2/s", "ft2/s", 10.7639104167097, 0.0, 0.0),
                                                                         new Conversion("m2-K/W", "ft2-F-hr/Btu", 5.678263, 0.0, 0.0),
                                                                         new Conversion("m3", "ft3", 35.3146667214886, 0.0, 0.0),
                                                                         new Conversion("m3", "gal", 264.172037284185, 0.0, 0.0),
                                                                         new Conversion("m3/GJ", "ft3/MWh", 127.13292, 0.0, 0.0),
                                                                         new Conversion("m3/hr", "ft3/hr", 35.3146667214886, 0.0, 0.0),
                                                                         new Conversion("m3/hr-m2", "ft3/hr-ft2", 3.28083989501312, 0.0, 0.0),
                                                                         new Conversion("m3/hr-person", "ft3/hr-person", 35.3146667214886, 0.0, 0.0),
                                                                         new Conversion("m3/kg", "ft3/lb", 16.018, 0.0, 0.0),
                                                                         new Conversion("m3/m2", "ft3/ft2", 3.28083989501312, 0.0, 0.0),
                                                                         new Conversion("m3/MJ", "ft3/kWh", 127.13292, 0.0, 0.0),
                                                                         new Conversion("m3/person", "ft3/person", 35.3146667214886, 0.0, 0.0),
                                                                         new Conversion("m3/s", "ft3/min", 2118.88000328931, 0.0, 0.0),
                                                                         new Conversion("m3/s-m", "ft3/min-ft", 645.89, 0.0, 0.0),
                                                                         new Conversion("m3/s-m2", "ft3/min-ft2", 196.85, 0.0, 0.0),
                                                                         new Conversion("m3/s-person", "ft3/min-person", 2118.6438, 0.0, 0.0),
                                                                         new Conversion("m3/s-W", "(ft3/min)/(Btu/h)", 621.099127332943, 0.0, 0.0),
                                                                         new Conversion("N-m", "lbf-in", 8.85074900525547, 0.0, 0.0),
                                                                         new Conversion("N-s/m2", "lbf-s/ft2", 0.0208857913669065, 0.0, 0.0),
                                                                         new Conversion("Pa", "psi", 0.000145037743897283, 0.0, 0.0),
                                                                         new Conversion("percent/K", "percent/F", 0.555555555555556, 0.0, 0.0),
                                                                         new Conversion("person/m2", "person/ft2", 0.0928939733269818, 0.0, 0.0),
                                                                         new Conversion("s/m", "s/ft", 0.3048, 0.0, 0.0),
                                                                         new Conversion("V/K", "V/F", 0.555555555555556, 0.0, 0.0),
                                                                         new Conversion("W", "Btu/h", 3.4121412858518, 0.0, 0.0),
                                                                         new Conversion("kW", "Btu/h", 3412.1412858518, 0.0, 0.0),
                                                                         new Conversion("W/(m3/s)", "W/(ft3/min)", 0.0004719475, 0.0, 0.0),
                                                                         new Conversion("W/K", "Btu/h-F", 1.89563404769544, 0.0, 0.0),
                                                                         new Conversion("W/m", "Btu/h-ft", 1.04072, 0.0, 0.0),
                                                                         new Conversion("W/m2", "Btu/h-ft2", 0.316957210776545, 0.0, 0.0),
                                                                         new Conversion("W/m2", "W/ft2", 0.09290304, 0.0, 0.0),
                                                                         new Conversion("W/m2-K", "Btu/h-ft2-F", 0.176110194261872, 0.0, 0.0),
                                                                         new Conversion("W/m2-K2", "Btu/h-ft2-F2", 0.097826, 0.0, 0.0),
                                                                         new Conversion("W/m-K", "Btu-in/h-ft2-F", 6.93481276005548, 0.0, 0.0),
                                                                         new Conversion("W/m-K2", "Btu/h-F2-ft", 0.321418310071648, 0.0, 0.0),
                                                                         new Conversion("W/m-K3", "Btu/h-F3-ft", 0.178565727817582, 0.0, 0.0),
                                                                         new Conversion("W/person", "Btu/h-person", 3.4121412858518, 0.0, 0.0),
                                                                         new Conversion("kPa", "inHg", 0.29523, 0.0, 0.0),
                                                                         new Conversion("m", "in", 39.3700787401575, 0.0, 0.0),
                                                                         new Conversion("m3/s", "gal/min", 15850.3222370511, 0.0, 0.0),
                                                                         new Conversion("Pa", "ftH2O", 0.00033455, 0.0, 0.0),
                                                                         new Conversion("Pa", "inH2O", 0.00401463, 0.0, 0.0),
                                                                         new Conversion("Pa", "inHg", 0.00029613, 0.0, 0.0),
                                                                         new Conversion("Pa", "Pa", 1.0, 0.0, 0.0),
                                                                         new Conversion("W", "W", 1.0, 0.0, 0.0),
                                                                         new Conversion("W/m2", "W/m2", 1.0, 0.0, 0.0),
                                                                         new Conversion("W/m-K", "Btu/h-ft-F", 0.577796066000163, 0.0, 0.0),
                                                                         new Conversion("W/person", "W/person", 1.0, 0.0, 0.0),
                                                                         new Conversion("J", "J", 1.0, 0.0, 0.0),
                                                                         new Conversion("J", "Btu", 0.00094781712, 0.0, 0.0),
                                                                         new Conversion("kWh", "W", 1.0, 0.0, 0.0),
                                                                     };
        #endregion


        /// <summary>
        /// Same lookup as the four-argument overload with the resulting unit name discarded;
        /// returns double.NaN when no row matches.
        /// </summary>
        public double Convert(string fromUnits, string toUnits, double value)
        {
            string newUnits;
            return Convert(fromUnits, toUnits, value, out newUnits);
        }

        public double Convert(string fromUnits, string toUnits, double value, out string newUnits)
        {
            // Set before any exit, so when the value passes through unchanged or no row matches,
            // the caller gets the input units back.
            newUnits = fromUnits;
            // These four values skip the table and return as given, whatever the units. NaN is not
            // among them: a NaN input that finds a row comes back as NaN through the formula, the
            // same value a missing row yields.
            if (value.Equals(double.NegativeInfinity) || value.Equals(double.PositiveInfinity) || value.Equals(double.MinValue) || value.Equals(double.MaxValue))
            {
                // newUnits still equals fromUnits here, even if the requested target differs.
                return value;
            }

            Conversion conversion;
            // With no target, the first row whose source matches decides the target;
            // NeedToConvertOther relies on this to pick a unit's default conversion.
            if (toUnits == null)
            {
                conversion = _conversions.FirstOrDefault(c => c.FromUnits.Equals(fromUnits, StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                // Both names must match, ignoring case under the invariant culture. A null
                // fromUnits matches no row, since string.Equals with a null argument returns
                // false, so the result is NaN.
                conversion = _conversions.FirstOrDefault(c => c.FromUnits.Equals(fromUnits, StringComparison.InvariantCultureIgnoreCase) && c.ToUnits.Equals(toUnits, StringComparison.InvariantCultureIgnoreCase));
            }
            if (conversion != null)
            {
                newUnits = conversion.ToUnits;
                // For a row with Multiplier 1.8, PreBias 0 and PostBias 32, a value of 20 gives
                // (20 + 0) * 1.8 + 32 = 68.
                return (value + conversion.PreBias) * conversion.Multiplier + conversion.PostBias;
            }

            // Callers test for this with double.IsNaN or double.NaN.Equals; Equals, unlike ==,
            // treats NaN as equal to NaN.
            return double.NaN;
        }

        /// <summary>
        /// Converts a value back from one unit to another, reversing the Convert
        /// method.
        /// </summary>
        /// <param name="fromUnits"></param>
        /// <param name="toUnits"></param>
        /// <param name="value"></param>
        /// <returns>Updated value, or double.NaN</returns>
        public double ConvertBack(string fromUnits, string toUnits, double value)
        {
            // Same pass-through as Convert, so a value that Convert left untouched also comes back
            // untouched.
            if (value.Equals(double.NegativeInfinity) || value.Equals(double.PositiveInfinity) || value.Equals(double.MinValue) || value.Equals(double.MaxValue))
            {
                return value;
            }
            // Roles are swapped: the row must run from toUnits to fromUnits, so ConvertBack('F',
            // 'C', 68) uses the 'C' to 'F' row.
            var conversion = _conversions.FirstOrDefault(c => c.FromUnits.Equals(toUnits, StringComparison.InvariantCultureIgnoreCase) && c.ToUnits.Equals(fromUnits, StringComparison.InvariantCultureIgnoreCase));
            if (conversion != null)
            {
                // Undoes the Convert formula step by step in reverse order: with Multiplier 1.8
                // and PostBias 32, (68 - 32) / 1.8 - 0 = 20.
                return ((value - conversion.PostBias) / conversion.Multiplier - conversion.PreBias);
            }

            return double.NaN;
        }

        /// <summary>
        /// This returns the factor that moves a value from the prefix in units to the prefix in
        /// targetUnits. For units "kW" and target "MW" the result is (1 / 0.001) * 0.000001 =
        /// 0.001, with scaledUnits "MW". The factor stays 1.0 unless units, without its prefix,
        /// is one of the physical units wanted and ends targetUnits.
        /// </summary>
        public double GetScaleFactor(bool wantPower, string units, string targetUnits, out string scaledUnits)
        {
            // newUnits becomes the source with its prefix stripped; scaledUnits starts as the
            // source so that every path that does not rescale reports the units unchanged.
            var newUnits = units;
            scaledUnits = units;
            double scaleFactor = 1.0;
            // Units that do not end in a scalable base unit, such as 'm2', skip all work and get
            // factor 1.0. EndsWith here is culture-sensitive and case-sensitive, and a null units
            // throws.
            if (_scalableUnits.Any(units.EndsWith))
            {
                // Chooses which base units may actually be rescaled: power units when wantPower is
                // set, energy units otherwise.
                var thisPhysicalUnitsToBeScaled = wantPower ? _scalablePowerUnits : _scalableEnergyUnits;

                // see if there is a scaling prefix (SI unit) embedded in the units
                // strip it off and apply it to the scale units later
                foreach (var prefix in _scales.Keys.ToList())
                {
                    // Only the first matching prefix applies. The empty key matches any string, so
                    // it works as the fallback only when it is tried after 'k', 'M' and 'G'; its
                    // scale of 1.0 then leaves the factor at 1.0.
                    if (newUnits.StartsWith(prefix))
                    {
                        newUnits = newUnits.ReplaceFirst(prefix, string.Empty);
                        // Inverting the prefix scale turns a source value into base units: 'M'
                        // gives 1 / 0.000001 = 1,000,000.
                        scaleFactor = 1.0 / _scales[prefix];
                        break;
                    }
                }

                // apply scaling only to physical units requested -- it is possible to report some scalable
                // units as non-physical quantities
                if (thisPhysicalUnitsToBeScaled.Contains(newUnits) && targetUnits.EndsWith(newUnits))
                {
                    // remove scaling prefix from target units since we're going to create them
                    // from current units and not the target
                    string targetPrefix = targetUnits.Replace(newUnits, string.Empty);
                    // The target prefix is what remains after every occurrence of the base unit is
                    // removed from the target, not only the ending; target 'kW' over base 'W'
                    // leaves 'k', and scaledUnits is rebuilt from that prefix and the source's
                    // base unit.
                    scaledUnits = targetPrefix + newUnits;

                    // An empty target prefix means the target is the bare base unit, so only the
                    // source factor applies: 'kW' to 'W' gives 1000.
                    if (!string.IsNullOrEmpty(targetPrefix))
                    {
                        // Example with wantPower false, units 'MJ' and target 'GJ': source factor
                        // 1,000,000, newUnits 'J', target prefix 'G', scaledUnits 'GJ', factor
                        // 0.000000001 * 1,000,000 = 0.001. A prefix that is not a key, such as 'm'
                        // from 'mW', makes the indexer throw KeyNotFoundException.
                        scaleFactor = _scales[targetPrefix] * scaleFactor;
                    }
                }
                else
                {
                    // Discards any source prefix factor when the base unit is not of the wanted
                    // kind or the target ends in a different unit, e.g. 'kWh' with wantPower true;
                    // scaledUnits then stays equal to the source.
                    scaleFactor = 1.0;
                }
            }

            return scaleFactor;
        }

        /// <summary>
        /// Returns true only when asPower is set, the source is 'W' or 'kW', and a table row leads
        /// from it to the base of powerUnits; newUnits then holds that base. With powerUnits
        /// 'kBtu/h' the base is 'Btu/h', and the 'W' to 'Btu/h' row exists. With powerUnits 'W',
        /// 'W' passes through the identity row, but 'kW' finds no 'kW' to 'W' row and returns
        /// false.
        /// </summary>
        public bool NeedToConvertPower(bool siUnits, bool asPower, string powerUnits, string units, out string newUnits)
        {
            bool rtn = false;
            // Stays equal to units on every false return, including when asPower is false, because
            // && then skips the Convert call.
            newUnits = units;

            // Exact, case-sensitive check: 'MW' or 'w' leave the method returning false without a
            // lookup.
            if ((units.Equals("W") || units.Equals("kW")))
            {
                string prefix, baseUnits;
                DecomposeUnits(powerUnits, out prefix, out baseUnits);
                // double.NaN.Equals is true for a NaN result, so the negation means a row was
                // found; Convert also writes newUnits on that path.
                rtn = asPower && !double.NaN.Equals(Convert(units, baseUnits, 1.0, out newUnits));
            }
            return rtn;
        }

        /// <summary>
        /// Mirrors NeedToConvertPower for energy: only a source of exactly 'J', and only when
        /// asPower is false. Example: energyUnits 'kWh' decomposes to base 'Wh' and the 'J' to 'Wh'
        /// row exists, so the result is true with newUnits 'Wh'; energyUnits 'GJ' decomposes to 'J'
        /// and matches the identity row.
        /// </summary>
        public bool NeedToConvertEnergy(bool siUnits, bool asPower, string energyUnits, string units, out string newUnits)
        {
            bool rtn = false;
            newUnits = units;
            string prefix, baseUnits;
            // Decomposed before the unit check, so this work runs even when units is not 'J'.
            DecomposeUnits(energyUnits, out prefix, out baseUnits);
            if (units.Equals("J"))
            {
                rtn = !asPower && !double.NaN.Equals(Convert(units, baseUnits, 1.0, out newUnits));
            }
            return rtn;
        }

        /// <summary>
        /// True only when siUnits is false, the units are not tied to an SI-reported energy or
        /// power choice, and the table has a default row from units. Contains is a substring test,
        /// so 'W/m2-K' counts as a W unit and 'J/kg' as a J unit. Example: with energyUnits 'kWh'
        /// (not SI) and powerUnits 'W' (SI), 'J/kg' converts to 'Btu/lb' and returns true, while
        /// 'W/m2' returns false.
        /// </summary>
        public bool NeedToConvertOther(bool siUnits, string energyUnits, string powerUnits, string units, out string newUnits)
        {
            // On every false path newUnits equals units, since Convert also starts by copying
            // fromUnits.
            newUnits = units;

            // do not convert this item, unless we are not in SI
            if (!siUnits)
            {
                // do not convert Joules, if in SI format
                if (!(units.Contains("J")) || !(IsSiUnit(energyUnits)))
                {
                    // do not convert W or W types, if in SI format
                    if (!(units.Contains("W")) || !(IsSiUnit(powerUnits)))
                    {
                        // return any non SI unit that can be converted
                        return !double.NaN.Equals(Convert(units, null, 1.0, out newUnits));
                    }
                }
            }

            // Reached when siUnits is true or the units belong to an energy or power quantity
            // already reported in SI.
            return false;
        }

        /// <summary>
        /// Converts an interval value between energy and average power, using the interval length
        /// in seconds from the two private helpers. Unmatched units, or units already of the
        /// requested kind, return value and units unchanged. The switch is exact and
        /// case-sensitive, apart from the two spellings of W/m2 listed.
        /// </summary>
        public double ConvertToPowerOrEnergy(int year, int month, int daysInMonth, bool asPower, string units, double value, long timesteps, IntervalDate interval, out string newUnits)
        {
            double newValue = value;
            newUnits = units;
            switch (units)
            {
                case Constants.EnergyUnits.J:
                    {
                        if (asPower)
                        {
                            newValue = value * ConvertFromEnergyToPower(year, daysInMonth, timesteps, interval);
                            newUnits = Constants.PowerUnits.W;
                        }
                        break;
                    }
                case "kWh":
                    {
                        if (asPower)
                        {
                            // kWh first becomes joules (1 kWh = 3,600,000 J), then watts: 2 kWh in
                            // an hourly interval gives 2 * 3,600,000 / 3600 = 2000 W.
                            newValue = value * 3600000 * ConvertFromEnergyToPower(year, daysInMonth, timesteps, interval);
                            newUnits = Constants.PowerUnits.W;
                        }
                        break;
                    }
                case Constants.PowerUnits.kW:
                    {
                        if (!asPower)
                        {
                            // kW first becomes watts, then is multiplied by the interval's
                            // seconds: 1.5 kW hourly gives 1.5 * 1000 * 3600 = 5,400,000 J.
                            newValue = value * 1000.0 * ConvertFromPowerToEnergy(year, daysInMonth, timesteps, interval);
                            newUnits = Constants.EnergyUnits.J;
                        }
                        break;
                    }
                case Constants.PowerUnits.W:
                    {
                        if (!asPower)
                        {
                            // With 15-minute steps (timesteps 4), a 100 W value gives 100 * 900 =
                            // 90,000 J.
                            newValue = value * ConvertFromPowerToEnergy(year, daysInMonth, timesteps, interval);
                            newUnits = Constants.EnergyUnits.J;
                        }
                        break;
                    }
                case "W/M2":
                case "W/m2":
                    {
                        if (!asPower)
                        {
                            // Per-area power becomes per-area energy by the same seconds factor,
                            // and the reported unit switches to J/m2.
                            newValue = value * ConvertFromPowerToEnergy(year, daysInMonth, timesteps, interval);
                            newUnits = "J/m2";
                        }
                        break;
                    }
            }

            return newValue;
        }

        /// <summary>
        /// Converts from power to energy or back
        /// </summary>
        public string ConvertUnitsToPowerOrEnergy(bool asPower, string units)
        {
            string newUnits = units;
            // Predicts the unit name ConvertToPowerOrEnergy reports for the same asPower and
            // units, without touching a value; its cases must stay matched with that method so the
            // two agree.
            switch (units)
            {
                case Constants.EnergyUnits.J:
                case "kWh":
                    {
                        if (asPower)
                        {
                            newUnits = Constants.PowerUnits.W;
                        }
                        break;
                    }
                case Constants.PowerUnits.kW:
                case Constants.PowerUnits.W:
                    {
                        if (!asPower)
                        {
                            newUnits = Constants.EnergyUnits.J;
                        }
                        break;
                    }
                case "W/M2":
                case "W/m2":
                    {
                        if (!asPower)
                        {
                            newUnits = "J/m2";
                        }
                        break;
                    }
            }

            return newUnits;
        }

        // breaks a units string into its prefix indication and the base units it represents
        public void DecomposeUnits(string units, out string prefix, out string baseUnits)
        {
            // initialize prefix as blank
            prefix = string.Empty;
            // With no scalable unit inside, prefix stays empty and baseUnits is the whole input.
            baseUnits = units;
            // The first scalable unit found anywhere in the string wins, in the order 'Btu/h',
            // 'Wh', 'Btu', 'J', 'W'; that order makes 'kBtu/h' resolve to 'Btu/h' rather than
            // 'Btu' and 'kWh' to 'Wh' rather than 'W'. Contains, not EndsWith, is used, so 'W/m2'
            // also matches 'W', with the leftover '/m2' taken as its prefix.
            foreach (string scalableUnits in _scalableUnits)
            {
                if (units.Contains(scalableUnits))
                {
                    // strip off prefix and save to create target units
                    prefix = units.Replace(scalableUnits, string.Empty);
                    // The prefix is everything in the input other than the matched unit, and the
                    // base is what is left once it is taken out: 'kBtu/h' gives prefix 'k' and
                    // base 'Btu/h'.
                    baseUnits = units.ReplaceFirst(prefix, string.Empty);
                    return;
                }
            }
        }

        // breaks a units string into its numerator & denominator
        public void DecomposeComplexUnits(string units, out string numerator, out string denominator)
        {
            // Units without '/' come back whole as the numerator, with an empty denominator.
            numerator = units;
            denominator = string.Empty;
            if (IsFractionalUnit(units))
            {
                // Splits at the first '/' only, so '(kg/s)/W' gives numerator '(kg' and
                // denominator 's)/W', and 'm3/s-m' gives 'm3' and 's-m'.
                string[] unitComp = units.Split(new[] { '/' }, 2);

                if (unitComp.Length == 2)
                {
                    numerator = unitComp[0];
                    denominator = unitComp[1];
                }
            }
        }

        public static bool IsFractionalUnit(string units)
        {
            // Any '/' anywhere, including one inside parentheses, makes a unit fractional.
            return units.Contains('/');
        }

        public bool IsStandardConversion(string fromUnits, string toUnits)
        {
            // True when a row exists for the pair, ignoring case; a null toUnits makes any row
            // from fromUnits count.
            return !double.IsNaN(Convert(fromUnits, toUnits, 1.0));
        }

        public bool IsSiUnit(string units)
        {
            // Exact match against the SI list, so names outside it, such as 'kWh', return false.
            return _siUnits.Contains(units);
        }

        /// <summary>
        /// Returns the interval length in seconds, the factor that turns average power in W into
        /// energy in J. Frequencies not listed keep the factor at 1.0.
        /// </summary>
        private double ConvertFromPowerToEnergy(int year, int daysInMonth, long timesteps, IntervalDate interval)
        {
            double convFactor = 1.0;
            switch (interval.Frequency)
            {
                case FrequencyType.TimeStep:
                    // timesteps is the count of steps per hour, so 4 gives 900 seconds. Since this
                    // is double division, a timesteps of 0 gives positive infinity rather than an
                    // exception.
                    convFactor = 3600.0 / timesteps; // divide 1 hour by number of timesteps
                    break;
                case FrequencyType.Hourly:
                    convFactor = 3600.0; // 1 hour
                    break;
                case FrequencyType.Daily:
                    convFactor = 86400.0; // 1 day
                    break;
                case FrequencyType.Monthly:
                    // A 30-day month gives 3600 * 24 * 30 = 2,592,000 seconds.
                    convFactor = 3600.0 * (24.0 * daysInMonth); // number of days for this month 
                    break;
                case FrequencyType.RunPeriod:
                    {
                        // The run period length comes from the interval's DayOfSim day count.
                        int daysOfSim = interval.DayOfSim;
                        convFactor = 3600.0 * (24.0 * daysOfSim);
                        break;
                    }
                case FrequencyType.Annual:
                    {
                        int daysOfYear = DateTime.IsLeapYear(year) ? 366 : 365;
                        // A run shorter than a year is capped at its simulated days: a 31-day run
                        // reported annually uses 31 * 86,400 = 2,678,400 seconds instead of 365
                        // days.
                        if (interval.DayOfSim < daysOfYear)
                        {
                            daysOfYear = interval.DayOfSim;
                        }
                        convFactor = 3600.0 * (24.0 * daysOfYear);
                        break;
                    }
            }

            return convFactor;
        }
        /// <summary>
        /// Reciprocal of ConvertFromPowerToEnergy case by case, turning interval energy in J into
        /// average power in W. For the same inputs the two factors multiply to 1, so a change to
        /// one must be made to the other. Unlisted frequencies keep 1.0.
        /// </summary>
        private double ConvertFromEnergyToPower(int year, int daysInMonth, long timesteps, IntervalDate interval)
        {
            double convFactor = 1.0;
            switch (interval.Frequency)
            {
                case FrequencyType.TimeStep:
                    // Steps per hour over seconds per hour: timesteps 4 gives 4 / 3600 = 1/900,
                    // and a timesteps of 0 gives 0 here.
                    convFactor = timesteps / 3600.0;
                    break;
                case FrequencyType.Hourly:
                    convFactor = 1.0 / 3600.0;
                    break;
                case FrequencyType.Daily:
                    convFactor = 1.0 / (86400.0);
                    break;
                case FrequencyType.Monthly:
                    // The division is in double because 24.0 leads, so a daysInMonth of 0 yields
                    // infinity rather than an exception.
                    convFactor = 1.0 / (24.0 * daysInMonth * 3600);
                    break;
                case FrequencyType.RunPeriod:
                    {
                        int daysOfSim = interval.DayOfSim;
                        convFactor = 1.0 / (24.0 * daysOfSim * 3600);
                        break;
                    }
                case FrequencyType.Annual:
                    {
                        int daysOfYear = DateTime.IsLeapYear(year) ? 366 : 365;
                        if (interval.DayOfSim < daysOfYear)
                        {
                            // Same cap on days as in the power-to-energy case, so a partial year
                            // uses its simulated days.
                            daysOfYear = interval.DayOfSim;
                        }
                        convFactor = 1.0 / (24.0 * daysOfYear * 3600);
                        break;
                    }
            }

            return convFactor;
        }

        public bool IsPowerUnit(string unit)
        {
            string prefix, baseUnits;
            DecomposeUnits(unit, out prefix, out baseUnits);
            // For 'kW' the base is 'W', giving true; 'Btu/h' keeps 'Btu/h' as its base and gives
            // false.
            return _powerUnits.Contains(baseUnits);
        }

        public bool IsScalablePowerUnit(string unit)
        {
            // Exact match with no prefix handling, so 'kW' returns false although 'W' returns
            // true.
            return _scalablePowerUnits.Contains(unit);
        }

        public bool IsScalableEnergyUnit(string unit)
        {
            // Exact match: 'J' returns true, while 'kJ' and 'kWh' return false.
            return _scalableEnergyUnits.Contains(unit);
        }

        /// <summary>
        /// Gets a Scale Factor to apply to the energy value to convert it from J to whatever units.
        /// </summary>
        /// <param name="prefix">Prefix of the target Units</param>
        /// <returns>Factor to multiply a value by to get it into new units.</returns>
        public double GetScale(string prefix)
        {
            double value = 1.0;

            // Unknown prefixes fall back to 1.0 instead of throwing as the indexer in
            // GetScaleFactor does; 'k' gives 0.001, so 5000 J times it reads as 5 kJ.
            if (_scales.Keys.Contains(prefix))
            {
                value = _scales[prefix];
            }

            return value;
        }
    }
}
