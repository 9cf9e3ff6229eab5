using System;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// A saved aircraft sent to another airport as AI traffic; guid is the position's.
    /// </summary>
    public class AiInTransfer
    {
        public string guid;
        public AiFlightPlan fplan;
        public uint objectId;
        public DateTime deleteTimer;
        public bool arrived;
        public bool departed;
    }
}
