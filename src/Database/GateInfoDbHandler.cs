/*
 * Stores scanned airports, runways and gates in three SQLite tables and answers location and
 * airport queries from them. The constructor creates the tables when they are missing. During a
 * scan the Add methods write rows one at a time, and the Clear methods drop rows beforehand. Gate
 * lists are read once per airport into gateCache, and each gate write or delete for an airport
 * evicts that airport's entry, so the next read reloads it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// Airports, runways and gates scanned from the simulator's scenery. Gates are cached per
    /// airport, so callers that mark one occupied see the mark on later calls.
    /// </summary>
    public class GateInfoDbHandler : SQLiteDbHandler
    {
        /// <summary>
        /// Keyed by airport ICAO. Each value is the very list handed to callers, so occupied flags
        /// set on its gates last until the entry is evicted.
        /// </summary>
        private Dictionary<string, List<GateInformation>> gateCache = new Dictionary<string, List<GateInformation>>();

        public GateInfoDbHandler(SQLiteConnection dbConnection) : base(dbConnection)
        {
            // IF NOT EXISTS lets this run on every start against an existing file.
            ExectueNonQuery("CREATE TABLE IF NOT EXISTS airports (icao TEXT PRIMARY KEY, latitude REAL, longitude REAL)");
            ExectueNonQuery("CREATE TABLE IF NOT EXISTS runways (icao TEXT, rwid TEXT, latitude REAL, longitude REAL, altitude REAL, heading REAL, length REAL, width REAL)");
            ExectueNonQuery("CREATE TABLE IF NOT EXISTS gates (guid TEXT PRIMARY KEY, airport TEXT, name TEXT, latitude REAL, longitude REAL, heading REAL)");
        }

        public void AddAirport(AirportInformation ap)
        {
            // The icao primary key makes a rescanned airport replace its earlier row.
            ExectueNonQuery("INSERT OR REPLACE INTO airports (icao, latitude, longitude) VALUES (@p0, @p1, @p2)",
                ap.icao, ap.latitude, ap.longitude);
        }

        public void AddRunway(RunwayInformation r)
        {
            // Runways have no key, so each call adds a row; ClearAirportData removes an airport's
            // runways before a rescan.
            ExectueNonQuery("INSERT INTO runways (icao, rwid, latitude, longitude, altitude, heading, length, width) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                r.icao, r.rwid, r.latitude, r.longitude, r.altitude, r.heading, r.length, r.width);
        }

        public void AddGate(GateInformation g)
        {
            ExectueNonQuery("INSERT OR REPLACE INTO gates (guid, airport, name, latitude, longitude, heading) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                g.guid, g.airport, g.name, g.latitude, g.longitude, g.heading);
            // Evicting rather than adding to the cached list means the next GetGatesForAirport
            // builds new gate objects, whose occupied flags start false.
            if (g.airport != null) gateCache.Remove(g.airport);
        }

        /// <summary>
        /// Drops the runways and gates of one airport before it is scanned again.
        /// </summary>
        public void ClearAirportData(string icao)
        {
            ExectueNonQuery("DELETE FROM runways WHERE icao = @p0", icao);
            ExectueNonQuery("DELETE FROM gates WHERE airport = @p0", icao);
            if (icao != null) gateCache.Remove(icao);
        }

        public void ClearGateDatabase()
        {
            ExectueNonQuery("DELETE FROM gates");
            ExectueNonQuery("DELETE FROM runways");
            ExectueNonQuery("DELETE FROM airports");
            // The cache must be emptied too, or old gates would still be returned.
            gateCache.Clear();
        }

        /// <summary>
        /// The airports within maxDistanceNm nautical miles, nearest first. Only the latitude
        /// band that can hold such an airport is read.
        /// </summary>
        public List<AirportInformation> GetAirports(GeoLocation loc, double maxDistanceNm)
        {
            List<KeyValuePair<double, AirportInformation>> found = new List<KeyValuePair<double, AirportInformation>>();
            // One degree of latitude spans about 60 nm, so 5 nm gives a band of about 0.083° on
            // either side. Longitude is not filtered, so every airport in the band gets the exact
            // distance check.
            double band = maxDistanceNm / 60.0;
            using (SQLiteCommand command = Command("SELECT icao, latitude, longitude FROM airports WHERE latitude BETWEEN @p0 AND @p1",
                loc.Latitude - band, loc.Latitude + band))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    AirportInformation ap = new AirportInformation();
                    ap.icao = Convert.ToString(reader["icao"]);
                    ap.latitude = Convert.ToDouble(reader["latitude"]);
                    ap.longitude = Convert.ToDouble(reader["longitude"]);
                    double dist = GeoCalc.distanceFeet(loc, new GeoLocation(ap.latitude, ap.longitude));
                    // Distances are in feet, so the limit is converted: 5 nm is 30380.6 ft.
                    if (dist <= maxDistanceNm * Definitions.NmInFeet) found.Add(new KeyValuePair<double, AirportInformation>(dist, ap));
                }
            }
            // Nearest first; the list is empty when nothing lies within range.
            return found.OrderBy(p => p.Key).Select(p => p.Value).ToList();
        }

        /// <summary>
        /// The nearest airport within maxDistanceNm nautical miles, or null.
        /// </summary>
        public AirportInformation GetClosestAirport(GeoLocation loc, double maxDistanceNm)
        {
            return GetAirports(loc, maxDistanceNm).FirstOrDefault();
        }

        public List<GateInformation> GetGatesForAirport(string icao)
        {
            // A null code gives null, not an empty list.
            if (icao == null) return null;
            List<GateInformation> gates;
            if (gateCache.TryGetValue(icao, out gates)) return gates;

            gates = new List<GateInformation>();
            using (SQLiteCommand command = Command("SELECT guid, airport, name, latitude, longitude, heading FROM gates WHERE airport = @p0", icao))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    GateInformation g = new GateInformation();
                    g.guid = Convert.ToString(reader["guid"]);
                    g.airport = Convert.ToString(reader["airport"]);
                    g.name = Convert.ToString(reader["name"]);
                    g.latitude = Convert.ToDouble(reader["latitude"]);
                    g.longitude = Convert.ToDouble(reader["longitude"]);
                    g.heading = Convert.ToDouble(reader["heading"]);
                    gates.Add(g);
                }
            }
            // An airport with no gates caches an empty list too, so it is not queried again until
            // its entry is evicted.
            gateCache[icao] = gates;
            return gates;
        }

        /// <summary>
        /// The scanned airport with this ICAO code, or null.
        /// </summary>
        public AirportInformation GetAirport(string icao)
        {
            using (SQLiteCommand command = Command("SELECT latitude, longitude FROM airports WHERE icao = @p0", icao))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                // The query matches the code exactly, and the code returned is the argument
                // itself.
                return new AirportInformation { icao = icao, latitude = Convert.ToDouble(reader["latitude"]), longitude = Convert.ToDouble(reader["longitude"]) };
            }
        }
    }
}
