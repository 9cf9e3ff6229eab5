namespace WhereAreMyAircraft
{
    /// <summary>
    /// The user aircraft's state of the previous tick; at touchdown it still holds the descent.
    /// </summary>
    public class LastState
    {
        public double latitude;
        public double longitude;
        public double altitude;
        public double heading;
        public long onGround;
        public double verticalSpeed;    // feet per second
        public double groundSpeed;      // feet per second
        public double fuelTotalWeight;

        internal void update(MainDialog.acPositionStruct s)
        {
            latitude = s.latitude;
            longitude = s.longitude;
            altitude = s.altitude;
            heading = s.heading;
            onGround = s.onGround;
            verticalSpeed = s.velocityWorldY;
            groundSpeed = s.longinalSpeed;
            fuelTotalWeight = s.fuelTotalWeight;
        }
    }
}
