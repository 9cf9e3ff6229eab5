namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// A runway of an airport; heading in degrees, length and width in feet.
    /// </summary>
    public class RunwayInformation
    {
        public string icao;
        public string rwid;
        public double latitude;
        public double longitude;
        public double altitude;
        public double heading;
        public double length;
        public double width;
    }
}
