using System;
using System.Collections.Generic;

namespace WhereAreMyAircraft.Logbook
{
    /// <summary>
    /// One logged flight. Until AddLanding, durationsim holds the zulu seconds and fuelburn the
    /// fuel weight at departure; after it, the duration in seconds and the fuel used.
    /// </summary>
    public class LogEntry
    {
        public string guid;
        public string aircraft;
        public LogSet departure;
        public LogSet arrival;
        public int durationsim;
        public double fuelburn;
        public double payload;
        public double maxAltDiff;
        public double landingRate;      // feet per minute
        public List<LogSet> route = new List<LogSet>();
        public int setIDs;

        public void AddLanding(int time, double fuelTotalWeight, LastState lastState)
        {
            durationsim = time - durationsim;
            // A flight past midnight zulu: 23:50 to 00:10 gives -85200 + 86400 = 1200 seconds.
            if (durationsim < 0) durationsim += 24 * 3600;
            fuelburn = fuelburn - fuelTotalWeight;
            landingRate = lastState.verticalSpeed * 60;
        }

        public void UpdateRoute(bool logRoutes, double lat, double lon, double alt, double headingDeg)
        {
            maxAltDiff = Math.Max(maxAltDiff, Math.Abs(alt - departure.altitude));
            if (logRoutes)
            {
                LogSet point = new LogSet(setIDs++, lat, lon, alt, DateTime.Now);
                point.heading = headingDeg;
                route.Add(point);
            }
        }
    }
}
