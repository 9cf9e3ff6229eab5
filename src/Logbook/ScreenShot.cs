using System;

namespace WhereAreMyAircraft.Logbook
{
    /// <summary>
    /// A screenshot taken during a flight, saved as a JPEG at jpgPath.
    /// </summary>
    public class ScreenShot
    {
        public double latitude;
        public double longitude;
        public double altitude;
        public DateTime timestamp;
        public string jpgPath;

        public ScreenShot(double lat, double lon, double alt, DateTime ts, string jpgPath)
        {
            latitude = lat;
            longitude = lon;
            altitude = alt;
            timestamp = ts;
            this.jpgPath = jpgPath;
        }
    }
}
