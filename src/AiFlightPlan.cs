/*
 * Turns an existing .pln file into a departure and an arrival point, and writes a two-waypoint
 * plan back to the same file. The constructor takes the first and last waypoints of the file if it
 * exists, and the caller may then overwrite the public fields before writing.
 * writeTakeoffPlanToFile writes the departure-to-arrival plan from the current fields, and
 * writeDeletionPlanToFile writes a fixed one. Both go through WritePlan, which formats each point
 * with Position.
 */
using System.IO;
using System.Xml;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// A direct plan from departure to arrival for an AI aircraft, read from and written to
    /// flightPlanFile in the simulator's .pln format.
    /// </summary>
    public class AiFlightPlan
    {
        public string guid;
        public string flightPlanFile;
        public string aiModel;
        public double dplat;
        public double dplon;
        public double aplat;
        public double aplon;
        public string depIcao;
        public string arrIcao;

        public AiFlightPlan(string path)
        {
            flightPlanFile = path;
            // With no file, or a file without waypoints, the coordinates stay 0 and both ICAO
            // codes stay null until the caller sets them.
            if (File.Exists(path))
            {
                FlightPlan fp = new FlightPlan(path);
                if (fp.waypoints.Count > 0)
                {
                    GeoLocation dep = fp.waypoints[0];
                    // A file with one waypoint gives the same point as both departure and arrival.
                    GeoLocation arr = fp.waypoints[fp.waypoints.Count - 1];
                    dplat = dep.Latitude;
                    dplon = dep.Longitude;
                    depIcao = dep.Name;
                    aplat = arr.Latitude;
                    aplon = arr.Longitude;
                    arrIcao = arr.Name;
                }
            }
        }

        public void writeTakeoffPlanToFile()
        {
            WritePlan(depIcao, dplat, dplon, arrIcao, aplat, aplon);
        }

        /// <summary>
        /// Sends a conflicting AI to the far-away spot where the program parks it.
        /// </summary>
        public void writeDeletionPlanToFile()
        {
            // Through Position this yields N00° 0' 0.00" and W090° 0' 0.00" for both ends.
            WritePlan("PARK", 0, -90, "PARK", 0, -90);
        }

        private void WritePlan(string fromId, double fromLat, double fromLon, string toId, double toLat, double toLon)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // XmlWriter.Create replaces whatever flightPlanFile held before.
            using (XmlWriter w = XmlWriter.Create(flightPlanFile, settings))
            {
                w.WriteStartElement("SimBase.Document");
                w.WriteAttributeString("Type", "AceXML");
                w.WriteAttributeString("version", "1,0");
                w.WriteElementString("Descr", "AceXML Document");
                w.WriteStartElement("FlightPlan.FlightPlan");
                w.WriteElementString("Title", fromId + " to " + toId);
                w.WriteElementString("FPType", "IFR");
                w.WriteElementString("DepartureID", fromId);
                w.WriteElementString("DepartureLLA", Position(fromLat, fromLon));
                w.WriteElementString("DestinationID", toId);
                w.WriteElementString("DestinationLLA", Position(toLat, toLon));
                // The two waypoints repeat the departure and destination, so the plan is a single
                // direct leg.
                WriteWaypoint(w, fromId, fromLat, fromLon);
                WriteWaypoint(w, toId, toLat, toLon);
                w.WriteEndElement();
                w.WriteEndElement();
            }
        }

        private void WriteWaypoint(XmlWriter w, string id, double lat, double lon)
        {
            w.WriteStartElement("ATCWaypoint");
            w.WriteAttributeString("id", id);
            w.WriteElementString("ATCWaypointType", "Airport");
            w.WriteElementString("WorldPosition", Position(lat, lon));
            w.WriteStartElement("ICAO");
            w.WriteElementString("ICAOIdent", id);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private string Position(double lat, double lon)
        {
            // Altitude is always written as zero; for 47.51, 8.55 this gives N47° 30' 36.00",E008°
            // 33' 0.00",+000000.00.
            return Definitions.Instance.GetLatStr(lat) + "," + Definitions.Instance.GetLonStr(lon) + ",+000000.00";
        }
    }
}
