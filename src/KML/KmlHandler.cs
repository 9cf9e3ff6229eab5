using System.Collections.Generic;
using WhereAreMyAircraft.Logbook;

namespace WhereAreMyAircraft.KML
{
    public class KmlHandler
    {
        public void KmlExportLookAt(string guid, AiFlightPlan flightPlan)
        {
        }

        public void KmlExportLive(GeoLocation user, List<AiAircraft> realAi, FlightPlan flightPlan, List<LogSet> route)
        {
        }

        public string KmlExportLiveLoop(GeoLocation lookAt)
        {
            return null;
        }
    }
}
