/*
 * Stores a point as three doubles. clone returns a separate copy, so changing the copy leaves the
 * original unchanged.
 */
namespace WhereAreMyAircraft {
    public class XYZPosition {
        public double x;
        public double y;
        public double z;


        public XYZPosition(double x, double y, double z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public XYZPosition clone() { 
            return new XYZPosition(this.x,this.y,this.z);
        }
    }

}
