using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Windows.Forms;
using System.Xml.Serialization;
using WhereAreMyAircraft.Database;
using WhereAreMyAircraft.Helpers;
using WhereAreMyAircraft.KML;
using WhereAreMyAircraft.Logbook;
using static WhereAreMyAircraft.MainDialog;

namespace WhereAreMyAircraft {
    public partial class MainDialog : Form {

        /// <summary>
        /// Current Simconect connection
        /// </summary>
        private SimConnect simconnect = null;

        /// <summary>
        /// The simulator we are connected to
        /// </summary>
        public SIMULATOR actualSim;

        /// <summary>
        /// Definitins and user selections read from JSON profile
        /// </summary>
        private Definitions profile = Definitions.Instance;

        /// <summary>
        /// Just to generate a different seed every time. 
        /// </summary>
        private Random rnd = new Random();

        /// <summary>
        /// Each loaded flight or aircraft position is loaded in one instance of StaticAircraft
        /// </summary>
        private List<StaticAircraft> staticAircraft = new List<StaticAircraft>();

        /// <summary>
        /// AI-Aircraft to be created as soon as the limit is sufficiently low
        /// </summary>
        public List<StaticAircraft> createAiFIFO = new List<StaticAircraft>();

        public Dictionary<string, StaticObject> staticObjects = new Dictionary<string, StaticObject>();

        public List<StaticObject> createObjectsFIFO = new List<StaticObject>();

        /// <summary>
        /// The real AIs, currently at the sky
        /// </summary>
        public List<AiAircraft> realAi = new List<AiAircraft>();

        /// <summary>
        /// The background task reads a list of all AI in border table and stores it here. If the time has come, the transferes are moved
        /// into realAi.
        /// </summary>
        private List<AiInTransfer> aiTransList = new List<AiInTransfer>(); // to load and read back

        private List<AiInTransfer> initTransferList = new List<AiInTransfer>();  // initialize and transfer to bTreadked aiTransList on exit

        /// <summary>
        /// A list of saved flights which may be loaded
        /// </summary>
        private List<string> SavedFlightsFIFO = new List<string>();

        /// <summary>
        /// A list of types of saved flights which may be loaded
        /// </summary>
        private List<SAVE_TYPE> SavedTypeFIFO = new List<SAVE_TYPE>();

        /// <summary>
        /// Filename of flight just to be loaded
        /// </summary>
        private string flightToLoad = null;

        public Dictionary<string, Database.ObjectPosition> cargoToLoad = new Dictionary<string, Database.ObjectPosition>();
        public Dictionary<uint, Database.PayloadStation> payloadStations = new Dictionary<uint, PayloadStation>();
        private uint jumpingObjectId = 0;
        private bool jumpingUp = true;

        /// <summary>
        /// General list about flights, which were logged to SimStart
        /// </summary>
        private List<string> AlreadyLogged = new List<string>();

        /// <summary>
        /// The edit window for logged stats
        /// </summary>
        private PauseWindow myPauseWindow;

        /// <summary>
        /// the editor for logs
        /// </summary>
        private EditLogBook myLogBookWindow;

        /// <summary>
        /// shall the current route be recorded?
        /// </summary>
        private bool recording = false;

        private bool playbackActive = false;

        /// <summary>
        /// Arm video recorder
        /// </summary>
        private bool videoRecArmed = false;

        /// <summary>
        /// is recorder active?
        /// </summary>
        private bool videoRecActive = false;

        /// <summary>
        /// This variable is solely to determine the difference of the height beween radio and barometric height, as soon as
        /// all wheels of MSFS are off ground for the first time and the postion of user's plane is down loaded. eminus 20feet or 6 meters will be the limit
        /// to determine tocuh down time and begin/end of logging
        /// </summary>
        private bool touchdownRegistered = false;

        /// <summary>
        /// if all has been registered, this will be the timestamp when touchdown was detected
        /// </summary>
        private DateTime touchdownAt;

        /// <summary>
        /// editor for current flight position data
        /// </summary>
        private DatabaseEditor myDBE = null;

        /// <summary>
        /// set when a regular shutdown has been requested
        /// </summary>
        private bool ShutMeDown;

        /// <summary>
        /// the position the user's aircraft or a locked object is moved to
        /// </summary>
        private moveStruct targetPosition;
        /// <summary>
        /// True while a target position waits to be sent by movementTimer_Tick.
        /// </summary>
        public bool movementInProgress;
        public Timer movementTimer;
        public double stepSize = 1;

        private Timer connectionTimer;
        private int errorTimeout;
        private int minimizeTimeout;
        private int shutdownTimeout;
        private ToolTip myToolTip;
        private SimulatorMenu currentMenu;
        private string lastSelectedModel;
        private bool AccelerationActive;
        private FlightPlan currentFlightPlan;

        private Timer minimizeTimer = new Timer();
        private Timer slewReleaseTimer = new Timer();
        private Timer shutdownTimer = new Timer();
        private Timer keypressTimer = new Timer();
        private Timer limiterTimer;

        /// <summary>
        /// to restore simulation rate after changing back to "normal" mode
        /// </summary>
        private long lastReportedSimRate;

        /// <summary>
        /// to restore simulation rate after changing back to "normal" mode
        /// </summary>
        private long lastSimRate;

        private long newSimRate;

        /// <summary>
        /// if the flight needs to be paused to change the simulation rate, wait until paused to send new value
        /// </summary>
        private bool autoPauseTriggered = false;

        private List<string> screenShotTimestamps = new List<string>();
        private List<string> screenShotDelete = new List<string>();

        /// <summary>
        /// the encoder used to produce small jpeg screenshots to be attached to logbook entries
        /// </summary>
        private ImageCodecInfo jgpEncoder;
        private System.Drawing.Imaging.Encoder myEncoder;
        private EncoderParameters myEncoderParameters = new EncoderParameters(1);

        /// <summary>
        /// if true, any key pressed will do the move of the user's aircraft up/down/left/right ... aswell if not locked by "5MKEY"
        /// </summary>
        private bool movementControlsActive = false;

        /// <summary>
        /// if pos or heading changes (eg. after positioning the plane), this will be set "true" and will remain so for 10secs after the last change
        /// </summary>
        private bool _Moving = false;

        /// <summary>
        /// The flight number to be sent to the simulator
        /// </summary>
        private StringStruct flightNumber;

        /// <summary>
        /// To retrieve the used filename in WRITED_CURRENT_FLIGHT
        /// </summary>
        private StringStruct filename;

        /// <summary>
        /// The our own time
        /// </summary>
        private timeStruct simTime;   // when in Zulu, time will be zero!
        private bool setTime = false;

        private StaticAircraft posToLoad;

        /// <summary>
        /// this will help to send the right move commands - key up/down after paused = off, buttons for move/rotate = shift
        /// </summary>
        private acPositionStruct userData;
        private menuStruct infoText;

        /// <summary>
        /// Objects locked for moving or slung
        /// </summary>
        public StaticObject lockedObject;
        private StaticObject slungObject;
        private aiPositionStruct aiData;
        private int flightSaveRequests;

        /// <summary>
        /// just to find the default directory of MSFS
        /// </summary>
        private string flightPlanPath = "";

