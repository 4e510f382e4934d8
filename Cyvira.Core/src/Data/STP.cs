/*
 * Holds an immutable temperature and pressure pair, converts the pressure on demand through
 * UnitConversions, and reports the pair as its Structure value.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data {
    public class STP : Structural {
        public double TempC { get; }
        public double PressPSIA { get; }

        public double PressATM {
            get {
                // Converts from pressure unit 10 to unit 22; in the pressure table 10 is the
                // identity base, so a value of 14.695948778 here yields 1.
                return UnitConversions.Convert(PressPSIA, FeatureProperties.Units.Find(Category.Pressure, 10), FeatureProperties.Units.Find(Category.Pressure, 22));
            }
        }

        public override object Structure { 
            get {
                return (TempC, PressPSIA);
            } 
        }

        public STP(double tempC, double pressPSIA) {
            TempC = tempC;
            PressPSIA = pressPSIA;
        }
    }
}
