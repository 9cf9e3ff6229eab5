/*
 * Prepares a SimConnect session in one pass. It attaches handlers for open, quit, system state,
 * object IDs, exceptions, object add/remove, simobject data and event messages, and subscribes to
 * system events. It maps client event IDs to sim events and sorts them into notification groups,
 * binds three key combinations to private input events, and builds the data definitions, each
 * bound to its struct. Everything runs in one try block, so a COMException from any call skips the
 * rest, including the closing flight-plan state request and CreateSimMenu, and is only logged.
 * Replies to later requests that use these definition, event and group IDs come back through the
 * handlers attached here, so those IDs must stay in step with the handlers.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Timers;
using Microsoft.FlightSimulator.SimConnect;
using System.Data.SQLite;
using Newtonsoft.Json;

namespace WhereAreMyAircraft
{
    public partial class MainDialog : Form
    {
        /// <summary>
        /// Works on the existing simconnect field, which must already hold a connected instance;
        /// only COMException is caught, so any other exception thrown here leaves the method.
        /// </summary>
        private void initDataRequest()
        {
            // Cleared before the Pause subscription below, so a new session starts in the unpaused
            // state until a pause notification is handled.
            SimPaused = false;

            // SimConnect reports a failed call as a COMException, and the first one jumps to the
            // catch, so registrations earlier in the list stay in place while every later one is
            // never made.
            try
            {
                // listen to connect and quit msgs
                simconnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(simconnect_OnRecvOpen);
                // Handlers are attached as delegates and run only when incoming messages are
                // dispatched, so attaching them before any request is sent means no reply arrives
                // without a handler.
                simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(simconnect_OnRecvQuit);

                // listen to exceptions
                simconnect.OnRecvSystemState += new SimConnect.RecvSystemStateEventHandler(simconnect_OnRecvSystemState);
                // Assigned-object-ID messages answer AI object creation requests; they carry the
                // new object's ID together with the request ID that created it.
                simconnect.OnRecvAssignedObjectId += new SimConnect.RecvAssignedObjectIdEventHandler(simconnect_OnRecvAssignedObjectId);
                // A bad variable or event name in the calls below does not throw here; SimConnect
                // reports it later as an exception message to this handler, identified by send ID
                // and parameter index, so such errors never reach the catch block.
                simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(simconnect_OnRecvException);
                // ObjectRemoved notifications reach OnRecvEventObjectAddremove, attached just
                // below, with EVENTS.OBJECT_REMOVED as the event ID and the removed object's type.
                simconnect.SubscribeToSystemEvent(EVENTS.OBJECT_REMOVED, "ObjectRemoved");

                // listen to position data
                simconnect.OnRecvEventObjectAddremove += new SimConnect.RecvEventObjectAddremoveEventHandler(simconnect_OnRecvEventObjectAddremove);
                // By-type data answers requests made for all objects of a type within a radius;
                // OnRecvSimobjectData, attached near the end of this method, receives replies to
                // requests for a single object.
                simconnect.OnRecvSimobjectDataBytype += new SimConnect.RecvSimobjectDataBytypeEventHandler(simconnect_OnRecvSimobjectDataBytype);

                // listen to pause notification
                simconnect.SubscribeToSystemEvent(EVENTS.PAUSE, "Pause");

                // listen to flight plan activated / deactivated notification
                simconnect.SubscribeToSystemEvent(EVENTS.FLIGHTPLAN_ENABLED, "FlightPlanActivated");
                // FlightPlanActivated carries the plan's file path and arrives as a filename
                // event, while FlightPlanDeactivated carries no file and arrives through
                // OnRecvEvent.
                simconnect.SubscribeToSystemEvent(EVENTS.FLIGHTPLAN_DISABLED, "FlightPlanDeactivated");

                // Mapping ties a client ID to a named sim event, so sending and notifications both
                // use EVENTS.MINUS; adding the ID to a notification group is what makes the
                // simulator report the event back to this client.
                simconnect.MapClientEventToSimEvent(EVENTS.MINUS, "MINUS");
                // The final false marks the event as not maskable, so this client only watches it
                // and the simulator and other clients still receive it.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.MINUS, false);

                simconnect.MapClientEventToSimEvent(EVENTS.PLUS, "PLUS");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.PLUS, false);

                simconnect.MapClientEventToSimEvent(EVENTS.SIM_RATE, "SIM_RATE");
                // SIM_RATE shares GROUP0 with PLUS and MINUS, so notifications for all three
                // arrive under the same group ID.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.SIM_RATE, false);

                simconnect.MapClientEventToSimEvent(EVENTS.SCREENSHOT, "CAPTURE_SCREENSHOT");
                // CAPTURE_SCREENSHOT is known to the rest of the code only as EVENTS.SCREENSHOT;
                // handlers see the client ID, never the sim event name.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.SCREENSHOT, false);

                simconnect.MapClientEventToSimEvent(EVENTS.GEAR_DOWN, "GEAR_DOWN");
                // GEAR_DOWN and FLAPS_UP go into GROUP2, the group that also holds the ZULU
                // time-setting events further down.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP2, EVENTS.GEAR_DOWN, false);

                simconnect.MapClientEventToSimEvent(EVENTS.FLAPS_UP, "FLAPS_UP");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP2, EVENTS.FLAPS_UP, false);

                // listen to events.
                simconnect.OnRecvEvent += new SimConnect.RecvEventEventHandler(simconnect_OnRecvEvent);

                // listen to filename events.
                simconnect.OnRecvEventFilename += new SimConnect.RecvEventFilenameEventHandler(simconnect_OnRecvEventFilename);
                // AircraftLoaded, FlightLoaded and FlightSaved are filename events and reach
                // OnRecvEventFilename with a file path; the subscriptions after them are plain
                // events delivered through OnRecvEvent.
                simconnect.SubscribeToSystemEvent(EVENTS.AIRCRAFT_LOADED, "AircraftLoaded");
                simconnect.SubscribeToSystemEvent(EVENTS.FLIGHT_LOADED, "FlightLoaded");
                simconnect.SubscribeToSystemEvent(EVENTS.FLIGHT_SAVED, "FlightSaved");
                simconnect.SubscribeToSystemEvent(EVENTS.SIM_START, "SimStart");
                simconnect.SubscribeToSystemEvent(EVENTS.SIM_STOP, "SimStop");
                simconnect.SubscribeToSystemEvent(EVENTS.CRASHED, "Crashed");
                // Sim reports the run state in the event data, 1 when the user's flight is running
                // and 0 when it stops, covering the same change as SimStart and SimStop in one
                // event.
                simconnect.SubscribeToSystemEvent(EVENTS.SIM, "Sim");
                // View notifications carry a value that identifies the new camera view in the
                // event data.
                simconnect.SubscribeToSystemEvent(EVENTS.VIEW, "View");

                // catch window/mouse inputs
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.NOOP, "");
                // These input IDs must be mapped before MapInputEventToClientEvent refers to them
                // below; NOOP is the shared key-up target, so releasing any of the three
                // combinations raises NOOP and not the key-down event again.
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.SHOW_FAV_MENU, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.TOGGLE_MOVEMENT_MODE, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.UNFREEZE_USER, "");

                // has to be the same group ID, for whatever reasons...
                //https://devsupport.flightsimulator.com/t/nofreeze-macro-updated/2101/18
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+F11", INPUT_EVENTS.SHOW_FAV_MENU, 1, INPUT_EVENTS.NOOP, 1, true);
                // For Shift+F11 the key-down raises SHOW_FAV_MENU with value 1 and the key-up
                // raises NOOP with value 1; the final true asks SimConnect to mask the keystroke
                // so clients at lower priority and the simulator's own binding do not receive it.
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.SHOW_FAV_MENU, false);

                // Shift+F12 follows the same pattern, with the key-down raising
                // TOGGLE_MOVEMENT_MODE and the key-up raising NOOP.
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+F12", INPUT_EVENTS.TOGGLE_MOVEMENT_MODE, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.TOGGLE_MOVEMENT_MODE, false);

                // Shift+Ctrl+F likewise raises UNFREEZE_USER; a further combination needs its own
                // INPUT_EVENTS ID mapped above plus this pair of calls, since the group is
                // switched on and given its priority once, below.
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+F", INPUT_EVENTS.UNFREEZE_USER, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.UNFREEZE_USER, false);

                // State 1 switches INPUT_GROUP_0 on so its three key combinations are detected.
                simconnect.SetInputGroupState(INPUT_GROUPS.INPUT_GROUP_0, 1);
                // Highest maskable is the top priority at which masking still applies, so the
                // maskable flag passed to the key mappings takes effect before other clients see
                // the keys.
                simconnect.SetInputGroupPriority(INPUT_GROUPS.INPUT_GROUP_0, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);

                simconnect.MapClientEventToSimEvent(EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, "FREEZE_LATITUDE_LONGITUDE_TOGGLE");
                // GROUP1 gathers the freeze, slew, control-setting, trigger, exit, engine and
                // sling events; mapping them lets the same client ID serve both for sending the
                // event and for recognising its notification.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, false);

                simconnect.MapClientEventToSimEvent(EVENTS.FREEZE_ALTITUDE_TOGGLE, "FREEZE_ALTITUDE_TOGGLE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.FREEZE_ALTITUDE_TOGGLE, false);

                simconnect.MapClientEventToSimEvent(EVENTS.FREEZE_ATTITUDE_TOGGLE, "FREEZE_ATTITUDE_TOGGLE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.FREEZE_ATTITUDE_TOGGLE, false);

                simconnect.MapClientEventToSimEvent(EVENTS.SLEW_ON, "SLEW_ON");
                // SLEW_ON and SLEW_OFF are separate client IDs, so a notification shows which way
                // slew was switched without reading any slew state.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.SLEW_ON, false);

                simconnect.MapClientEventToSimEvent(EVENTS.SLEW_OFF, "SLEW_OFF");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.SLEW_OFF, false);

                simconnect.MapClientEventToSimEvent(EVENTS.AXIS_SLEW_ALT_SET, "AXIS_SLEW_ALT_SET");
                // AXIS_SLEW_ALT_SET, MIXTURE_SET and ELEVATOR_SET take a numeric value in the
                // event data, unlike the freeze toggles above.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.AXIS_SLEW_ALT_SET, false);

                simconnect.MapClientEventToSimEvent(EVENTS.MIXTURE_SET, "MIXTURE_SET");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.MIXTURE_SET, false);

                simconnect.MapClientEventToSimEvent(EVENTS.ELEVATOR_SET, "ELEVATOR_SET");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.ELEVATOR_SET, false);

                simconnect.MapClientEventToSimEvent(EVENTS.ZULU_YEAR_SET, "ZULU_YEAR_SET");
                // Each ZULU setter carries one part of the clock, so a full change of year, day,
                // hour and minute takes four separate events.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP2, EVENTS.ZULU_YEAR_SET, false);

                simconnect.MapClientEventToSimEvent(EVENTS.ZULU_DAY_SET, "ZULU_DAY_SET");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP2, EVENTS.ZULU_DAY_SET, false);

                simconnect.MapClientEventToSimEvent(EVENTS.ZULU_HOURS_SET, "ZULU_HOURS_SET");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP2, EVENTS.ZULU_HOURS_SET, false);

                simconnect.MapClientEventToSimEvent(EVENTS.ZULU_MINUTES_SET, "ZULU_MINUTES_SET");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP2, EVENTS.ZULU_MINUTES_SET, false);

                // TRIGGER_SAVE is bound to the TOGGLE_WATER_BALLAST_VALVE sim event, so when that
                // sim event occurs the handler receives TRIGGER_SAVE; the rest of the code matches
                // only on the client ID.
                simconnect.MapClientEventToSimEvent(EVENTS.TRIGGER_SAVE, "TOGGLE_WATER_BALLAST_VALVE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.TRIGGER_SAVE, false);

                // TRIGGER_FLYNOW and TRIGGER_DEFAULT follow the same pattern, bound to
                // TOGGLE_LAUNCH_BAR_SWITCH and TOW_PLANE_RELEASE.
                simconnect.MapClientEventToSimEvent(EVENTS.TRIGGER_FLYNOW, "TOGGLE_LAUNCH_BAR_SWITCH");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.TRIGGER_FLYNOW, false);

                simconnect.MapClientEventToSimEvent(EVENTS.TRIGGER_DEFAULT, "TOW_PLANE_RELEASE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.TRIGGER_DEFAULT, false);

                simconnect.MapClientEventToSimEvent(EVENTS.TOGGLE_AIRCRAFT_EXIT, "TOGGLE_AIRCRAFT_EXIT");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.TOGGLE_AIRCRAFT_EXIT, false);

                // EVENTS.ENGINE_STOP is bound to ENGINE_AUTO_SHUTDOWN, so sending ENGINE_STOP
                // triggers that sim event.
                simconnect.MapClientEventToSimEvent(EVENTS.ENGINE_STOP, "ENGINE_AUTO_SHUTDOWN");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.ENGINE_STOP, false);

                simconnect.MapClientEventToSimEvent(EVENTS.SLING_PICKUP_RELEASE, "SLING_PICKUP_RELEASE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.SLING_PICKUP_RELEASE, false);

                // PAUSE_ON, the flight-plan display button and SITUATION_RESET join GROUP0
                // alongside the rate and screenshot events.
                simconnect.MapClientEventToSimEvent(EVENTS.PAUSE_ON, "PAUSE_ON");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.PAUSE_ON, false);

                simconnect.MapClientEventToSimEvent(EVENTS.DISPLAY_FLIGHTPLAN, "G1000_PFD_FLIGHTPLAN_BUTTON");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.DISPLAY_FLIGHTPLAN, false);

                simconnect.MapClientEventToSimEvent(EVENTS.SITUATION_RESET, "SITUATION_RESET");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.SITUATION_RESET, false);

                //aircraft position request
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // STRING8 reserves a fixed 8-byte slot, so the next-waypoint ID is cut to that
                // length and the matching struct field must be exactly that size to keep later
                // fields aligned.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GPS WP NEXT ID", null, SIMCONNECT_DATATYPE.STRING8, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Bool values requested as INT64 arrive as 0 or 1 in an 8-byte slot, which the
                // struct holds as a 64-bit integer.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "IS USER SIM", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // The variable names say DEGREES but the unit asked for is radians, so these
                // values arrive in radians: a true heading of 90 degrees reads as about 1.5708,
                // and showing degrees means multiplying by 180/π.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "PLANE PITCH DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "PLANE BANK DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // WING SPAN, STATIC CG TO GROUND, STATIC PITCH and ESTIMATED CRUISE SPEED describe
                // the aircraft model and not its current motion.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "WING SPAN", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "STATIC CG TO GROUND", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "STATIC PITCH", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "ESTIMATED CRUISE SPEED", "Knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "BRAKE PARKING INDICATOR", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "SIM ON GROUND", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "PAYLOAD STATION COUNT", "Number", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // The four SLING OBJECT ATTACHED entries are indexed by sling number 1 to 4, each
                // as its own Bool field.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "SLING OBJECT ATTACHED:1", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "SLING OBJECT ATTACHED:2", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "SLING OBJECT ATTACHED:3", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "SLING OBJECT ATTACHED:4", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Cross-track error is in meters, not in the feet used by the altitudes above.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GPS WP CROSS TRK", "Meters", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // ZULU TIME arrives as INT32 seconds since midnight UTC, so 12:30:00 reads 45000;
                // it is a 4-byte field between 8-byte ones, and the struct must declare a 4-byte
                // int here or every later field is read from the wrong offset.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "VELOCITY WORLD Y", "Feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "VELOCITY BODY X", "Feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Body Z is forward speed in feet per second, so 100 knots arrives as about 168.8.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "VELOCITY BODY Z", "Feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Fuel, total and empty weight all use pounds, so they combine without unit
                // conversion.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "FUEL TOTAL QUANTITY WEIGHT", "Pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "TOTAL WEIGHT", "Pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "EMPTY WEIGHT", "Pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Wind speed is in knots and wind direction in degrees, unlike the attitude angles
                // above, which are in radians.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "AMBIENT WIND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "AMBIENT WIND DIRECTION", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "AMBIENT TEMPERATURE", "celsius", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // AMBIENT PRECIP STATE comes as a bit mask held in an INT64 field.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "AMBIENT PRECIP STATE", "Mask", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "AMBIENT PRECIP STATE", "Mask", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Visibility is in meters and pressure in millibars, both for the weather at the
                // aircraft's position.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "AMBIENT VISIBILITY", "meters", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "BAROMETER PRESSURE", "Millibars", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "ELEVATOR POSITION", "Position", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Throttle, mixture and combustion each cover engines 1 to 4 as Percent requested
                // as INT64, so each value arrives as a whole number; the same twelve entries in
                // the same order make up ENG_COMBUSTION below.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG THROTTLE LEVER POSITION:1", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG THROTTLE LEVER POSITION:2", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG THROTTLE LEVER POSITION:3", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG THROTTLE LEVER POSITION:4", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG MIXTURE LEVER POSITION:1", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG MIXTURE LEVER POSITION:2", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG MIXTURE LEVER POSITION:3", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG MIXTURE LEVER POSITION:4", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG COMBUSTION:1", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG COMBUSTION:2", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG COMBUSTION:3", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "GENERAL ENG COMBUSTION:4", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // NUMBER OF ENGINES gives how many of the four indexed engine slots above belong
                // to this aircraft, and ENGINE TYPE is an enum code held in INT64.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "NUMBER OF ENGINES", "Number", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "ENGINE TYPE", "Enum", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // The simulation rate is requested as an integer, so its struct field is a 64-bit
                // integer and not a double.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POSITIONSTRUCT, "SIMULATION RATE", "Number", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // SimConnect fills acPositionStruct field by field in the order the
                // AddToDataDefinition calls above ran, so adding, removing or reordering any of
                // them needs the same change in the struct, or every later field reads from the
                // wrong offset.
                simconnect.RegisterDataDefineStruct<acPositionStruct>(DEFINITIONS.AC_POSITIONSTRUCT);

                // The AI definition puts AI TRAFFIC STATE and the ATC strings first, so its layout
                // differs from AC_POSITIONSTRUCT and the two structs cannot be swapped even where
                // field names match.
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "AI TRAFFIC STATE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // The ATC strings are STRING64 here but STRING256 in the single-string definitions
                // further down, so the same value sits in differently sized slots in the two
                // structs.
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "ATC AIRLINE", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "ATC ID", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "ATC TYPE", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "ATC FLIGHT NUMBER", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "IS USER SIM", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Heading comes before pitch and bank here, the reverse of AC_POSITIONSTRUCT, so
                // aiPositionStruct must follow this list and not the user aircraft's order.
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "PLANE PITCH DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "PLANE BANK DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "STATIC CG TO GROUND", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "WING SPAN", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "NUMBER OF ENGINES", "Number", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_POSITIONSTRUCT, "ENGINE TYPE", "Enum", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<aiPositionStruct>(DEFINITIONS.AI_POSITIONSTRUCT);

                // A one-field definition, so a request for an object's STATIC CG TO GROUND returns
                // a single double.
                simconnect.AddToDataDefinition(DEFINITIONS.OBJECT_DATA_STRUCT, "STATIC CG TO GROUND", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<objectDataStruct>(DEFINITIONS.OBJECT_DATA_STRUCT);

                // IS ATTACHED TO SLING is read on its own, so an object's sling state can be
                // requested without the full position block.
                simconnect.AddToDataDefinition(DEFINITIONS.SLUNG_DATA_STRUCT, "IS ATTACHED TO SLING", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<slungDataStruct>(DEFINITIONS.SLUNG_DATA_STRUCT);

                // SET_POSITIONSTRUCT repeats MOVE_STRUCT's six position and attitude values in the
                // same order and adds forward body velocity as a seventh.
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITIONSTRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITIONSTRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITIONSTRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITIONSTRUCT, "PLANE PITCH DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITIONSTRUCT, "PLANE BANK DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITIONSTRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITIONSTRUCT, "VELOCITY BODY Z", "Feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<setPositionStruct>(DEFINITIONS.SET_POSITIONSTRUCT);

                // The twelve engine values repeat the AC_POSITIONSTRUCT entries in the same order,
                // so setCombustionStruct can be read or written without the rest of the aircraft
                // block.
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG THROTTLE LEVER POSITION:1", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG THROTTLE LEVER POSITION:2", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG THROTTLE LEVER POSITION:3", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG THROTTLE LEVER POSITION:4", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG MIXTURE LEVER POSITION:1", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG MIXTURE LEVER POSITION:2", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG MIXTURE LEVER POSITION:3", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG MIXTURE LEVER POSITION:4", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG COMBUSTION:1", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG COMBUSTION:2", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG COMBUSTION:3", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ENG_COMBUSTION, "GENERAL ENG COMBUSTION:4", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<setCombustionStruct>(DEFINITIONS.ENG_COMBUSTION);

                // A one-field definition holding only the elevator position, in the Position unit.
                simconnect.AddToDataDefinition(DEFINITIONS.CONTROL_SURFACES, "ELEVATOR POSITION", "Position", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<setElevatorStruct>(DEFINITIONS.CONTROL_SURFACES);

                // The move definition holds position, altitude, attitude and true heading,
                // matching moveStruct field for field.
                simconnect.AddToDataDefinition(DEFINITIONS.MOVE_STRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MOVE_STRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MOVE_STRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MOVE_STRUCT, "PLANE PITCH DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MOVE_STRUCT, "PLANE BANK DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MOVE_STRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<moveStruct>(DEFINITIONS.MOVE_STRUCT);

                // Each ATC string gets its own definition with one STRING256 field, so all three
                // can share StringStruct as registered below.
                simconnect.AddToDataDefinition(DEFINITIONS.FLIGHT_NUMBER, "ATC FLIGHT NUMBER", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.ATC_ID, "ATC ID", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AIRLINE, "ATC AIRLINE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                // All seven time values are INT32, with times as seconds since midnight and days
                // as day of year, so noon on the 32nd day reads LOCAL TIME 43200 and LOCAL DAY OF
                // YEAR 32.
                simconnect.AddToDataDefinition(DEFINITIONS.TIMEDATA, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TIMEDATA, "ZULU DAY OF YEAR", "Number", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TIMEDATA, "ZULU YEAR", "Number", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // TIME ZONE OFFSET is in seconds, so a one-hour zone difference has a magnitude of
                // 3600.
                simconnect.AddToDataDefinition(DEFINITIONS.TIMEDATA, "TIME ZONE OFFSET", "seconds", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TIMEDATA, "LOCAL TIME", "seconds", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TIMEDATA, "LOCAL DAY OF YEAR", "Number", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TIMEDATA, "LOCAL YEAR", "Number", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<timeStruct>(DEFINITIONS.TIMEDATA);

                //exit position request
                simconnect.AddToDataDefinition(DEFINITIONS.EXITSTRUCT, "EXIT OPEN:0", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Exits are indexed from 0, so EXIT OPEN:0 to EXIT OPEN:3 cover four exits, each
                // as a percentage held in a double.
                simconnect.AddToDataDefinition(DEFINITIONS.EXITSTRUCT, "EXIT OPEN:1", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.EXITSTRUCT, "EXIT OPEN:2", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.EXITSTRUCT, "EXIT OPEN:3", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<exitStruct>(DEFINITIONS.EXITSTRUCT);

                //init position request
                simconnect.AddToDataDefinition(DEFINITIONS.INIT_OBJECT, "GENERAL ENG COMBUSTION:1", "Percent", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // INIT_OBJECT groups engine 1 combustion, the flaps handle index and the gear
                // handle state as three INT64 fields.
                simconnect.AddToDataDefinition(DEFINITIONS.INIT_OBJECT, "FLAPS HANDLE INDEX", "Number", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.INIT_OBJECT, "GEAR HANDLE POSITION", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<initObjectStruct>(DEFINITIONS.INIT_OBJECT);

                // These registrations need only follow the AddToDataDefinition calls for the same
                // definition IDs, which run above.
                simconnect.RegisterDataDefineStruct<StringStruct>(DEFINITIONS.FLIGHT_NUMBER);
                simconnect.RegisterDataDefineStruct<StringStruct>(DEFINITIONS.ATC_ID);
                simconnect.RegisterDataDefineStruct<StringStruct>(DEFINITIONS.AIRLINE);

                // Altitude alone in feet, for requests that need only an object's height.
                simconnect.AddToDataDefinition(DEFINITIONS.OBJECT_ALT_DATA, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<altitudeStruct>(DEFINITIONS.OBJECT_ALT_DATA);

                // Only the struct types are bound to these two definition IDs here; no
                // AddToDataDefinition call in this method adds fields to them.
                simconnect.RegisterDataDefineStruct<variablePayloadNameDataStruct>(DEFINITIONS.PAYLOAD_NAME_DATA);
                simconnect.RegisterDataDefineStruct<variablePayloadWeightDataStruct>(DEFINITIONS.PAYLOAD_WEIGHT_DATA);

                // The WAYPOINT data type holds an array of waypoint records describing an AI
                // object's route, not a single value.
                simconnect.AddToDataDefinition(DEFINITIONS.OBJECT_WAYPOINTS, "AI WAYPOINT LIST", "number", SIMCONNECT_DATATYPE.WAYPOINT, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //listen to sim events
                simconnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(simconnect_OnRecvSimobjectData);

                //request data once
                simconnect.RequestSystemState(DATA_REQUESTS.FLIGHTPLAN_ACTIVE, "FlightPlan");

                // The FlightPlan system-state request just above is answered through
                // OnRecvSystemState, tagged with DATA_REQUESTS.FLIGHTPLAN_ACTIVE. CreateSimMenu
                // runs only when every call before it succeeded, because a COMException jumps
                // straight to the catch.
                CreateSimMenu();
            }

            catch (COMException ex)
            {
                // The message is logged and the method returns normally, leaving everything
                // registered before the failure in place; the caller gets no signal that setup
                // stopped partway.
                profile.logIt(ex.Message);
            }
        }
    }
}
