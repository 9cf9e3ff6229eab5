/*
 * A point of an object's route in ObjectPosition.route.
 */
namespace WhereAreMyAircraft.Database
{
    public class ObjectWaypoint
    {
        public double latitude;
        public double longitude;
        public double altitude;
    }
}
