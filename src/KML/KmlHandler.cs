using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using WhereAreMyAircraft.Database;
using WhereAreMyAircraft.Logbook;

namespace WhereAreMyAircraft.KML
{
    /// <summary>
    /// Writes KML 2.2 for an earth viewer: a KMZ of one saved aircraft, the live file of the
    /// user's aircraft and the AI traffic, and the network link that reloads the live file.
    /// Altitudes come in feet and go out in metres, headings come in radians.
    /// </summary>
    public class KmlHandler
    {
        private const string Ns = "http://www.opengis.net/kml/2.2";

        private string LiveFile
        {
            get { return Path.Combine(Definitions.Instance.configPath, "live.kml"); }
        }

        private string LiveLoopFile
        {
            get { return Path.Combine(Definitions.Instance.configPath, "liveview.kml"); }
        }

        /// <summary>
        /// The saved aircraft of guid as a placemark with a look-at on it and, when given, the
        /// flight plan's line, zipped as doc.kml into tempKmzFile.
        /// </summary>
        public void KmlExportLookAt(string guid, AiFlightPlan flightPlan)
        {
            Definitions profile = Definitions.Instance;
            AircraftPosition pos = profile.database.positions.Find(p => p.guid == guid);
            if (pos == null) return;
            File.Delete(profile.tempKmzFile);
            using (ZipArchive zip = ZipFile.Open(profile.tempKmzFile, ZipArchiveMode.Create))
            using (XmlWriter w = Begin(zip.CreateEntry("doc.kml").Open(), pos.title))
            {
                GeoLocation loc = pos.GetLoc();
                LookAt(w, loc, 1000);
                string place = pos.gate != null ? pos.gate.airport + " " + pos.gate.name + ", " : "";
                Placemark(w, pos.title, place + profile.GetLatStr(loc.Latitude) + " " + profile.GetLonStr(loc.Longitude) + ", heading " + Num(GeoCalc.RadiansToDegrees(loc.Heading)) + "°", loc);
                if (flightPlan != null) Line(w, "Flight plan", new FlightPlan(flightPlan.flightPlanFile).waypoints.Select(p => Coord(p.Longitude, p.Latitude, p.Altitude)));
            }
        }

        /// <summary>
        /// The live file: the user's aircraft, each AI aircraft, the active flight plan and the
        /// logged route (either may be null).
        /// </summary>
        public void KmlExportLive(GeoLocation user, List<AiAircraft> realAi, FlightPlan flightPlan, List<LogSet> route)
        {
            using (XmlWriter w = Begin(File.Create(LiveFile), "Live"))
            {
                Placemark(w, user.Title, "Your aircraft", user);
                foreach (AiAircraft ai in realAi)
                {
                    Placemark(w, ai.atcId, ai.title + ", " + ai.atcAirline + " " + ai.flightNumber + ", " + ai.trafficState, ai.location);
                }
                if (flightPlan != null) Line(w, "Flight plan", flightPlan.waypoints.Select(p => Coord(p.Longitude, p.Latitude, p.Altitude)));
                if (route != null) Line(w, "Route", route.Select(p => Coord(p.longitude, p.latitude, p.altitude)));
            }
        }

        /// <summary>
        /// The network link that reloads the live file every GeLiveInterval seconds, looking at
        /// lookAt from GeFollowAltitude nautical miles; returns its path.
        /// </summary>
        public string KmlExportLiveLoop(GeoLocation lookAt)
        {
            Definitions profile = Definitions.Instance;
            using (XmlWriter w = Begin(File.Create(LiveLoopFile), "Live view"))
            {
                LookAt(w, lookAt, profile.GeFollowAltitude * Definitions.NmInMeters);
                w.WriteStartElement("NetworkLink");
                w.WriteElementString("name", "Live");
                w.WriteStartElement("Link");
                w.WriteElementString("href", LiveFile);
                w.WriteElementString("refreshMode", "onInterval");
                w.WriteElementString("refreshInterval", Num(profile.GeLiveInterval));
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return LiveLoopFile;
        }

        /// <summary>
        /// Opens kml and Document; disposing the writer closes them and the stream.
        /// </summary>
        private static XmlWriter Begin(Stream stream, string name)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.CloseOutput = true;
            XmlWriter w = XmlWriter.Create(stream, settings);
            w.WriteStartElement("kml", Ns);
            w.WriteStartElement("Document");
            w.WriteElementString("name", name);
            return w;
        }

        private static void LookAt(XmlWriter w, GeoLocation loc, double range)
        {
            w.WriteStartElement("LookAt");
            w.WriteElementString("longitude", Num(loc.Longitude));
            w.WriteElementString("latitude", Num(loc.Latitude));
            w.WriteElementString("heading", Num(GeoCalc.RadiansToDegrees(loc.Heading)));
            w.WriteElementString("tilt", "45");
            w.WriteElementString("range", Num(range));
            w.WriteEndElement();
        }

        private static void Placemark(XmlWriter w, string name, string description, GeoLocation loc)
        {
            w.WriteStartElement("Placemark");
            w.WriteElementString("name", name);
            w.WriteElementString("description", description);
            w.WriteStartElement("Style");
            w.WriteStartElement("IconStyle");
            w.WriteElementString("heading", Num(GeoCalc.RadiansToDegrees(loc.Heading)));
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("Point");
            w.WriteElementString("altitudeMode", "absolute");
            w.WriteElementString("coordinates", Coord(loc.Longitude, loc.Latitude, loc.Altitude));
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void Line(XmlWriter w, string name, IEnumerable<string> coordinates)
        {
            w.WriteStartElement("Placemark");
            w.WriteElementString("name", name);
            w.WriteStartElement("LineString");
            w.WriteElementString("tessellate", "1");
            w.WriteElementString("altitudeMode", "absolute");
            w.WriteElementString("coordinates", string.Join(" ", coordinates));
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static string Coord(double lon, double lat, double altFeet)
        {
            return Num(lon) + "," + Num(lat) + "," + Num(Math.Round(altFeet / Definitions.MetersInFeet, 1));
        }

        private static string Num(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