        private DestinationFinder myDestFinderWindow;
        private InventoryEditor myInventoryEditor;

        /// <summary>
        /// The current position of the user´s aircraft
        /// </summary>
        public GeoLocation userPosition;
        private bool userWarped;

        public bool geLiveActive = false;
        private int geCounter = 0;
        private GeoLocation lastUserPosition;

        /// <summary>
        /// KML exporter
        /// </summary>
        private KmlHandler myKmlHandler;

        private DateTime lastRouteUpdate;

        private bool reloadCombobox;

        private DateTime lastAiUpdate;
        private bool aircraftInitialized = false;

        public readonly List<uint> activeKeys = new List<uint>();

        /// <summary>
        /// if WhereAreYouToFly, the estimated cruise speed to the next location is set here
        /// </summary>
        private double estimatedCruiseSpeed;

        /// <summary>
        /// Simulation and view states of the current connection
        /// </summary>
        private bool SimulationRunning = false;
        private bool ViewReady = false;

        /// <summary>
        /// AI traffic will be restored after a flight. This will solely set "true" if everything is done.
        /// </summary>
        private bool SimSystemState = false;

        /// <summary>
        /// To collect failed objects in effort to avoid useless tries
        /// </summary>
        private List<string> failedObjects = new List<string>();

        /// <summary>
        /// To avoid issues while loading the simulation with already a position set
        /// </summary>
        private LastState myLastState = new LastState();

        /// <summary>
        /// The current log entry
        /// </summary>
        private LogEntry currentLogEntry;


        /// <summary>
        /// To set all weasd ans loads back after unloading an object without a flight leg
        /// </summary>
        private setCombustionStruct restoreCombustion;
        private setElevatorStruct restoreElevator;

        /// <summary>
        /// to avoid accidantelly a double restore
        /// </summary>
        private bool CombustionRestored = false;
        private bool RestoreElevator = false;

        /// <summary>
        /// other
        /// </summary>
        private Point _Offset;
        private Image lastLedImage;
        private bool timeValueChanged;
        private AircraftPosition currentPos;
        private bool userFrozen = false;

        private DateTime lastFlightAutosave = DateTime.Now;
        private List<string> autosavedFlights = new List<string>();

        private variablePayloadWeightDataStruct payloadWeights;
        private altitudeStruct initialAlt;
        private altitudeStruct currentAlt;

        /// <summary>
        /// Aiclraft Static dile waits to be unloaded later...
        /// </summary>
        private string unloadedItemGuid;

        #region Controls

        private System.ComponentModel.IContainer components = null;
        private IconButton buttonSendFltNum;
        private TextBox tbFlightNumber;
        private CheckBox cbFlightNumber;
        private CheckBox cbFlightPlan;
        private IconButton buttonFlightPlan;
        private OpenFileDialog openFileDialog1;
        private IconButton buttonClose;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private IconButton buttonDatabase;
        private IconButton buttonLoad;
        private GroupBox groupBox3;
        private IconButton buttonSave;
        private IconButton buttonWarp;
        private IconButton buttonEnter;
        private ComboBox comboBoxPlaneModels;
        private GroupBox groupBox4;
        private GroupBox groupBox5;
        private IconButton buttonGoogleEarth;
        private IconButton buttonSettings;
        private Panel pnlTop;
        private PictureBox pictureBox1;
        private Panel pnlMain;
        private Label lblTop;
        private Label lblClose;
        private PictureBox pbAutostart;
        private Label label1;
        private PictureBox pbAutosave;
        private PictureBox pbAutowarp;
        private Label label3;
        private Label label2;
        private Label label4;
        private PictureBox pbAutoMinimize;
        private Label lbMinimize;
        private IconButton bLeave;
        private IconButton buttonFlyThis;
        private GroupBox groupBox6;
        private RadioButton rbLocal;
        private RadioButton rbZulu;
        private CheckBox cbChangeTime;
        private DateTimePicker dtpTime;
        private IconButton ibLogBook;
        private PictureBox pbRec;
        private CheckBox cbActivateTM;
        private IconButton ibTimeMachine;
        private DateTimePicker dtpDate;
        private CheckBox cbCurrentPos;
        private IconButton ibDestinations;
        private IconButton iBGeLiveView;
        private Label lbMoveOwnAc;
        private PictureBox pbMoveOwnAc;
        private ResizeIconButton ibCargo;

        #endregion Controls

        #region Enums

        /// <summary>
        /// As quick as possible - stay away from CLEANUP handler (causes crash)
        /// </summary>
        enum EXIT_REQUEST
        {
            EXIT_REQUEST,   // normal request (Possibility to delete the current flight, if no save has been requested.
            EXIT_CRASHED,   // user plane crashed - so we request to close MSFS and abort
            EXIT_PENDING    // user aircraft is about to be positioned - before exit, we usually save the current flight if requested
        };

        /// <summary>
        /// if defined for first time load or last state simulation
        /// </summary>
        enum DEFINITIONS
        {
            /// <summary>
            /// These values double as SimConnect definition ids, numbered by position. Request,
            /// definition and received data must all use this enum.
            /// </summary>
            AICRAFT_INFO,
            PAUSE_STRUCT,
            DEFINITION_BORDER_SCENERY,
            DEFINITION_AC_PTR,
            DEFINITION_AC_HOST_NAME,
            FLIGHT_NUMBER,
            FLIGHT_PLAN,
            ALT_METERS,
            AC_POSITIONSTRUCT,
            STRUCT_USERSIM_POSITION,
            CLEANUP,
            REPOSITION_AI,
            MOVE_STRUCT,
            DEFINITION_SCREENSHOT,
            MENU_STRUCT,
            SETSPEED_STRUCT,
            SETCOMBUSTION_STRUCT,
            LASTSTATE_STRUCT,
            VELOCITYBODYZ_STRUCT,
            SETELEVATOR_STRUCT,
            DETECT_FLIGHT_TIME,
            ALTITUDE_STRUCT,
            WEIGHTBALANCE_STRUCT,
            REPOSITION_USER_AC,
            JUMP_STRUCT,
            AI_POSITIONSTRUCT,
            OBJECT_DATA_STRUCT,
            SLUNG_DATA_STRUCT,
            SET_POSITIONSTRUCT,
            ENG_COMBUSTION,
            CONTROL_SURFACES,
            ATC_ID,
            AIRLINE,
            TIMEDATA,
            EXITSTRUCT,
            INIT_OBJECT,
            OBJECT_ALT_DATA,
            PAYLOAD_NAME_DATA,
            PAYLOAD_WEIGHT_DATA,
            OBJECT_WAYPOINTS
        };

