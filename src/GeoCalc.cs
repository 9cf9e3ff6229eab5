using System;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Great circle helpers on a spherical earth. Angles of GeoLocation are radians, the bearings
    /// taken and given here are degrees.
    /// </summary>
    public static class GeoCalc
    {
        private const double EarthRadiusFeet = 6371000 * Definitions.MetersInFeet;

        public static double DegreesToRadians(double deg)
        {
            return deg * Math.PI / 180.0;
        }

        public static double RadiansToDegrees(double rad)
        {
            return rad * 180.0 / Math.PI;
        }

        /// <summary>
        /// Wraps any angle into 0..360, e.g. -90 gives 270 and 725 gives 5.
        /// </summary>
        public static double Normalize(double deg)
        {
            return ((deg % 360.0) + 360.0) % 360.0;
        }

        public static double distanceFeet(GeoLocation a, GeoLocation b)
        {
            double lat1 = DegreesToRadians(a.Latitude);
            double lat2 = DegreesToRadians(b.Latitude);
            double dLat = lat2 - lat1;
            double dLon = DegreesToRadians(b.Longitude - a.Longitude);
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EarthRadiusFeet * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }

        /// <summary>
        /// Initial true bearing from one place to another, 0..360 degrees.
        /// </summary>
        public static double degreeBearing(GeoLocation from, GeoLocation to)
        {
            double lat1 = DegreesToRadians(from.Latitude);
            double lat2 = DegreesToRadians(to.Latitude);
            double dLon = DegreesToRadians(to.Longitude - from.Longitude);
            double y = Math.Sin(dLon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            return Normalize(RadiansToDegrees(Math.Atan2(y, x)));
        }

        /// <summary>
        /// Signed turn from a heading to a bearing, -180..180 degrees: heading 350 and bearing 10
        /// give 20.
        /// </summary>
        public static double GetAngleBetween(double headingDeg, double bearingDeg)
        {
            double angle = Normalize(bearingDeg - headingDeg);
            return angle > 180 ? angle - 360 : angle;
        }

        /// <summary>
        /// The place distanceNm nautical miles from start on the given bearing; all other values
        /// (title, altitude, attitude) are those of start.
        /// </summary>
        public static GeoLocation FindPointAtDistanceFrom(GeoLocation start, double bearingDeg, double distanceNm)
        {
            double d = distanceNm * Definitions.NmInFeet / EarthRadiusFeet;
            double brg = DegreesToRadians(bearingDeg);
            double lat1 = DegreesToRadians(start.Latitude);
            double lon1 = DegreesToRadians(start.Longitude);
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(brg));
            double lon2 = lon1 + Math.Atan2(Math.Sin(brg) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            GeoLocation result = start.clone();
            result.Latitude = RadiansToDegrees(lat2);
            result.Longitude = Normalize(RadiansToDegrees(lon2) + 180) - 180;
            return result;
        }

        /// <summary>
        /// Same as above with the distance in feet; the result stands at the given altitude.
        /// </summary>
        public static GeoLocation FindPointAtDistanceFrom(GeoLocation start, double bearingDeg, double distanceFeet, int altitude)
        {
            GeoLocation result = FindPointAtDistanceFrom(start, bearingDeg, distanceFeet / Definitions.NmInFeet);
            result.Altitude = altitude;
            return result;
        }
    }
}
