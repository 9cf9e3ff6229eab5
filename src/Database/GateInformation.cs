using Newtonsoft.Json;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// A parking spot or helipad of an airport; heading in radians.
    /// </summary>
    public class GateInformation
    {
        public string guid;
        public string airport;
        public string name;
        public double latitude;
        public double longitude;
        public double heading;

        [JsonIgnore]
        public bool occupied;

        [JsonIgnore]
        public GeoLocation MyLocation
        {
            get
            {
                GeoLocation loc = new GeoLocation(latitude, longitude);
                loc.Heading = heading;
                return loc;
            }
        }
    }
}
