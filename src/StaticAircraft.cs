using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace WhereAreMyAircraft {
    /// <summary>
    /// One spawned parked aircraft. Two instances with the same guid count as equal.
    /// </summary>
    public class StaticAircraft : IEquatable<StaticAircraft> {
        public string guid;       // message guid
        public string title;      // user display title of this object
        public string aiTitle;
        public uint objectId;    // obj id on simconnect
        public GeoLocation location; // spawn position of object
        public bool freezePosition; // indicator when freeze command has been sent to Simconnect. track history 
        public bool modelError; // graphical overlay effect experienced during creation.   
        public bool doorsOpen;

        public int createRequestOffset = -1; // offset of DATA_REQUESTS structure
        public MainDialog.DATA_REQUESTS baseCreateRequest = MainDialog.DATA_REQUESTS.NO_REQUEST; // base data_request assigned for this object.  May be adjusted by offset

        public DateTime createTimestamp;  // when was this object reified, request (created) in simulator?

        public StaticAircraft(string guid, string title,string aiTitle, GeoLocation loc, bool freeze) {
            this.guid = guid;
            this.title = title;
            this.aiTitle = aiTitle;
            // Cloned so that later changes to the caller's location do not move this aircraft.
            this.location = loc.clone();
            this.freezePosition = freeze;
            this.doorsOpen = false;
            this.modelError = false;
        }
        public string Title {
            get {
                // aiTitle takes precedence when it is non-empty. Otherwise title is shown.
                if (aiTitle != null && aiTitle.Length > 0) return aiTitle;
                return title;
            }
        }
        

        /// <summary>
        /// An offset of -1 means no request slot was assigned. Otherwise the result is the base
        /// request shifted by the offset.
        /// </summary>
        public MainDialog.DATA_REQUESTS boundCreateRequest() {
            if (createRequestOffset == -1) return MainDialog.DATA_REQUESTS.NO_REQUEST;
            return baseCreateRequest + createRequestOffset;
        }

        /// <summary>
        /// Compares guid only. Both other and guid must be non-null.
        /// </summary>
        public bool Equals(StaticAircraft other) {  // so we can use linq distinct
            return guid.Equals(other.guid);
        }

        public override int GetHashCode() {
            return guid.GetHashCode();
        }
    }
}
