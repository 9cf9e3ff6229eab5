// A stand-in for the simulator's client API and for the simulator itself, not the real one.
// The types below are the ones the program uses, with the members it reads or writes.
namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>
    /// SIM_FRAME is left out, so SECOND is 3 here; the real enum gives it 4.
    /// </summary>
    public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SECOND }
    /// <summary>
    /// The real enum has CHANGED between these, which makes TAGGED 2 there and 1 here.
    /// </summary>
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT, TAGGED }
    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT, TAGGED }
    public enum SIMCONNECT_EVENT_FLAG { DEFAULT, GROUPID_IS_PRIORITY }
    public enum SIMCONNECT_DATATYPE { INT32, INT64, FLOAT64, STRING8, STRING64, STRING256, WAYPOINT }
    /// <summary>
    /// MENU is 2 here, where the real enum gives it 0x200.
    /// </summary>
    public enum SIMCONNECT_TEXT_TYPE { PRINT_YELLOW, PRINT_MAGENTA, MENU }
    public enum SIMCONNECT_TEXT_RESULT
    {
        MENU_SELECT_1, MENU_SELECT_2, MENU_SELECT_3, MENU_SELECT_4, MENU_SELECT_5,
        MENU_SELECT_6, MENU_SELECT_7, MENU_SELECT_8, MENU_SELECT_9, MENU_SELECT_10
    }
    public enum SIMCONNECT_SIMOBJECT_TYPE { AIRCRAFT }
    public enum SIMCONNECT_FACILITY_LIST_TYPE { AIRPORT }
    public enum SIMCONNECT_FACILITY_DATA_TYPE { AIRPORT, RUNWAY, HELIPAD, PARKING }

    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public uint OnGround;
        public uint Airspeed;
    }

    public struct SIMCONNECT_DATA_FACILITY_AIRPORT
    {
        public string Icao;
        public double Latitude;
        public double Longitude;
        public double Altitude;
    }

    /// <summary>
    /// Empty in this stub; the real base class carries dwSize, dwVersion and dwID.
    /// </summary>
    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName;
        public uint dwApplicationBuildMajor;
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
        public uint dwSendID;
    }

    public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwInteger;
        public string szString;
    }

    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
    }

    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uGroupID;
        public uint uEventID;
        public uint dwData;
    }

    public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT
    {
        public string szFileName;
    }

    public class SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE : SIMCONNECT_RECV_EVENT { }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }

    public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA { }

    public class SIMCONNECT_RECV_AIRPORT_LIST : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public SIMCONNECT_DATA_FACILITY_AIRPORT[] rgData;
    }

    public class SIMCONNECT_RECV_FACILITY_DATA : SIMCONNECT_RECV
    {
        public uint UserRequestId;
        public SIMCONNECT_FACILITY_DATA_TYPE Type;
        public object[] Data;
    }

    public class SIMCONNECT_RECV_FACILITY_DATA_END : SIMCONNECT_RECV
    {
        public uint RequestId;
    }
}
