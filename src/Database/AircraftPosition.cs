/*
 * A saved aircraft's full state. GetLoc turns it back into a GeoLocation, DisplayStr gives the
 * text shown in lists and CompareTo sets the list order.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// A saved parked aircraft with its flight file and cargo; angles in radians. Sorts newest
    /// first, then by title.
    /// </summary>
    public class AircraftPosition : IComparable<AircraftPosition>
    {
        public string guid;
        public string title;
        public double latitude;
        public double longitude;
        public double altitude;
        public double pitch;
        public double bank;
        public double heading;
        public double speed;
        public double wingspan;
        public long onGround;
        public DateTime timestamp;
        public DATABASE_POSITION_TYPE type;
        public string flightFile;
        public List<InventoryItem> inventory = new List<InventoryItem>();
        public GateInformation gate;
        public string aiModel;
        public bool freeze;

        public GeoLocation GetLoc()
        {
            // Passes every stored value, so a location built from a saved position can be compared
            // with a live one.
            return new GeoLocation(title, latitude, longitude, altitude, pitch, bank, heading, speed, wingspan, onGround, true, 0, 0, 0);
        }

        [JsonIgnore]
        public string DisplayStr
        {
            // JsonIgnore keeps this computed text out of positions.json; the finest unit shown is
            // the minute.
            get { return title + " - " + timestamp.ToString("yyyy-MM-dd HH:mm"); }
        }

        public int CompareTo(AircraftPosition other)
        {
            // The arguments are swapped so that a later timestamp sorts first; equal times fall
            // back to an ordinal, case-sensitive title order.
            int byTime = other.timestamp.CompareTo(timestamp);
            return byTime != 0 ? byTime : string.Compare(title, other.title, StringComparison.Ordinal);
        }
    }
}
