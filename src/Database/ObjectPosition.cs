/*
 * A placed object of a scene, with its position, flags and route. Clone copies it and GetLoc turns
 * it into a GeoLocation.
 */
using System.Collections.Generic;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// One scenery object of a scene; angles in radians, weight in pounds.
    /// </summary>
    public class ObjectPosition
    {
        public string guid;
        public string title;
        public double latitude;
        public double longitude;
        public double altitude;
        public double pitch;
        public double bank;
        public double heading;
        public bool staticTraffic;
        public bool atGate;
        public string createOnIcao;
        public int weight;
        public bool freeze;
        public List<ObjectWaypoint> route = new List<ObjectWaypoint>();

        public ObjectPosition Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the same route list.
            return (ObjectPosition)MemberwiseClone();
        }

        public GeoLocation GetLoc()
        {
            // Passes 0, 0 and 1 where AircraftPosition.GetLoc passes speed, wingspan and onGround.
            return new GeoLocation(title, latitude, longitude, altitude, pitch, bank, heading, 0, 0, 1, true, 0, 0, 0);
        }
    }
}
