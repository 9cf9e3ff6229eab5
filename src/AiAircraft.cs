/*
 * Holds the latest reported state of one AI aircraft and tracks how fresh it is. The constructor
 * records the fixed details and the starting location. update overwrites the location and traffic
 * state in place on each new report and stamps the time, and obsolete compares that stamp with the
 * clock.
 */
using System;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// One AI aircraft of the simulator's traffic, as the by-type request reports it.
    /// </summary>
    public class AiAircraft
    {
        public uint objectId;
        public string title;
        public string atcId;
        public string type;
        public string atcAirline;
        public string flightNumber;
        public string trafficState;
        public long numberOfEngines;
        public long engineType;
        public double wingspan;
        public GeoLocation location;
        /// <summary>
        /// Set at construction as well, so a new aircraft counts as current for its first 10
        /// seconds, even before any update.
        /// </summary>
        public DateTime lastUpdate = DateTime.Now;

        public AiAircraft(uint objectId, string title, string atcId, string type, string atcAirline, string flightNumber, string trafficState, long numberOfEngines, long engineType, double wingspan, GeoLocation location)
        {
            this.objectId = objectId;
            this.title = title;
            this.atcId = atcId;
            this.type = type;
            this.atcAirline = atcAirline;
            this.flightNumber = flightNumber;
            this.trafficState = trafficState;
            this.numberOfEngines = numberOfEngines;
            this.engineType = engineType;
            this.wingspan = wingspan;
            this.location = location;
        }

        /// <summary>
        /// Every call refreshes lastUpdate, so an aircraft stays current only while update keeps
        /// being called for it.
        /// </summary>
        public void update(double lat, double lon, double alt, double heading, double pitch, double bank, string trafficState)
        {
            location.Latitude = lat;
            location.Longitude = lon;
            location.Altitude = alt;
            location.Heading = heading;
            location.Pitch = pitch;
            location.Bank = bank;
            this.trafficState = trafficState;
            lastUpdate = DateTime.Now;
        }

        /// <summary>
        /// The simulator stopped reporting it: no update for more than 10 seconds.
        /// </summary>
        public bool obsolete
        {
            get { return (DateTime.Now - lastUpdate).TotalSeconds > 10; }
        }
    }
}
