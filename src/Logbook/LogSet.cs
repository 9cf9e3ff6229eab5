using System;

namespace WhereAreMyAircraft.Logbook
{
    /// <summary>
    /// One point of a logged flight: departure, arrival or a route point; heading in degrees,
    /// location the nearest airport's ICAO.
    /// </summary>
    public class LogSet
    {
        public int id;
        public double latitude;
        public double longitude;
        public double altitude;
        public double heading;
        public DateTime timestamp;
        public string location;

        public LogSet(int id, double lat, double lon, double alt, DateTime ts)
        {
            this.id = id;
            latitude = lat;
            longitude = lon;
            altitude = alt;
            timestamp = ts;
        }
    }
}