        public enum DATA_REQUESTS
        {
            /// <summary>
            /// Used as SimConnect request ids. Replies are matched by the same values.
            /// </summary>
            SLEWING_REQUEST,
            ALT_METERS_REQUEST,
            SAVE_SCREENSHOT,
            HIDE_MENU,
            FARM_ZERO,
            INITID_DATA_TRANSFER,
            MOVEMENT_DATA_ONCE,
            MOVEMENT_DATA_LOOP,
            PAUSED_STATE,
            OFF_SIM_FLIGHTSAVE,
            WEIGHTBALANCE_REQUEST,
            STARTUP_REQUEST,
            JUMP_DATA,
            NO_REQUEST,
            GENERIC_REMOVE,
            SEND_FPLAN,
            SYSTEM_STATE,
            AIRCRAFT_STATE,
            REQUEST_FLIGHT_PLAN,
            FLIGHTPLAN_ACTIVE,
            GET_AI_POSITION_DATA,
            GET_USER_AC_DATA,
            GET_SAVE_FINISHED,
            GET_SAVE_FOR_LOAD_FINISHED,
            USER_DATA_LOOP,
            INITIALIZE_LOOP,
            GET_PAYLOAD_NAMES,
            GET_PAYLOAD_WEIGHTS,
            REQUEST_TIME,
            REQUEST_EXIT_OPEN,
            REQUEST_EXIT_CLOSE,
            GE_ONE_SECOND_LOOP,
            REQUEST_NEXT_PAGE,
            GET_SLUNG_DATA,
            PREPARE_JUMP_TIMER,
            JUMP_TIMER_LOOP,
            GET_MOVE_FINISHED,
            GET_OBJECT_DATA,
            REQUEST_OBJECT_POSITION,
            ADJUST_MODEL_ALT,
            INITIALZIE_OBJECT,
            REQUEST_AI_CREATE,
            // Create requests take base + offset: aircraft 1000..1999, objects 2000..3999. No
            // other request id may fall inside these ranges, so the bases stay last.
            REQUEST_AI_BASE = 1000,
            REQUEST_OBJECT_BASE = 2000
        };

        enum EVENTS
        {
            /// <summary>
            /// Used as client event ids. FakeEvent relies on CRASHED mapping to the same number the
            /// handler checks.
            /// </summary>
            TACAN_PLUS,
            TACAN_MINUS,
            ALTIMETER_PLUS,
            ALTIMETER_MINUS,
            ALTIMETER_PLUSTEN,
            ALTIMETER_MINUSTEN,
            HEADING_PLUS,
            HEADING_MINUS,
            OBJECT_REMOVED,
            GEAR_UP,
            FLAPS,
            SIM_RATE_INCR,
            SIM_RATE_DECR,
            SIM_RATE_SET,
            PARKING_BRAKES,
            COWL,
            AP_HDG_SET,
            VS_SET,
            AIRSPEED_SET,
            AP_ALT_SET,
            AP_DISCONNECT,
            ALT_00,
            AP_AIRSPEED_HOLD,
            AP_ALT_HOLD,
            AP_APR_HOLD,
            AP_HDG_HOLD,
            AP_NAV1_HOLD,
            AP_VS_HOLD,
            AUTOTHROTTLE,
            YOKE_AXIS_SET,
            THROTTLE_FULL,
            THROTTLE_CUT,
            STROBES_ON,
            TOGGLE_BEACON,
            STROBES_OFF,
            TOGGLE_NAV_LIGHTS,
            LANDING_LIGHTS_ON,
            LANDING_LIGHTS_OFF,
            SLEW_OFF,
            SLEW_ON,
            SLEW_ALTITUDE_INC,
            SLEW_ALTITUDE_DEC,
            PAUSE_SET,
            SLEW_BANK_DEC,
            SLEW_BANK_INC,
            SLEW_PITCH_DEC,
            SLEW_PITCH_INC,
            AXIS_ELEVATOR_SET,
            AXIS_AILERONS_SET,
            AXIS_ZOOM_OUT,
            AXIS_ZOOM_IN,
            AXIS_ZOOM_SET,
            SLEW_HEADING_SWITCH,
            VIEW_MODE_LOW,
            AXIS_SPOILER_SET,
            VIEW_MODE,
            NAV1_RADIO_SWAP,
            COM1_STANDBY_RADIO_SWAP,
            FREEZE_ALT_ON,
            FREEZE_ALT_OFF,
            FREEZE_ALT_TOGGLE,
            ALL_WHEELS_DOWN,
            SLEW_SPEED_MAX,
            SLEW_SPEED_MIN,
            TOGGLE_SPOILER,
            SPOILER_ON,
            SPOILER_OFF,
            AP_ALT_VAR_SET_ENGLISH,
            CRASHED,
            COM_STANDBY_RADIO_SET,
            NAV1_RADIO_SET,
            COM_RADIO_SET,
            FLIGHTNUMBER_1,
            FLIGHTNUMBER_2,
            FLIGHTNUMBER_3,
            SCREENSHOT_SAVED,
            MEN_KEY,
            NEXT_WAYPOINT,
            PAUSE,
            FLIGHTPLAN_ENABLED,
            FLIGHTPLAN_DISABLED,
            AIRCRAFT_LOADED,
            FLIGHT_LOADED,
            FLIGHT_SAVED,
            SIM_START,
            SIM_STOP,
            SIM,
            VIEW,
            MINUS,
            PLUS,
            SIM_RATE,
            SCREENSHOT,
            GEAR_DOWN,
            FLAPS_UP,
            FREEZE_LATITUDE_LONGITUDE_TOGGLE,
            FREEZE_ALTITUDE_TOGGLE,
            FREEZE_ATTITUDE_TOGGLE,
            AXIS_SLEW_ALT_SET,
            MIXTURE_SET,
            ELEVATOR_SET,
            ZULU_YEAR_SET,
            ZULU_DAY_SET,
            ZULU_HOURS_SET,
            ZULU_MINUTES_SET,
            TRIGGER_SAVE,
            TRIGGER_FLYNOW,
            TRIGGER_DEFAULT,
            TOGGLE_AIRCRAFT_EXIT,
            ENGINE_STOP,
            SLING_PICKUP_RELEASE,
            PAUSE_ON,
            DISPLAY_FLIGHTPLAN,
            SITUATION_RESET,
            MESSAGE
        };

        /// <summary>
        /// The system events that arrive through the filename handler, with the ids of the
        /// EVENTS they were subscribed as.
        /// </summary>
        enum EVENT
        {
            SIMSTART = EVENTS.SIM_START,
            FLIGHTLOAD = EVENTS.FLIGHT_LOADED,
            FLIGHTSAVE = EVENTS.FLIGHT_SAVED,
            FLIGHTPLANACTIVATED = EVENTS.FLIGHTPLAN_ENABLED,
            FLIGHTPLANDEACTIVATED = EVENTS.FLIGHTPLAN_DISABLED
        };

        /// <summary>
        /// Client events bound to key combinations. They share the event id space with EVENTS,
        /// so they start well above it.
        /// </summary>
        enum INPUT_EVENTS
        {
            NOOP = 500,
            SHOW_FAV_MENU,
            TOGGLE_MOVEMENT_MODE,
            UNFREEZE_USER,
            CAMERA_MOVE_FORWARD,
            CAMERA_MOVE_BACKWARD,
            CAMERA_MOVE_LEFT,
            CAMERA_MOVE_RIGHT,
            CAMERA_PAN_LEFT,
            CAMERA_PAN_RIGHT
        };

        /// <summary>
        /// Used both as input group and as notification group, apart from NOTIFICATION_GROUPS.
        /// </summary>
        enum INPUT_GROUPS
        {
            INPUT_GROUP_0 = 20
        };

