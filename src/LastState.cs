namespace WhereAreMyAircraft
{
    /// <summary>
    /// The user aircraft's state of the previous tick; at touchdown it still holds the descent.
    /// </summary>
    public class LastState
    {
        public double verticalSpeed;    // feet per second

        internal void update(MainDialog.acPositionStruct s)
        {
            verticalSpeed = s.velocityWorldY;
        }
    }
}
