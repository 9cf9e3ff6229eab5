/*
 * A scanned airport: its ICAO code, latitude and longitude.
 */
namespace WhereAreMyAircraft.Database
{
    public class AirportInformation
    {
        public string icao;
        public double latitude;
        public double longitude;
    }
}
