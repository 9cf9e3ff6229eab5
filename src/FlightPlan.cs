/*
 * Loads a simulator flight plan XML file and turns each ATCWaypoint into a location with
 * decimal-degree latitude and longitude, in file order. The constructor does all the reading, and
 * ParseAngle converts each degree-minute-second text; a plan without waypoints leaves the list
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// The waypoints of a simulator flight plan (.pln), departure first and arrival last.
    /// </summary>
    public class FlightPlan
    {
        public List<GeoLocation> waypoints = new List<GeoLocation>();

        public FlightPlan(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement wp in doc.SelectNodes("/SimBase.Document/FlightPlan.FlightPlan/ATCWaypoint"))
            {
                // WorldPosition reads N47° 27' 51.65",E008° 33' 5.35",+001416.00
                string[] pos = wp["WorldPosition"].InnerText.Split(',');
                // The altitude is parsed with the invariant culture, so "+001416.00" gives 1416 on
                // any locale.
                GeoLocation loc = new GeoLocation(ParseAngle(pos[0]), ParseAngle(pos[1]), Double.Parse(pos[2], CultureInfo.InvariantCulture));
                loc.Name = wp.GetAttribute("id");
                waypoints.Add(loc);
            }
        }

        /// <summary>
        /// N47° 27' 51.65" gives 47.4643; S and W make it negative.
        /// </summary>
        private static double ParseAngle(string text)
        {
            text = text.Trim();
            // The hemisphere letter is cut off first; part i then counts as a 60-to-the-i
            // fraction, so degrees, minutes and seconds add up.
            string[] parts = text.Substring(1).Split(new char[] { '°', '\'', '"', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double ret = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                ret += Double.Parse(parts[i], CultureInfo.InvariantCulture) / Math.Pow(60, i);
            }
            // Only the letter decides the sign, checked on the trimmed text.
            return (text[0] == 'S' || text[0] == 'W') ? -ret : ret;
        }
    }
}