        enum NOTIFICATION_GROUPS
        {
            GROUP0,
            GROUP1,
            GROUP2,
            GROUP3,
            GROUP4,
            GROUP5A,
            GROUP5B,
            GROUP5C,
            GROUP6,
            GROUP7,
            GROUP8,
        };

        enum SAVE_TYPE
        {
            UNDEFINED,
            AIRCRAFT_AVAILABLE,
            FLIGHT_UNKNOWN,
            FLIGHT_ACTIVE,
            FLIGHT_ENDED,
            FLIGHT_SAVED,
            FLIGHT_PATH,    // does not crash, because flights may be deleted when saved
            ERROR_LOADING,
            FINAL_SAVE,
            SAVE_TO_LOAD

        };

        #endregion Enums

        #region WIN32_Registration


        // User-defined win32 event
        const int WM_USER_SIMCONNECT = 0x0402;
        #endregion WIN32_Registration

        #region helper_Structures

        /// <summary>
        /// The pause information to inform if ALL is paused
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct pauseStruct
        {
            public long pause;
        };

        /// <summary>
        /// The current positionstructure, including flight number and CO2 emmissions at traveled distance
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct acPositionStruct
        {
            /// <summary>
            /// SimConnect fills a struct field by field in the order the variables were added to
            /// its definition, so the field order and types here must match that order.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
            public string nextWP;
            public long isUserSim;
            public double latitude;    // degree
            public double longitude;
            public double altitude;
            public double altAboveGround;
            public double pitch;       // radians
            public double bank;
            public double heading;
            public double wingspan;
            public double staticCgToGround;
            public double staticPitch;
            public double estimatedCruiseSpeed;
            public long parkingBrake;
            public long onGround;
            public long payloadStationCount;
            public long slingObjectOne;
            public long slingObjectTwo;
            public long slingObjectThree;
            public long slingObjectFour;
            public double crossTrackDist;
            public int time;  // seconds from midnight in zulu
            public double velocityWorldY;
            public double velocityBodyX;
            public double longinalSpeed;      // ft per second
            public double fuelTotalWeight;
            public double acTotalWeight;
            public double acEmptyWeight;
            public double windVelocity;
            public double windDirection;
            public double temperature;
            public long precipState;
            public long precipRate;
            public double visibility;
            public double barometer;
            public double elevatorPosition;
            public long throttle_1;
            public long throttle_2;
            public long throttle_3;
            public long throttle_4;
            public long mixture_1;
            public long mixture_2;
            public long mixture_3;
            public long mixture_4;
            public long combustion_1;
            public long combustion_2;
            public long combustion_3;
            public long combustion_4;
            public long numberOfEngines;
            public long engineType;
            public long simulationRate;
        };

        /// <summary>
        /// Reading/setting time WHERE - we set it ZULU, we read local
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct timeStruct
        {
            /// <summary>
            /// Seconds since midnight, e.g. 13:30 is 13.5 × 3600 = 48600.
            /// </summary>
            public int time;
            public int dayOfYear;
            public int year;
            public int offset;
            public int localTime;
            public int localDayOfYear;
            public int localYear;
        };

        /// <summary>
        /// position of aicaft to be created or moved or read (still includes creation date_time of flight data)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct aiPositionStruct
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string trafficState;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string atcAirline;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string atcModel;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string atcId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string atcType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string flightNumber;
            public long isUserSim;
            public double latitude;
            public double longitude;
            public double altitude;
            public double heading;
            public double pitch;
            public double bank;
            public double staticCgToGnd;
            public double wingspan;
            public long numberOfEngines;
            public long engineType;
        };


        /// <summary>
        /// position of aicaft to be set, read or moved
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct moveStruct
        {
            public double latitude;
            public double longitude;
            public double altitude;
            public double pitch;
            public double bank;
            public double heading;
        };

        /// <summary>
        /// altimeter read/write in meters
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct meterStruct
        {
            public double meters;
        };

