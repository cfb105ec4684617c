/*
 * Stores a unit conversion as from and to unit names, a multiplier and two biases; nothing here
 * applies them.
 */
namespace UtilityClasses
{
    public class Conversion
    {
        public string FromUnits { get; set; }
        public string ToUnits { get; set; }
        public double Multiplier { get; set; }
        public double PostBias { get; set; }
        public double PreBias { get; set; }

        /// <summary>
        /// Both biases default to zero when left out.
        /// </summary>
        public Conversion(string fromUnits, string toUnits, double multiplier, double postBias = 0.0, double preBias = 0.0)
        {
            FromUnits = fromUnits;
            ToUnits = toUnits;
            Multiplier = multiplier;
            PostBias = postBias;
            PreBias = preBias;
        }
    }
}
