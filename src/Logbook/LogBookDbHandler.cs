/*
 * Stores logged flights in three SQLite tables, created when missing as the handler is
 * constructed, and rebuilds them into LogEntry objects. AddEntry writes the entry row and rewrites
 * all of its points in one transaction: its own, unless the caller already has one open.
 * GetEntries reads entries, then points, in insertion order and attaches each point to its entry
 * by guid. Screenshots are stored and read separately for each guid. GetWrongPath finds stored
 * file paths under another documents folder, and MigratePaths rewrites that prefix.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace WhereAreMyAircraft.Logbook
{
    /// <summary>
    /// The logbook tables: entries, their points (kind 0 departure, 1 arrival, 2 route) and
    /// their screenshots, keyed by the entry's guid.
    /// </summary>
    public class LogBookDbHandler : SQLiteDbHandler
    {
        /// <summary>
        /// Timestamps are written as text in this format with the invariant culture, and ReadTime
        /// parses them with ParseExact in the same format. Rows written in any other format throw
        /// FormatException when read.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public LogBookDbHandler(SQLiteConnection dbConnection) : base(dbConnection)
        {
            // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so columns added to
            // these statements do not reach a database that already exists.
            ExectueNonQuery("CREATE TABLE IF NOT EXISTS logentries (guid TEXT PRIMARY KEY, aircraft TEXT, durationsim INTEGER, fuelburn REAL, payload REAL, maxaltdiff REAL, landingrate REAL, recording TEXT)");
            // logpoints has no key. A point belongs to an entry only through the entry text
            // column, and kind selects departure (0), arrival (1) or route (2).
            ExectueNonQuery("CREATE TABLE IF NOT EXISTS logpoints (entry TEXT, kind INTEGER, id INTEGER, latitude REAL, longitude REAL, altitude REAL, heading REAL, timestamp TEXT, location TEXT)");
            ExectueNonQuery("CREATE TABLE IF NOT EXISTS screenshots (entry TEXT, latitude REAL, longitude REAL, altitude REAL, timestamp TEXT, path TEXT)");
        }

        /// <summary>
        /// Stores the entry, replacing an earlier save of the same guid with all its points.
        /// </summary>
        public void AddEntry(LogEntry e)
        {
            // Joins a transaction the caller already opened instead of starting a second one, and
            // commits only a transaction it began itself.
            bool ownTransaction = !TransactionActive();
            if (ownTransaction) BeginTransaction();
            // REPLACE on the guid primary key overwrites the row when a flight is saved again, so
            // repeated saves never duplicate it.
            ExectueNonQuery("INSERT OR REPLACE INTO logentries (guid, aircraft, durationsim, fuelburn, payload, maxaltdiff, landingrate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                e.guid, e.aircraft, e.durationsim, e.fuelburn, e.payload, e.maxAltDiff, e.landingRate);
            // The old points are deleted before inserting, so a resave with a longer route does
            // not duplicate the earlier points.
            ExectueNonQuery("DELETE FROM logpoints WHERE entry = @p0", e.guid);
            AddPoint(e.guid, 0, e.departure);
            AddPoint(e.guid, 1, e.arrival);
            foreach (LogSet point in e.route)
            {
                AddPoint(e.guid, 2, point);
            }
            if (ownTransaction) CommitTransaction();
        }

        private void AddPoint(string entry, int kind, LogSet s)
        {
            // A null departure or arrival writes no row, so reading it back leaves that field
            // null.
            if (s == null) return;
            ExectueNonQuery("INSERT INTO logpoints (entry, kind, id, latitude, longitude, altitude, heading, timestamp, location) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                entry, kind, s.id, s.latitude, s.longitude, s.altitude, s.heading, s.timestamp.ToString(TimeFormat, CultureInfo.InvariantCulture), s.location);
        }

        /// <summary>
        /// The entry need not be stored yet: its screenshots are found by guid once it is.
        /// </summary>
        public void AddScreenshot(LogEntry e, ScreenShot s)
        {
            ExectueNonQuery("INSERT INTO screenshots (entry, latitude, longitude, altitude, timestamp, path) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                e.guid, s.latitude, s.longitude, s.altitude, s.timestamp.ToString(TimeFormat, CultureInfo.InvariantCulture), s.jpgPath);
        }

        public List<LogEntry> GetEntries()
        {
            List<LogEntry> entries = new List<LogEntry>();
            Dictionary<string, LogEntry> byGuid = new Dictionary<string, LogEntry>();
            // Rowid order follows insertion, so entries come back in the order they were written.
            using (SQLiteCommand command = Command("SELECT * FROM logentries ORDER BY rowid"))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    LogEntry e = new LogEntry();
                    e.guid = Convert.ToString(reader["guid"]);
                    e.aircraft = Convert.ToString(reader["aircraft"]);
                    e.durationsim = Convert.ToInt32(reader["durationsim"]);
                    e.fuelburn = Convert.ToDouble(reader["fuelburn"]);
                    e.payload = Convert.ToDouble(reader["payload"]);
                    e.maxAltDiff = Convert.ToDouble(reader["maxaltdiff"]);
                    e.landingRate = Convert.ToDouble(reader["landingrate"]);
                    entries.Add(e);
                    // Lets the points query attach each point to its entry without a join.
                    byGuid[e.guid] = e;
                }
            }
            using (SQLiteCommand command = Command("SELECT * FROM logpoints ORDER BY rowid"))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    LogEntry e;
                    // Points whose entry row no longer exists are skipped.
                    if (!byGuid.TryGetValue(Convert.ToString(reader["entry"]), out e)) continue;
                    LogSet s = new LogSet(Convert.ToInt32(reader["id"]), Convert.ToDouble(reader["latitude"]), Convert.ToDouble(reader["longitude"]),
                        Convert.ToDouble(reader["altitude"]), ReadTime(reader));
                    s.heading = Convert.ToDouble(reader["heading"]);
                    // A NULL location is read as null, not as an empty string.
                    s.location = reader["location"] as string;
                    // If several kind 0 or kind 1 rows exist, the last one read wins. Any other
                    // kind is appended to the route, in rowid order.
                    int kind = Convert.ToInt32(reader["kind"]);
                    if (kind == 0) e.departure = s;
                    else if (kind == 1) e.arrival = s;
                    else e.route.Add(s);
                }
            }
            return entries;
        }

        public List<ScreenShot> GetScreenShots(string entryGuid)
        {
            List<ScreenShot> shots = new List<ScreenShot>();
            // Screenshots come back in the order they were stored. An unknown guid gives an empty
            // list.
            using (SQLiteCommand command = Command("SELECT * FROM screenshots WHERE entry = @p0 ORDER BY rowid", entryGuid))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    shots.Add(new ScreenShot(Convert.ToDouble(reader["latitude"]), Convert.ToDouble(reader["longitude"]), Convert.ToDouble(reader["altitude"]),
                        ReadTime(reader), Convert.ToString(reader["path"])));
                }
            }
            return shots;
        }

        private DateTime ReadTime(SQLiteDataReader reader)
        {
            return DateTime.ParseExact(Convert.ToString(reader["timestamp"]), TimeFormat, CultureInfo.InvariantCulture);
        }

        public string GetWrongRecordingPath(string currentDocumentsPath)
        {
            return GetWrongPath("SELECT recording FROM logentries WHERE recording IS NOT NULL", currentDocumentsPath);
        }

        public string GetWrongScreenShotPath(string currentDocumentsPath)
        {
            return GetWrongPath("SELECT path FROM screenshots WHERE path IS NOT NULL", currentDocumentsPath);
        }

        /// <summary>
        /// The documents folder a stored path was saved under, when it is not the current one:
        /// "C:\Users\A\Documents\WhereAreMyAircraft\x.jpg" gives "C:\Users\A\Documents".
        /// </summary>
        private string GetWrongPath(string sql, string currentDocumentsPath)
        {
            using (SQLiteCommand command = Command(sql))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string path = Convert.ToString(reader[0]);
                    // x < 1 skips paths that lack the folder name or start with it, because then
                    // no separator comes before it to cut at.
                    int x = path.IndexOf("WhereAreMyAircraft");
                    if (x < 1) continue;
                    // x - 1 drops the separator in front of the folder name, leaving just the
                    // documents folder.
                    string prefix = path.Substring(0, x - 1);
                    // The comparison ignores case. The first stored path under a different folder
                    // decides the result, and null means every path matched.
                    if (!prefix.ToUpper().Equals(currentDocumentsPath.ToUpper())) return prefix;
                }
            }
            return null;
        }

        /// <summary>
        /// Rewrites the documents-path prefix of stored recording and screenshot paths after the
        /// user account changed.
        /// </summary>
        public void MigratePaths(string oldPath, string newPath)
        {
            // With oldPath C:\Users\A\Documents and newPath D:\Docs,
            // C:\Users\A\Documents\WhereAreMyAircraft\r gives D:\Docs\WhereAreMyAircraft\r. The
            // WHERE matches only paths that begin with oldPath exactly, because SQLite's default
            // comparison is case-sensitive.
            ExectueNonQuery("UPDATE logentries SET recording = @p1 || substr(recording, length(@p0) + 1) WHERE substr(recording, 1, length(@p0)) = @p0", oldPath, newPath);
            ExectueNonQuery("UPDATE screenshots SET path = @p1 || substr(path, length(@p0) + 1) WHERE substr(path, 1, length(@p0)) = @p0", oldPath, newPath);
        }
    }
}
