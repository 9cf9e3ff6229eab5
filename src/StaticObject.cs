using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Xml.Serialization;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft {
    /// <summary>
    /// One spawned object tracked by the app. Two instances with the same guid count as equal,
    /// whatever their other fields hold.
    /// </summary>
    public class StaticObject : IEquatable<StaticObject> {
        public string guid;       // message guid
        public string title;      // user display title of this object
        public uint objectId;    // obj id on simconnect
        public double staticCgToGround;
        public GeoLocation location; // spawn position of object
        public bool freezePosition; // indicator when freeze command has been sent to Simconnect. track history 
        public bool shift;
        public List<ObjectWaypoint> route;

        public int createRequestOffset = -1; // offset of DATA_REQUESTS structure
        public MainDialog.DATA_REQUESTS baseCreateRequest = MainDialog.DATA_REQUESTS.NO_REQUEST; // base data_request assigned for this object.  May be adjusted by offset
        public DateTime createTimestamp;  // when was this object reified, request (created) in simulator?

        [XmlIgnore]
        public bool isFrozen;

        public StaticObject(string guid, string title, GeoLocation loc, bool freeze, List<ObjectWaypoint> route) {
            this.guid = guid;
            this.title = title;
            // Cloned so that later changes to the caller's location do not move this object.
            this.location = loc.clone();
            this.freezePosition = freeze;
            // A null route and an empty route are both stored as null, so callers should test for
            // null rather than Count.
            if (route != null && route.Count > 0) {
                this.route = new List<ObjectWaypoint>();
                this.route.AddRange(route);
            } else {
                this.route = null;
            }
        }
        public string Title {
            get {
                return title;
            }
        }
      

        /// <summary>
        /// An offset of -1 means no request slot was assigned. Otherwise the result is the base
        /// request shifted by the offset, for example base + 3.
        /// </summary>
        public MainDialog.DATA_REQUESTS boundCreateRequest() {
            if (createRequestOffset == -1) return MainDialog.DATA_REQUESTS.NO_REQUEST;
            return baseCreateRequest + createRequestOffset;
        }

        /// <summary>
        /// Compares guid only. Both other and guid must be non-null.
        /// </summary>
        public bool Equals(StaticObject other) {  // so we can use linq distinct
            return guid.Equals(other.guid);
        }

        public override int GetHashCode() {
            return guid.GetHashCode();
        }
    }
}