        /// <summary>
        /// string for filename of current flight ...
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StringStruct
        {
            /// <summary>
            /// Marshalled as a fixed 128-character inline buffer, matching a fixed-length string in
            /// the data definition. Longer values are truncated.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string stringValue;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct menuStruct
        {
            public double whatever;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct setCombustionStruct
        {
            public long throttle_1;
            public long throttle_2;
            public long throttle_3;
            public long throttle_4;
            public long mixture_1;
            public long mixture_2;
            public long mixture_3;
            public long mixture_4;
            public long combustion_1;
            public long combustion_2;
            public long combustion_3;
            public long combustion_4;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct setElevatorStruct
        {
            public double elevatorPosition;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct velocityBodyZStruct
        {
            public double velocityBodyZ;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct variableWeightStruct
        {
            public double tmu;
            public double truefuel;
            public double totalqty;
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct variablePayloadWeightDataStruct
        {
            /// <summary>
            /// One tagged record per payload station, in the order the stations were added to
            /// the payload definition; id is the datum id given there.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public payloadWeightRecord[] vars;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct payloadWeightRecord
        {
            public uint id;
            public double weight;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct variablePayloadNameDataStruct
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public payloadNameRecord[] vars;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct payloadNameRecord
        {
            public uint id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string name;
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct variableWeightDataStruct
        {
            public uint currency;

            // Fuel weight
            public double fuel_tank_center_quantity;
            public double fuel_tank_center2_quantity;
            public double fuel_tank_center3_quantity;
            public double fuel_tank_external1_quantity;
            public double fuel_tank_external2_quantity;
            public double fuel_tank_left_aux_quantity;
            public double fuel_tank_left_main_quantity;
            public double fuel_tank_left_tip_quantity;
            public double fuel_tank_right_aux_quantity;
            public double fuel_tank_right_main_quantity;
            public double fuel_tank_right_tip_quantity;

            //Unused //Passengers
            public double pilot;
            public double pilot1;
            public double pilot2;
            public double pilot3;
            public double pilot4;
            public double pilot5;
            public double pilot6;
            public double pilot7;
            public double pilot8;
            public double pilot9;
            public double pilot10;
            public double pilot11;
            public double pilot12;
            public double pilot13;
            public double pilot14;
            public double pilot15;
            public double pilot16;
            public double pilot17;
            public double pilot18;
            public double pilot19;
            public double pilot20;
            public double pilot21;
            public double pilot22;
            public double pilot23;
            public double pilot24;
            public double pilot25;
            public double pilot26;
            public double pilot27;
            public double pilot28;
            public double pilot29;
            public double pilot30;
            public double pilot31;
            public double pilot32;

            //Unused //Cargo
            public double cargo0;
            public double cargo1;
            public double cargo2;
            public double cargo3;


            //Total Weight
            public double total_weight;

            //Center of gravity
            public double cg_aft_limit;
            public double cg_aft_limit_landing;
            public double cg_aft_limit_ramp;
            public double cg_aft_limit_takeoff;
            public double cg_fwd_limit;
            public double cg_fwd_limit_landing;
            public double cg_fwd_limit_ramp;
            public double cg_fwd_limit_takeoff;
            public double center_of_gravity;
            public double empty_weight_pitch_moi;
            public double empty_weight_roll_moi;
            public double empty_weight_yaw_moi;
            public double reference_datum_position;
            public double total_weight_pitch_moi;
            public double total_weight_roll_moi;
            public double total_weight_yaw_moi;

            //Variable payload (unused)
            public double mac_center_of_gravity;

            //Not implement (available for the user)
            public double empty_weight_x;
            public double empty_weight_y;
            public double empty_weight_z;
            public double external_load_aircraft_lat;
            public double external_load_aircraft_long;
            public double external_load_aircraft_vert;
            public double external_load_active;
            public double external_load_cargo_bay_capacity;
            public double external_load_num_cargo_bay;
            public double external_load_pylon;
            public double external_load_pylon_1;
            public double external_load_pylon_2;
            public double external_load_pylon_3;
            public double external_load_pylon_4;
            public double external_load_pylon_5;
            public double external_load_pylon_6;
            public double external_load_trim_tanks_capacity;
            public double external_load_trim_tanks_num;
            public double mac_le;
            public double mac_length;
            public double payload_addl_z;
            public double total_weight_x;
            public double total_weight_y;
            public double total_weight_z;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct altitudeStruct
        {
            public double altitude;
            public double altitudeRadio;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct setPositionStruct
        {
            public double latitude;
            public double longitude;
            public double altitude;
            public double pitch;
            public double bank;
            public double heading;
            public double speed;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct objectDataStruct
        {
            public double staticCgToGround;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct slungDataStruct
        {
            public long isAttachedToSling;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct exitStruct
        {
            public double exitOpen_0;
            public double exitOpen_1;
            public double exitOpen_2;
            public double exitOpen_3;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct initObjectStruct
        {
            public long combustion;
            public long flapsHandleIndex;
            public long gearHandlePosition;
        };

        #endregion helper_Structures

        public bool SimPaused = false;
        public bool reloadArmed = false;
        public bool SimLoading = false;

        #region Constructor
        private static MainDialog instance = null;

        private MainDialog()
        {
            InitializeComponent();
            myToolTip = new ToolTip();
            myKmlHandler = new KmlHandler();
            lblTop.Text = "Where are my aircraft? DEMO (" + Definitions.Instance.version + Definitions.configDirSuffix + ") © Bluefield Software";
            limiterTimer = new System.Windows.Forms.Timer();
            // 20 × 60000 ms = 1,200,000 ms, i.e. the demo calls ShutDown twenty minutes after the
            // dialog is built.
            limiterTimer.Interval = 20 * 60000;
            limiterTimer.Tick += limiterTimer_Tick;
            limiterTimer.Start();

            ReloadPositionCombobox();
            // Activate Flight number and deactivate FlightPlan
            cbFlightNumber.Checked = true;
            cbFlightPlan.Checked = false;
            tbFlightNumber.Enabled = true;
            cbActivateTM.Checked = this.profile.TimeMachine;
            cbChangeTime.Checked = this.profile.ChangeTime;
            if (this.profile.ChangeTime) {
                // Changing the time forces local time. rbLocal/rbZulu are set from ZuluTime
                // further down, so Local ends up checked.
                this.profile.ZuluTime = false;
                dtpDate.Value = DateTime.Now;
                dtpTime.Value = DateTime.Now;
                // Filling the pickers with the current time is not a user edit. The flag is
                // cleared after the assignments in case their change handlers set it.
                this.timeValueChanged = false;
                dtpTime.Enabled = true;
                dtpDate.Enabled = true;
            }
            else {
                dtpTime.Enabled = false;
                dtpDate.Enabled = false;
            }

            jgpEncoder = GetEncoder(ImageFormat.Jpeg);
            myEncoder = System.Drawing.Imaging.Encoder.Quality;
            // Quality expects a 64-bit value, so the cast picks the long overload. 100 is the
            // highest JPEG quality.
            EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, (long)100);
            myEncoderParameters.Param[0] = myEncoderParameter;

            setButtons(true, false);
            setLookAtButton(false);

            comboBoxPlaneModels.KeyPress += new KeyPressEventHandler(comboBoxPlaneModels_KeyPress);
            comboBoxPlaneModels.MouseEnter += comboBoxPlaneModels_MouseEnter;
            comboBoxPlaneModels.MouseDown += comboBoxPlaneModels_MouseDown;

            this.Load += FormLoading;
            this.FormClosing += LocalFormClosing;
            this.MouseClick += MainDialog_MouseClick;
            this.Resize += MainDialog_Resize;


            connectionTimer = new Timer();
            connectionTimer.Tick += connectionTimer_Tick;
            connectionTimer.Interval = 15 * 1000;

            movementTimer = new Timer();
            movementTimer.Tick += movementTimer_Tick;
            // 100 ms, so at most ten position updates per second while keys are held.
            movementTimer.Interval = 100;

            slewReleaseTimer.Tick += SlewReleaseTimer_Tick;
            slewReleaseTimer.Interval = 20 * 1000;

            minimizeTimer.Tick += minimizeTimer_Tick;
            // The Windows Forms Timer starts at 100 ms, so += 1000 gives 1100 ms per tick. The
            // 30-tick limit in minimizeTimer_Tick is then about 33 s of inactivity.
            minimizeTimer.Interval += 1000;
            minimizeTimeout = 0;
            if (this.profile.Autominimize) minimizeTimer.Start();

            shutdownTimer.Tick += shutdownTimer_Tick;
            // Also 1100 ms. The shutdown fires on the 11th tick, about 12 s after the timer
            // starts.
            shutdownTimer.Interval += 1000;

            keypressTimer.Tick += KeypressTimer_Tick;
            // 100 + 100 gives a key poll every 200 ms.
            keypressTimer.Interval += 100;

            setWarpButton(false);
            setSaveButton(false);
            setSendFltNumButton(false);
            setWantToFlyButton(true);
            setLookAtButton(false);
            setDestinationsButton(false);
            setInventoryButton(false);
            setGeLiveButton(false);

            pbAutostart.Enabled = false;

            // draggable borderless form
            pnlTop.MouseDown += MainDialog_MouseDown;
            pnlTop.MouseMove += MainDialog_MouseMove;
            pnlTop.MouseUp += MainDialog_MouseUp;
            lblTop.MouseDown += MainDialog_MouseDown;
            lblTop.MouseMove += MainDialog_MouseMove;
            lblTop.MouseUp += MainDialog_MouseUp;

            ibLogBook.MouseEnter += ibLogBook_MouseEnter;
            ibLogBook.MouseLeave += ibLogBook_MouseLeave;
            rbLocal.Checked = !this.profile.ZuluTime;
            rbZulu.Checked = this.profile.ZuluTime;

            // Each flag is inverted before its click handler runs. A handler that toggles the flag
            // therefore ends with the stored value unchanged, while the picture box and related
            // state are updated from it.
            this.profile.Autominimize = !this.profile.Autominimize;
            pbAutoMinimize_Click(null, null);

            this.profile.Autowarp = !this.profile.Autowarp;
            pbAutowarp_Click(null, null);

            this.profile.Autosave = !this.profile.Autosave;
            pbAutosave_Click(null, null);

            this.restoreCombustion = new setCombustionStruct();
            this.restoreCombustion.combustion_1 = 100;
            this.restoreCombustion.combustion_2 = 100;
            this.restoreCombustion.combustion_3 = 100;
            this.restoreCombustion.combustion_4 = 100;
        }

        //***************  SPECIALS FOR DEMO VERSION ***************

        private void limiterTimer_Tick(object sender, EventArgs e)
        {
            ShutDown();
        }

        //**************  ALL TOGETHER NOW ****************

        /// <summary>
        /// Timer based shift key accepter to avoid PixMem drop and additional shift key check to avoid invalid position changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void KeypressTimer_Tick(object sender, EventArgs e)
        {
            // The keyboard hook only enqueues. activeKeys is changed here on the UI thread,
            // through a ConcurrentQueue, instead of from the hook callback.
            while (keyQueue.TryDequeue(out KeyArgs _key))
            {
                if (_key.type == KeyboardMessages.WM_KEYDOWN)
                {
                    if (!activeKeys.Contains(_key.key))
                    {
                        activeKeys.Add(_key.key);
                    }
                }
                else
                {
                    if (activeKeys.Contains(_key.key))
                    {
                        activeKeys.Remove(_key.key);
                        // Releasing a key stops the repeat unless a move is still waiting to be
                        // sent. In that case movementTimer_Tick sends it first. The next press
                        // starts again at stepSize 1.
                        if (movementTimer.Enabled && !movementInProgress)
                        {
                            movementTimer.Stop();
                            stepSize = 1;
                        }
                    }
                }
            }
            // Nothing is sent while no key is held.
            if (activeKeys.Count > 0)
            {
                KeypressCheck();
            }
        }

        public bool AreKeysActive(Keys key1, Keys key2 = Keys.None, Keys key3 = Keys.None)
        {
            // key1 is always required. key2 and key3 count only when given, so
            // AreKeysActive(Keys.A) checks A alone.
            if (!activeKeys.Contains((uint)key1)) return false;
            else if (key2 != Keys.None && !activeKeys.Contains((uint)key2)) return false;
            else if (key3 != Keys.None && !activeKeys.Contains((uint)key3)) return false;

            return true;
        }

        private void KeypressCheck()
        {
            double left = 0, right = 0, up = 0, down = 0, alt = 0;
            bool foundKeyMatch = false;

            // Keys values equal Windows virtual-key codes. The hook reports left and right
            // modifiers separately, so only left Ctrl + left Shift match, not the generic
            // ControlKey/ShiftKey. Opposite directions held together are both passed on.
            if (AreKeysActive(Keys.LControlKey, Keys.LShiftKey, Keys.Left)) { left = stepSize; foundKeyMatch = true; }
            if (AreKeysActive(Keys.LControlKey, Keys.LShiftKey, Keys.Right)) { right = stepSize; foundKeyMatch = true; }
            if (AreKeysActive(Keys.LControlKey, Keys.LShiftKey, Keys.Up)) { up = stepSize; foundKeyMatch = true; }
            if (AreKeysActive(Keys.LControlKey, Keys.LShiftKey, Keys.Down)) { down = stepSize; foundKeyMatch = true; }
            if (AreKeysActive(Keys.LControlKey, Keys.LShiftKey, Keys.Prior)) { alt = stepSize; foundKeyMatch = true; }
            // Checked after Page Up, so holding Page Up and Home together lowers by stepSize.
            if (AreKeysActive(Keys.LControlKey, Keys.LShiftKey, Keys.Home)) { alt = -1 * stepSize; foundKeyMatch = true; }
            if (foundKeyMatch)
            {
                //Request data to get loop active just in case if it stopped
                if (movementCycleRunning == false)
                {
                    // One per-visual-frame position request is started and then left running.
                    // movementCycleTimeout marks the last key activity so the loop can be ended
                    // once keys go idle.
                    movementCycleRunning = true;
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.MOVEMENT_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                }
                //Don't loop indefinitely
                movementCycleTimeout = DateTime.Now;

                // All five components are always passed, with zero for directions not held.
                HandleAircraftPosition(left, right, up, down, alt);
            }
        }

        #endregion Constructor

        #region MainDialog_Listeners


        /// <summary>
        /// Set when the per-frame position request is started, so repeated key presses do not
        /// register it again.
        /// </summary>
        bool movementCycleRunning = false;
        DateTime movementCycleTimeout;

        private void SlewReleaseTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: the timer stops itself and sends SLEW_OFF 20 s after it was started. The
            // null-conditional skips the send if the connection is gone.
            slewReleaseTimer.Stop();
            simconnect?.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.SLEW_OFF, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.DEFAULT);
        }

        private void ibLogBook_MouseLeave(object sender, EventArgs e)
        {
            pbRec.BackColor = Color.Gainsboro;
        }

        private void ibLogBook_MouseEnter(object sender, EventArgs e)
        {
            pbRec.BackColor = Color.Silver;
        }

        private void comboBoxPlaneModels_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                SelectPosition myPositionWindow = SelectPosition.Instance;
                myPositionWindow.Initialize(SelectPosition.ORIGIN.MainDialog);
                myPositionWindow.StartPosition = FormStartPosition.CenterParent;
                myPositionWindow.Show();
            }
        }

        public void SelectAircraft(string guid)
        {
            foreach (ComboItem a in comboBoxPlaneModels.Items)
            {
                if (a.guid.Equals(guid))
                {
                    comboBoxPlaneModels.SelectedItem = a;
                    break;
                }
            }
        }


        private void nudSuppressKey(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            e.SuppressKeyPress = true;
        }

        private void comboBoxPlaneModels_MouseEnter(object sender, EventArgs e)
        {
            // The combo box may be overlapped by other controls in groupBox5 and is raised on
            // hover so it can be clicked.
            this.groupBox5.Controls[this.comboBoxPlaneModels.Name].BringToFront();
        }

        private void MainDialog_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Normal)
            {
                minimizeTimeout = 0;
            }
        }


        private void MainDialog_MouseClick(object sender, MouseEventArgs e)
        {
            minimizeTimeout = 0;
        }

        /// <summary>
        /// minimize application after standby for about a minute, except startup...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void minimizeTimer_Tick(object sender, EventArgs e)
        {
            if (!this.profile.Autominimize)
            {
                minimizeTimeout = 0;
                minimizeTimer.Stop();
                return;
            }

            minimizeTimeout++;
            // The counter is reset by clicks, by restoring the window and by every setButtons
            // call, so only 31 idle ticks in a row minimize.
            if (minimizeTimeout > 30)
            {
                minimizeTimeout = 0;
                WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// A start sequence or user selcetion has requested a shutdown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void shutdownTimer_Tick(object sender, EventArgs e)
        {
            shutdownTimeout++;
            // After ten ticks the next one shuts down. connectionTimer_Tick resets the counter on
            // a successful connection.
            if (shutdownTimeout > 10)
            {
                shutdownTimer.Stop();
                ShutDown();
            }
            else
            {
                if (shutdownTimeout == 0)
                {
                    shutdownTimer.Stop();
                }
            }
        }
        #endregion MainDialog_Listeners

        #region Form_Notification_Handlers

        /// <summary>
        /// Created on first access and reset to null by ShutDown. The constructor is private, so
        /// this is the only way to get the dialog.
        /// </summary>
        public static MainDialog Instance { get { if (instance == null) instance = new MainDialog(); return instance; } }

        private void FormLoading(object sender, EventArgs e)
        {
            // Restore window properties
            Point lastPoint = Properties.Settings.Default.WindowLocation;
            // Same rule on load: the stored location is not applied to a minimized window.
            if (WindowState != FormWindowState.Minimized)
            {
                Location = lastPoint;
            }
            CheckUserAccountName();
            // The hook is started before the handler is attached, so keys in between are not seen.
            KeyboardHook.Start();
            KeyboardHook.OnKeyAction += KeyboardHook_OnKeyAction;
        }

        private void KeyboardHook_OnKeyAction(KeyArgs _args)
        {
            // Keys pass only while movement controls are active or an object is locked. Other
            // keystrokes never reach activeKeys.
            if (movementControlsActive || lockedObject != null) keyQueue.Enqueue(_args);
        }

        /// <summary>
        /// Written from the hook callback and read by KeypressTimer_Tick, hence the thread-safe
        /// queue.
        /// </summary>
        ConcurrentQueue<KeyArgs> keyQueue = new ConcurrentQueue<KeyArgs>();

        /// <summary>
        /// To save WindowsLocation into UserSettings.settings and ask for in-sim saving of flgiht
        /// </summary>
        private void LocalFormClosing(object sender, FormClosingEventArgs e)
        {
            // The first close attempt is always cancelled and the QuitDialog decides. The real
            // close comes through ShutDown, which sets ShutMeDown before calling Close, so this
            // handler then takes the else branch.
            if (!ShutMeDown)
            {
                // no regular exit yet
                e.Cancel = true;

                if (myDBE != null) myDBE.Close();

                // ask the user
                QuitDialog myQuitDialog = new QuitDialog();
                myQuitDialog.StartPosition = FormStartPosition.CenterParent;
                // The form stays half transparent while the dialog is open. DontShutDown restores
                // full opacity when the user stays.
                Opacity = 0.5;
                myQuitDialog.ShowDialog(this);
            }
            else
            {
                // delete keyboardhook
                KeyboardHook.Stop();

                // If still logging (e.g. POSITION request - deal with it!
                ForceLogbookSave();

                // delete older autosaves, if any!
                DirectoryInfo d = new DirectoryInfo(this.profile.simDocumentsPath);
                // Cleanup failures (file locked, folder missing) are swallowed so they never block
                // the exit.
                try
                {
                    FileInfo[] oldFiles = d.GetFiles("WAMA_Autosave_*.flt");
                    oldFiles = oldFiles.OrderBy(f => f.Name).ToArray();
                    // Two files always survive. With two or fewer autosaves the bound is zero or
                    // negative and nothing is deleted.
                    for (int i = 0; i < (oldFiles.Length - 2); i++)
                    {
                        // Length - 4 strips ".flt" (four characters), so "WAMA_Autosave_x.flt"
                        // gives the companion "WAMA_Autosave_x.fssave" and "WAMA_Autosave_x.wx".
                        // The companions are deleted before the .flt itself, so a failure part way
                        // through leaves the .flt to be found again by the pattern on the next
                        // exit.
                        string x = oldFiles[i].FullName.Substring(0, oldFiles[i].FullName.Length - 4) + ".fssave";
                        if (File.Exists(x)) File.Delete(x);
                        x = oldFiles[i].FullName.Substring(0, oldFiles[i].FullName.Length - 4) + ".wx";
                        if (File.Exists(x)) File.Delete(x);
                        oldFiles[i].Delete();
                    }
                }
                catch { }
                // A minimized window reports an off-screen location (-32000), so the position is
                // stored only when it is not minimized.
                if (WindowState != FormWindowState.Minimized)
                {
                    Properties.Settings.Default.WindowLocation = Location;
                    Properties.Settings.Default.Save();
                }
            }
        }

        public void DontShutDown()
        {
            this.Opacity = 1.0;
        }

        public void ShutDown()
        {
            // Timers are stopped before the connection closes so no tick sends data through a
            // connection that is going away.
            keypressTimer.Stop();
            connectionTimer.Stop();
            minimizeTimer.Stop();
            movementTimer.Stop();

            if (simconnect != null)
            {
                closeConnection();
            }

            profile.WriteXML();
            profile.WritePositionDatabase(true);
            // Clearing the singleton makes the next Instance access build a fresh dialog instead
            // of returning this disposed one.
            instance = null;
            // Must be set before Close, or LocalFormClosing cancels the close and shows the
            // QuitDialog again.
            this.ShutMeDown = true;
            this.Close();
            // Closed after Close, whose handler still stores an unfinished flight.
            profile.CloseDatabase();
        }

        #endregion Form_Notification_Handlers

        #region WIN32_Listener
        /// <summary>
        /// wait for simconnect message...
        /// </summary>
        /// <param name="m"></param>

        [HandleProcessCorruptedStateExceptions]
        protected override void DefWndProc(ref Message m)
        {
            try
            {
                if (m.Msg == WM_USER_SIMCONNECT)
                {
                    if (simconnect != null)
                    {
                        simconnect.ReceiveMessage();
                    }
                }
                else
                {
                    base.DefWndProc(ref m);
                }
            }
            catch
            {
                // Any exception thrown while a SimConnect message is dispatched ends up here. The
                // HandleProcessCorruptedStateExceptions attribute lets .NET Framework 4.x deliver
                // even corrupted-state exceptions such as access violations to this catch. They
                // are turned into a synthesized CRASHED event, so every failure takes the same
                // path as a real crash.
                FakeEvent(EVENTS.CRASHED);
            }
        }

        /// <summary>
        /// As the last shutdown because of ALT-F4 was invalid we fake a CRASH EVENT over catching an Exception by Winows Message
        /// </summary>
        /// <param name="ev"></param>
        private void FakeEvent(EVENTS ev)
        {
            // A hand-built receive record carrying only the event id. The handler is called with a
            // null sender and every other field left at its default, so the CRASHED branch must
            // not rely on either.
            SIMCONNECT_RECV_EVENT fake = new SIMCONNECT_RECV_EVENT();
            // The handler gets the id as a plain uint, so this only works while the handler casts
            // uEventID back to EVENTS.
            fake.uEventID = (uint)ev;
            simconnect_OnRecvEvent(null, fake);
        }

        #endregion WIN32_Listener

        #region SimConnect_Handlers

        /// <summary>
        /// Sending the flight number and the flight plan to be loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonSendFltNum_Click(object sender, EventArgs e)
        {
            if (simconnect != null)
            {
                if (cbFlightNumber.Checked && tbFlightNumber.Text != null && tbFlightNumber.Text.Length > 0)
                {
                    // An explicit terminator is added to the string sent to the simulator.
                    // StringStruct holds at most 128 characters, so longer flight numbers are cut
                    // by the marshaler.
                    flightNumber.stringValue = tbFlightNumber.Text + "\0";
                    simconnect.SetDataOnSimObject(DEFINITIONS.FLIGHT_NUMBER, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, flightNumber);
                }

                // Independent of the flight number: each part is sent only if its checkbox is on
                // and its value is not empty.
                if (cbFlightPlan.Checked && flightPlanPath != null && flightPlanPath.Length > 0)
                {
                    LoadFlightPlan(flightPlanPath);
                }
            }
        }

        public void LoadFlightPlan(string filePath)
        {
            // Without a connection a flight plan request is silently ignored.
            if (simconnect == null) return;
            filename.stringValue = filePath;
            simconnect.FlightPlanLoad(filename.stringValue);
        }

        private void movementTimer_Tick(object sender, EventArgs e)
        {
            //sending the desired movement to simconnect
            if (this.lockedObject != null && this.lockedObject.shift is true)
            {
                // The local copy of a shifted object follows the sent latitude, longitude and
                // heading so its stored location matches the simulator. Altitude, pitch and bank
                // are sent but not copied.
                lockedObject.location.Latitude = targetPosition.latitude;
                lockedObject.location.Longitude = targetPosition.longitude;
                lockedObject.location.Heading = targetPosition.heading;
                simconnect.SetDataOnSimObject(DEFINITIONS.MOVE_STRUCT, lockedObject.objectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, targetPosition);
            }
            else
            {
                simconnect.SetDataOnSimObject(DEFINITIONS.MOVE_STRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, targetPosition);
            }
            // Cleared after each send. KeypressTimer_Tick only stops the timer on key release when
            // no move is waiting.
            movementInProgress = false;
        }

        private void connectionTimer_Tick(object sender, EventArgs e)
        {
            if (simconnect == null)
            {
                // The state flags are cleared before each attempt, so a reconnect after the
                // simulator restarts never sees flags left over from the previous session.
                try
                {
                    // reset some states...(Connect, ReConnect, Init)
                    SimulationRunning = false;
                    // ViewReady and SimSystemState are also set back to false here, so they start
                    // unset for the new connection.
                    ViewReady = false;
                    SimSystemState = false;

                    // WM_USER_SIMCONNECT is WM_USER (0x0400) + 2. SimConnect posts it to this
                    // window handle whenever data is waiting, and DefWndProc must check for the
                    // same value. The constructor throws while no simulator is running, which the
                    // catch below counts as a failed attempt.
                    simconnect = new SimConnect("WhereAreMyAircraft", this.Handle, WM_USER_SIMCONNECT, null, 0);
                    // connected! Simconnect has now obtained the handle from MSFS!
                    setButtons(false, true);

                    initDataRequest();
                    userWarped = false;
                    // Once connected, the retry timer stops and keyboard polling starts. Keys
                    // reach the simulator only while a connection exists.
                    connectionTimer.Stop();
                    shutdownTimeout = 0;
                    keypressTimer.Start();
                    Cursor.Current = Cursors.Default;
                }
                catch
                {
                    errorTimeout++;
                }
            }

            // Only failed attempts raise errorTimeout. The first attempt runs at once and later
            // ones every 15 s, so 61 failures is about 60 × 15 s = 15 minutes before giving up.
            if (errorTimeout > 60)
            {
                Cursor.Current = Cursors.Default;
                connectionTimer.Stop();
                MessageBox.Show(
                    "Unable to connect to simulator!" + Environment.NewLine +
                    "Please try again!",
                    "WhereAreMyAircraft",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                closeConnection();
                setButtons(true, false);
            }
        }

        /// <summary>
        /// shall flight number be sent when asked for?
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbFlightNumber_CheckedChanged(object sender, EventArgs e)
        {
            tbFlightNumber.Enabled = cbFlightNumber.Checked;
            tbFlightNumber_TextChanged(null, null);
        }


        /// <summary>
        /// shall a flight plan be sent when asked for?
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbFlightPlan_CheckedChanged(object sender, EventArgs e)
        {
            tbFlightNumber_TextChanged(null, null);
        }

        /// <summary>
        /// user opens file dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonFlightPlan_Click(object sender, EventArgs e)
        {
            // The auto-minimize countdown is paused while the file dialog is open so the window
            // does not minimize behind it.
            minimizeTimer.Stop();
            openFileDialog1.InitialDirectory = profile.simDocumentsPath;
            openFileDialog1.FileName = "";
            openFileDialog1.Filter = "Flightplan files (*.pln)|*.pln";
            openFileDialog1.FilterIndex = 2;
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                FileInfo f = new FileInfo(openFileDialog1.FileName);
                flightPlanPath = (f.FullName);
            }
            minimizeTimer.Start();
        }


        /// <summary>
        /// exits connection with MSFS by pressing exit button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// trying to connect or disconnect to MSFSFS
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonLoad_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            Cursor.Current = Cursors.WaitCursor;
            buttonLoad.Enabled = false;
            errorTimeout = 0;
            connectionTimer.Start();
            // The first attempt runs at once instead of waiting for the first 15 s tick.
            connectionTimer_Tick(null, null);
        }

        /// <summary>
        /// Some events en one hand are to be done by buttons normally, but users may use shortcuts as well.
        /// With each button press, we reset minimize timer
        /// </summary>
        /// <param name="bLoad"></param>
        /// <param name="bSave"></param>
        private void setButtons(bool bLoad, bool bSave)
        {
            // Every button state change counts as activity and restarts the auto-minimize
            // countdown.
            minimizeTimeout = 0;
            buttonLoad.Enabled = bLoad;
            buttonDatabase.Enabled = bSave;
        }

        private void setWarpButton(bool bEnable)
        {
            // The Enabled property is written only on a real change.
            if (buttonWarp.Enabled == bEnable) return;
            buttonWarp.Enabled = bEnable;
        }

        private void setDestinationsButton(bool bEnable)
        {
            if (ibDestinations.Enabled == bEnable) return;
            ibDestinations.Enabled = bEnable;
        }

        private void setInventoryButton(bool bEnable)
        {
            if (ibCargo.Enabled == bEnable) return;
            ibCargo.Enabled = bEnable;
        }

        private void setGeLiveButton(bool bEnable)
        {
            if (iBGeLiveView.Enabled == bEnable) return;
            iBGeLiveView.Enabled = bEnable;
        }


        private void setSaveButton(bool bEnable)
        {
            if (buttonSave.Enabled == bEnable) return;
            buttonSave.Enabled = bEnable;
            // Leave needs both an enabled save button and a default vehicle in the database.
            bLeave.Enabled = bEnable && profile.database.defaultVehicle != null;
        }

        private void setWantToFlyButton(bool bEnable)
        {

            buttonFlyThis.Enabled = true;
            tbFlightNumber_TextChanged(null, null);
        }

        private void setLookAtButton(bool bEnable)
        {
            if (buttonEnter.Enabled == bEnable) return;
            buttonEnter.Enabled = bEnable;
            // Disabling Look At drops the pending position so a stale one cannot be loaded later.
            if (!bEnable) posToLoad = null;
        }

        private void setSendFltNumButton(bool bEnable)
        {
            if (buttonSendFltNum.Enabled == bEnable) return;
            buttonSendFltNum.Enabled = bEnable;
        }
        #endregion SimConnect_Handlers

    }
}
