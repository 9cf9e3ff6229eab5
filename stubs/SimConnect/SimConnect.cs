// A stand-in for the simulator's client API and for the simulator itself, not the real one.
// One SimConnect is one client connection to the in-process simulated world (World.cs). Calls are
// logged and acted on at once; replies are queued, the window is woken by posting the user
// message, and ReceiveMessage() raises the events on the caller's thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>
    /// Each instance is one client connection to an in-process World. Every request method runs at
    /// once under StandIn.Sync through Do, which logs it with a rising send id and logs failures
    /// instead of throwing them. Answers are queued as Reply objects whose Fire callbacks raise the
    /// matching On* event. Send wakes the window only when no wake-up is pending, by posting the
    /// user message, and ReceiveMessage then drains the queue on the caller's thread. The world
    /// calls back in through Periodic, SimEvent, InputEvent, SystemEvent and SendQuit.
    /// </summary>
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE = 10000000;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);
        public delegate void RecvAssignedObjectIdEventHandler(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
        public delegate void RecvEventObjectAddremoveEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
        public delegate void RecvAirportListEventHandler(SimConnect sender, SIMCONNECT_RECV_AIRPORT_LIST data);
        public delegate void RecvFacilityDataEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data);
        public delegate void RecvFacilityDataEndEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA_END data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSystemStateEventHandler OnRecvSystemState;
        public event RecvAssignedObjectIdEventHandler OnRecvAssignedObjectId;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvEventFilenameEventHandler OnRecvEventFilename;
        public event RecvEventObjectAddremoveEventHandler OnRecvEventObjectAddremove;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;
        public event RecvAirportListEventHandler OnRecvAirportList;
        public event RecvFacilityDataEventHandler OnRecvFacilityData;
        public event RecvFacilityDataEndEventHandler OnRecvFacilityDataEnd;

        class Datum { public string Name, Unit; public SIMCONNECT_DATATYPE Type; public uint Id; }
        class Request { public Enum Req, Def; public uint Obj; public SIMCONNECT_PERIOD Period; public bool Tagged; public long Next; }
        class InputMap { public Enum Group, Down; public string Keys; public uint Value; }
        class Reply { public string Text; public Action Fire; public bool Open; }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] FilenameEvents = { "SimStart", "FlightLoaded", "FlightSaved", "AircraftLoaded", "FlightPlanActivated", "FlightPlanDeactivated" };
        static readonly string[] RunwayFields = { "LATITUDE", "LONGITUDE", "ALTITUDE", "HEADING", "LENGTH", "WIDTH" };
        static readonly string[] ParkingFields = { "BIAS_X", "BIAS_Z", "HEADING", "RADIUS", "NAME", "SUFFIX", "NUMBER" };

        readonly World world;
        readonly IntPtr hWnd;
        readonly uint userMessage;
        readonly List<Reply> queue = new List<Reply>();
        bool posted, disposed, simRateSelected;
        uint sendId;
        readonly Dictionary<uint, List<Datum>> definitions = new Dictionary<uint, List<Datum>>();
        readonly Dictionary<uint, Type> structs = new Dictionary<uint, Type>();
        readonly Dictionary<uint, Request> requests = new Dictionary<uint, Request>();
        readonly List<KeyValuePair<string, Enum>> subscriptions = new List<KeyValuePair<string, Enum>>();
        readonly Dictionary<uint, string> simEvents = new Dictionary<uint, string>();
        readonly Dictionary<uint, Enum> eventNames = new Dictionary<uint, Enum>();
        readonly Dictionary<uint, Enum> groups = new Dictionary<uint, Enum>();
        readonly List<InputMap> inputs = new List<InputMap>();
        readonly HashSet<uint> inputGroupsOn = new HashSet<uint>();
        readonly Dictionary<uint, List<string>> facilityDefinitions = new Dictionary<uint, List<string>>();
        readonly Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type> facilityStructs = new Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type>();

        /// <summary>Connects to the world of SIMCONNECT_WORLD; throws COMException when there is none.</summary>
        public SimConnect(string name, IntPtr hWnd, uint userMessage, WaitHandle eventHandle, uint configIndex)
        {
            lock (StandIn.Sync)
            {
                world = StandIn.Open();
                this.hWnd = hWnd;
                this.userMessage = userMessage;
                In("Open", name, hWnd, userMessage);
                world.Attach(this);
                SIMCONNECT_RECV_OPEN r = new SIMCONNECT_RECV_OPEN { szApplicationName = world.SimName, dwApplicationBuildMajor = world.Build };
                Send("OnRecvOpen " + Fmt(r), () => OnRecvOpen?.Invoke(this, r)).Open = true;
            }
        }

        /// <summary>Raises the events for the replies queued so far, on the caller's thread.</summary>
        public void ReceiveMessage()
        {
            int n;
            lock (StandIn.Sync)
            {
                posted = false;
                n = queue.Count;
            }
            try
            {
                for (int i = 0; i < n; i++)
                {
                    Reply r;
                    lock (StandIn.Sync)
                    {
                        if (queue.Count == 0) return;
                        r = queue[0];
                        queue.RemoveAt(0);
                    }
                    StandIn.Write("-> " + r.Text);
                    r.Fire();
                    if (r.Open)
                        lock (StandIn.Sync)
                        {
                            // the program has seen the open and subscribed: now the current Sim and View states
                            int before = queue.Count;
                            SystemEvent("Sim", world.States["Sim"], "");
                            SystemEvent("View", world.States["View"], "");
                            List<Reply> states = queue.Skip(before).ToList();
                            queue.RemoveRange(before, states.Count);
                            queue.InsertRange(0, states);
                            n += states.Count;
                        }
                }
            }
            finally
            {
                lock (StandIn.Sync)
                    if (queue.Count > 0 && !posted) Wake();
            }
        }

        public void Dispose() => Do("Dispose", s =>
        {
            if (disposed) return;
            disposed = true;
            queue.Clear();
            requests.Clear();
            world.Detach(this);
        });

        // ---- data definitions and requests ----------------------------------------------------

        public void AddToDataDefinition(Enum def, string name, string unit, SIMCONNECT_DATATYPE type, float epsilon, uint datumId) =>
            Do("AddToDataDefinition", s => Datums(def, true).Add(new Datum { Name = name, Unit = unit, Type = type, Id = datumId }), def, name, unit, type, datumId);

        public void ClearDataDefinition(Enum def) => Do("ClearDataDefinition", s => definitions.Remove(Id(def)), def);

        public void RegisterDataDefineStruct<T>(Enum dwID) => Do("RegisterDataDefineStruct<" + typeof(T).Name + ">", s => structs[Id(dwID)] = typeof(T), dwID);

        /// <summary>
        /// The body is empty, so this registration has no effect in this stub, unlike the managed
        /// SimConnect, which records T for unmarshalling received data of that kind.
        /// </summary>
        public void RegisterStruct<RECV, T>(Enum dwID) => Do("RegisterStruct<" + typeof(RECV).Name + ", " + typeof(T).Name + ">", s => { }, dwID);

        /// <summary>
        /// Only the TAGGED flag is read here. CHANGED, origin, interval and limit are ignored, so
        /// every due period sends the data again. Each period other than SECOND repeats every 50
        /// ticks of world time, whereas the real SimConnect honours those arguments and ties
        /// VISUAL_FRAME and SIM_FRAME to frames.
        /// </summary>
        public void RequestDataOnSimObject(Enum req, Enum def, uint obj, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) =>
            Do("RequestDataOnSimObject", s =>
            {
                requests.Remove(Id(req));
                SimObject o = world.Find(obj);
                if (period == SIMCONNECT_PERIOD.NEVER || Missing(o, s)) return;
                Request r = new Request { Req = req, Def = def, Obj = obj, Period = period, Tagged = flags == SIMCONNECT_DATA_REQUEST_FLAG.TAGGED };
                SendData(r, o, false);
                r.Next = world.Now + (period == SIMCONNECT_PERIOD.SECOND ? world.Second : 50);
                if (period != SIMCONNECT_PERIOD.ONCE) requests[Id(req)] = r;
            }, req, def, obj, period, flags);

        /// <summary>One reply per aircraft (the user's too) within the radius.</summary>
        public void RequestDataOnSimObjectType(Enum req, Enum def, uint radius, SIMCONNECT_SIMOBJECT_TYPE type) =>
            Do("RequestDataOnSimObjectType", s =>
            {
                SimObject u = world.User;
                // The type argument is ignored in this stub: every object whose kind is not
                // "object" is sent. The real call returns only objects of the requested
                // SIMCONNECT_SIMOBJECT_TYPE.
                foreach (SimObject o in world.Objects.Where(o => o.Kind != "object").ToList())
                    if (World.Distance(u.Latitude, u.Longitude, o.Latitude, o.Longitude) <= radius) SendData(new Request { Req = req, Def = def }, o, true);
            }, req, def, radius, type);

        /// <summary>Writes the struct's fields into the object's variables (TAGGED: by the records' datum ids).</summary>
        public void SetDataOnSimObject(Enum def, uint obj, SIMCONNECT_DATA_SET_FLAG flags, object data) =>
            Do("SetDataOnSimObject", s =>
            {
                SimObject o = world.Find(obj);
                if (Missing(o, s)) return;
                List<Datum> ds = Datums(def);
                FieldInfo[] fs = Fields(data.GetType());
                if (flags == SIMCONNECT_DATA_SET_FLAG.TAGGED)
                {
                    Array records = (Array)fs.First(f => f.FieldType.IsArray).GetValue(data);
                    for (int i = 0; i < Math.Min(records.Length, ds.Count); i++)
                    {
                        object rec = records.GetValue(i);
                        FieldInfo[] rf = Fields(rec.GetType());
                        Datum d = ds.FirstOrDefault(x => x.Id == Convert.ToUInt32(rf[0].GetValue(rec)));
                        if (d != null) Write(o, d, rf[1].GetValue(rec), rf[1].FieldType);
                    }
                }
                else
                    for (int i = 0; i < Math.Min(fs.Length, ds.Count); i++) Write(o, ds[i], fs[i].GetValue(data), fs[i].FieldType);
            }, def, obj, flags, data);

        // ---- client events, input events, system events ------------------------------------

        public void MapClientEventToSimEvent(Enum ev, string name) => Do("MapClientEventToSimEvent", s =>
        {
            simEvents[Id(ev)] = name;
            eventNames[Id(ev)] = ev;
        }, ev, name);

        public void AddClientEventToNotificationGroup(Enum group, Enum ev, bool maskable) =>
            Do("AddClientEventToNotificationGroup", s => groups[Id(ev)] = group, group, ev, maskable);

        public void RemoveClientEvent(Enum group, Enum ev) => Do("RemoveClientEvent", s => groups.Remove(Id(ev)), group, ev);

        /// <summary>
        /// The up event and its value are dropped, so releasing the keys sends nothing here, unlike
        /// the real call, which also transmits the up event on release.
        /// </summary>
        public void MapInputEventToClientEvent(Enum group, string keys, Enum down, uint downValue, Enum up, uint upValue, bool maskable) =>
            Do("MapInputEventToClientEvent", s =>
            {
                inputs.Add(new InputMap { Group = group, Keys = keys, Down = down, Value = downValue });
                eventNames[Id(down)] = down;
            }, group, keys, down, downValue, up, upValue, maskable);

        public void RemoveInputEvent(Enum group, string keys) =>
            Do("RemoveInputEvent", s => inputs.RemoveAll(m => Id(m.Group) == Id(group) && SameKeys(m.Keys, keys)), group, keys);

        public void SetInputGroupState(Enum group, uint state) =>
            Do("SetInputGroupState", s => _ = state != 0 ? inputGroupsOn.Add(Id(group)) : inputGroupsOn.Remove(Id(group)), group, state);

        /// <summary>
        /// The body is empty, so the priority is ignored here, whereas the real call sets the input
        /// group's priority.
        /// </summary>
        public void SetInputGroupPriority(Enum group, uint priority) => Do("SetInputGroupPriority", s => { }, group, priority);

        public void SubscribeToSystemEvent(Enum ev, string name) => Do("SubscribeToSystemEvent", s =>
        {
            subscriptions.Add(new KeyValuePair<string, Enum>(name, ev));
            eventNames[Id(ev)] = ev;
        }, ev, name);

        /// <summary>"Sim" answers dwInteger (1 while running), "FlightPlan" and "AircraftLoaded" szString.</summary>
        public void RequestSystemState(Enum req, string state) => Do("RequestSystemState", s =>
        {
            string k = state.ToLowerInvariant();
            SIMCONNECT_RECV_SYSTEM_STATE r = new SIMCONNECT_RECV_SYSTEM_STATE
            {
                dwRequestID = Id(req),
                dwInteger = k == "sim" ? world.States["Sim"] : 0,
                szString = k == "flightplan" ? world.FlightPlan : k == "aircraftloaded" ? world.AircraftLoaded ?? world.User.Title : ""
            };
            Send("OnRecvSystemState " + Fmt(req) + " " + state + " " + Fmt(r), () => OnRecvSystemState?.Invoke(this, r));
        }, req, state);

        /// <summary>Acts on the sim events whose effect the program reads back; all are logged.</summary>
        public void TransmitClientEvent(uint obj, Enum ev, uint data, Enum group, SIMCONNECT_EVENT_FLAG flags) =>
            Do("TransmitClientEvent", s =>
            {
                SimObject o = world.Find(obj);
                if (Missing(o, s)) return;
                simEvents.TryGetValue(Id(ev), out string e);
                e = e?.ToUpperInvariant() ?? "";
                bool rate = simRateSelected;
                simRateSelected = e == "SIM_RATE";
                if ((e == "PLUS" || e == "MINUS") && rate) o.Vars["SIMULATION RATE"] = o.Num("SIMULATION RATE") * (e == "PLUS" ? 2 : 0.5);
                if (e == "PAUSE_ON") world.SystemEvent("Pause", 1, "");
                if (e == "SLEW_ON" || e == "SLEW_OFF") o.Vars["IS SLEW ACTIVE"] = e == "SLEW_ON" ? 1.0 : 0.0;
                if (e.StartsWith("ZULU_") && e.EndsWith("_SET")) world.SetZulu(e.Split('_')[1], data);
                string toggle = e == "TOGGLE_AIRCRAFT_EXIT" ? "EXIT OPEN:" + (data - 1)
                    : e == "FREEZE_LATITUDE_LONGITUDE_TOGGLE" ? "IS LATITUDE LONGITUDE FREEZE ON"
                    : e == "FREEZE_ALTITUDE_TOGGLE" ? "IS ALTITUDE FREEZE ON"
                    : e == "FREEZE_ATTITUDE_TOGGLE" ? "IS ATTITUDE FREEZE ON" : null;
                if (toggle != null) o.Vars[toggle] = o.Num(toggle) != 0 ? 0.0 : e == "TOGGLE_AIRCRAFT_EXIT" ? 100.0 : 1.0;
            }, obj, ev, data, group, flags);

        /// <summary>Logged; a MENU text (items separated by '\0') is the open menu that a script's "menu N" answers.</summary>
        public void Text(SIMCONNECT_TEXT_TYPE type, float seconds, Enum ev, string data) => Do("Text", s =>
        {
            eventNames[Id(ev)] = ev;
            string text = (data ?? "").TrimEnd('\0');
            if (type == SIMCONNECT_TEXT_TYPE.MENU) world.Menu = text.Length == 0 ? ((SimConnect, uint, string)?)null : (this, Id(ev), text.Replace('\0', '|'));
        }, type, seconds, ev, data);

        // ---- flights ----------------------------------------------------------------------------

        public void FlightLoad(string file) => Do("FlightLoad", s =>
        {
            string path = world.Resolve(file);
            world.LoadFlight(path);
            world.SystemEvent("FlightLoaded", 0, path);
        }, file);

        /// <summary>A name without extension gets ".flt".</summary>
        public void FlightSave(string file, string title, string description, uint flags) => Do("FlightSave", s =>
        {
            string path = world.Resolve(file);
            if (System.IO.Path.GetExtension(path).Length == 0) path += ".flt";
            world.SaveFlight(path, title, description);
            world.SystemEvent("FlightSaved", 0, path);
        }, file, title, description, flags);

        /// <summary>
        /// This only raises FlightPlanActivated with the resolved path. No plan is read or stored,
        /// unlike the simulator, which loads the plan.
        /// </summary>
        public void FlightPlanLoad(string file) => Do("FlightPlanLoad", s => world.SystemEvent("FlightPlanActivated", 0, world.Resolve(file)), file);

        // ---- AI objects -----------------------------------------------------------------------

        public void AICreateSimulatedObject(string title, SIMCONNECT_DATA_INITPOSITION pos, Enum req) =>
            Do("AICreateSimulatedObject", s => Create(s, "object", title, null, pos, req, null), title, pos, req);

        public void AICreateNonATCAircraft(string title, string tail, SIMCONNECT_DATA_INITPOSITION pos, Enum req) =>
            Do("AICreateNonATCAircraft", s => Create(s, "aircraft", title, tail, pos, req, null), title, tail, pos, req);

        /// <summary>On a free parking spot of the airport (no object within its radius), else at the airport.</summary>
        public void AICreateParkedATCAircraft(string title, string tail, string icao, Enum req) =>
            Do("AICreateParkedATCAircraft", s =>
            {
                Airport a = world.Airport(icao);
                if (a == null)
                {
                    SendException(31, s);
                    return;
                }
                SIMCONNECT_DATA_INITPOSITION p = new SIMCONNECT_DATA_INITPOSITION { Latitude = a.Lat, Longitude = a.Lon, Altitude = a.Alt * World.FeetPerMeter, OnGround = 1 };
                foreach (double[] spot in a.Parkings)
                {
                    double[] at = World.ParkingPlace(a, spot);
                    if (world.Objects.Any(o => World.Distance(o.Latitude, o.Longitude, at[0], at[1]) < Math.Max(spot[3], 5))) continue;
                    p.Latitude = at[0];
                    p.Longitude = at[1];
                    p.Heading = spot[2];
                    break;
                }
                Create(s, "aircraft", title, tail, p, req, null);
            }, title, tail, icao, req);

        /// <summary>On the plan's route at the given fraction flown, or near the user when the plan does not parse.</summary>
        public void AICreateEnrouteATCAircraft(string title, string tail, int flight, string plan, double progress, bool touchAndGo, Enum req) =>
            Do("AICreateEnrouteATCAircraft", s =>
            {
                SimObject u = world.User;
                double[] at = World.AlongPlan(plan, progress) ?? new[] { u.Latitude + 0.01, u.Longitude, u.Altitude + 1000 };
                Create(s, "aircraft", title, tail, new SIMCONNECT_DATA_INITPOSITION { Latitude = at[0], Longitude = at[1], Altitude = at[2] }, req, plan);
            }, title, tail, flight, plan, progress, touchAndGo, req);

        public void AIRemoveObject(uint obj, Enum req) => Do("AIRemoveObject", s =>
        {
            SimObject o = world.Find(obj);
            if (Missing(o == world.User ? null : o, s)) return;
            world.Objects.Remove(o);
            world.SystemEvent("ObjectRemoved", o.Id, "");
        }, obj, req);

        public void AISetAircraftFlightPlan(uint obj, string plan, Enum req) => Do("AISetAircraftFlightPlan", s =>
        {
            SimObject o = world.Find(obj);
            if (!Missing(o, s)) o.Plan = plan;
        }, obj, plan, req);

        void Create(uint sendId, string kind, string title, string tail, SIMCONNECT_DATA_INITPOSITION p, Enum req, string plan)
        {
            if (!world.Models.Contains(title ?? ""))
            {
                SendException(31, sendId);
                return;
            }
            SimObject o = new SimObject { Id = world.NextId++, Kind = kind, Plan = plan };
            string[] names = { "PLANE LATITUDE", "PLANE LONGITUDE", "PLANE ALTITUDE", "PLANE PITCH DEGREES", "PLANE BANK DEGREES", "PLANE HEADING DEGREES TRUE", "SIM ON GROUND", "AIRSPEED INDICATED", "IS USER SIM" };
            double[] values = { p.Latitude, p.Longitude, p.Altitude, p.Pitch, p.Bank, p.Heading, p.OnGround, p.Airspeed, 0 };
            for (int i = 0; i < names.Length; i++) o.Vars[names[i]] = values[i];
            o.Vars["TITLE"] = title;
            if (tail != null) o.Vars["ATC ID"] = tail;
            world.Objects.Add(o);
            SIMCONNECT_RECV_ASSIGNED_OBJECT_ID r = new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = Id(req), dwObjectID = o.Id };
            Send("OnRecvAssignedObjectId " + Fmt(req) + " " + Fmt(r), () => OnRecvAssignedObjectId?.Invoke(this, r));
        }

        // ---- facilities -------------------------------------------------------------------------

        public void RequestFacilitiesList(SIMCONNECT_FACILITY_LIST_TYPE type, Enum req) => Do("RequestFacilitiesList", s =>
        {
            // The list type is ignored: the answer is always the world's airports in one
            // OnRecvAirportList. The real call answers waypoint, NDB and VOR lists with their own
            // list events.
            SIMCONNECT_RECV_AIRPORT_LIST r = new SIMCONNECT_RECV_AIRPORT_LIST
            {
                dwRequestID = Id(req),
                rgData = world.Airports.Select(a => new SIMCONNECT_DATA_FACILITY_AIRPORT { Icao = a.Icao, Latitude = a.Lat, Longitude = a.Lon, Altitude = a.Alt }).ToArray()
            };
            Send("OnRecvAirportList " + Fmt(req) + " " + string.Join(" ", r.rgData.Select(a => a.Icao)), () => OnRecvAirportList?.Invoke(this, r));
        }, type, req);

        public void AddToFacilityDefinition(Enum def, string field) => Do("AddToFacilityDefinition", s =>
        {
            if (!facilityDefinitions.ContainsKey(Id(def))) facilityDefinitions[Id(def)] = new List<string>();
            facilityDefinitions[Id(def)].Add(field);
        }, def, field);

        public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE type) =>
            Do("RegisterFacilityDataDefineStruct<" + typeof(T).Name + ">", s => facilityStructs[type] = typeof(T), type);

        /// <summary>The airport record (Type AIRPORT), one record per runway/helipad/parking that the definition opens, the end.</summary>
        public void RequestFacilityData(Enum def, Enum req, string icao) => Do("RequestFacilityData", s =>
        {
            Airport a = world.Airport(icao);
            facilityDefinitions.TryGetValue(Id(def), out List<string> fieldList);
            // The AIRPORT record goes out with an empty data array whatever fields the definition
            // asks for. The real call fills it with the requested airport fields.
            if (a != null) Facility(req, SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT, new object[0]);
            string open = null;
            List<string> fields = new List<string>();
            foreach (string f in a == null || fieldList == null ? new List<string>() : fieldList)
            {
                if (f.StartsWith("OPEN ") && f != "OPEN AIRPORT")
                {
                    open = f.Substring(5);
                    fields.Clear();
                }
                else if (open != null && f == "CLOSE " + open)
                {
                    SIMCONNECT_FACILITY_DATA_TYPE t = open == "RUNWAY" ? SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY : open == "HELIPAD" ? SIMCONNECT_FACILITY_DATA_TYPE.HELIPAD : SIMCONNECT_FACILITY_DATA_TYPE.PARKING;
                    string[] names = t == SIMCONNECT_FACILITY_DATA_TYPE.PARKING ? ParkingFields : RunwayFields;
                    List<double[]> rows = t == SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY ? a.Runways : t == SIMCONNECT_FACILITY_DATA_TYPE.HELIPAD ? a.Helipads : a.Parkings;
                    foreach (double[] row in facilityStructs.ContainsKey(t) ? rows : new List<double[]>())
                    {
                        object box = Activator.CreateInstance(facilityStructs[t]);
                        FieldInfo[] tf = Fields(facilityStructs[t]);
                        for (int i = 0; i < Math.Min(tf.Length, fields.Count); i++) Set(tf[i], box, Array.IndexOf(names, fields[i]) >= 0 ? row[Array.IndexOf(names, fields[i])] : 0.0);
                        Facility(req, t, new[] { box });
                    }
                    open = null;
                }
                else if (open != null) fields.Add(f);
            }
            SIMCONNECT_RECV_FACILITY_DATA_END end = new SIMCONNECT_RECV_FACILITY_DATA_END { RequestId = Id(req) };
            Send("OnRecvFacilityDataEnd " + Fmt(req) + (a == null ? " (unknown airport)" : ""), () => OnRecvFacilityDataEnd?.Invoke(this, end));
        }, def, req, icao);

        void Facility(Enum req, SIMCONNECT_FACILITY_DATA_TYPE type, object[] data)
        {
            SIMCONNECT_RECV_FACILITY_DATA r = new SIMCONNECT_RECV_FACILITY_DATA { UserRequestId = Id(req), Type = type, Data = data };
            Send("OnRecvFacilityData " + Fmt(req) + " " + type + " " + Fmt(data), () => OnRecvFacilityData?.Invoke(this, r));
        }

        // ---- sending replies (called with StandIn.Sync held) ------------------------------------

        Reply Send(string text, Action fire)
        {
            Reply r = new Reply { Text = text, Fire = fire };
            if (disposed) return r;
            queue.Add(r);
            if (!posted) Wake();
            return r;
        }

        void Wake()
        {
            posted = true;
            try
            {
                StandIn.Post(hWnd, userMessage);
            }
            catch (Exception e)
            {
                StandIn.Write("!! wake-up failed: " + (e.InnerException ?? e).Message);
            }
        }

        internal void Periodic(long now)
        {
            foreach (Request r in requests.Values.Where(x => x.Next <= now).ToList())
            {
                SimObject o = world.Find(r.Obj);
                if (o == null)
                {
                    requests.Remove(Id(r.Req));
                    continue;
                }
                SendData(r, o, false);
                r.Next = now + (r.Period == SIMCONNECT_PERIOD.SECOND ? world.Second : 50);
            }
        }

        internal void SendEvent(uint ev, uint group, uint data)
        {
            SIMCONNECT_RECV_EVENT r = new SIMCONNECT_RECV_EVENT { uEventID = ev, uGroupID = group, dwData = data };
            Send("OnRecvEvent " + Label(ev) + " " + Fmt(r), () => OnRecvEvent?.Invoke(this, r));
        }

        /// <summary>The simulator quits: OnRecvQuit, then this connection gets nothing more (the program may not dispose it).</summary>
        internal void SendQuit()
        {
            Send("OnRecvQuit", () => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
            requests.Clear();
            world.Detach(this);
        }

        void SendException(uint code, uint sendId)
        {
            SIMCONNECT_RECV_EXCEPTION r = new SIMCONNECT_RECV_EXCEPTION { dwException = code, dwSendID = sendId };
            Send("OnRecvException " + Fmt(r), () => OnRecvException?.Invoke(this, r));
        }

        /// <summary>Delivers a system event to this connection's subscriptions to it.</summary>
        internal void SystemEvent(string name, uint data, string file)
        {
            foreach (var sub in subscriptions.Where(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                uint ev = Id(sub.Value);
                if (FilenameEvents.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    SIMCONNECT_RECV_EVENT_FILENAME r = new SIMCONNECT_RECV_EVENT_FILENAME { uEventID = ev, uGroupID = SIMCONNECT_UNUSED, dwData = data, szFileName = file };
                    Send("OnRecvEventFilename " + sub.Value + " " + Fmt(r), () => OnRecvEventFilename?.Invoke(this, r));
                }
                else if (name.Equals("ObjectRemoved", StringComparison.OrdinalIgnoreCase))
                {
                    SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE r = new SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE { uEventID = ev, uGroupID = SIMCONNECT_UNUSED, dwData = data };
                    Send("OnRecvEventObjectAddremove " + sub.Value + " " + Fmt(r), () => OnRecvEventObjectAddremove?.Invoke(this, r));
                }
                else SendEvent(ev, SIMCONNECT_UNUSED, data);
            }
        }

        /// <summary>A mapped sim event fired in the simulator: to the client events mapped to it that are in a notification group.</summary>
        internal void SimEvent(string simName, uint data)
        {
            foreach (var kv in simEvents.Where(x => x.Value.Equals(simName, StringComparison.OrdinalIgnoreCase)).ToList())
                if (groups.TryGetValue(kv.Key, out Enum g)) SendEvent(kv.Key, Id(g), data);
        }

        /// <summary>A key combination pressed: to the down events mapped to it in input groups that are on.</summary>
        internal void InputEvent(string keys)
        {
            foreach (InputMap m in inputs.Where(x => SameKeys(x.Keys, keys) && inputGroupsOn.Contains(Id(x.Group))).ToList())
                SendEvent(Id(m.Down), groups.TryGetValue(Id(m.Down), out Enum g) ? Id(g) : Id(m.Group), m.Value);
        }

        void SendData(Request r, SimObject o, bool byType)
        {
            if (!structs.TryGetValue(Id(r.Def), out Type t))
            {
                StandIn.Write("!! no struct registered for " + r.Def);
                return;
            }
            List<Datum> ds = Datums(r.Def);
            object box = Activator.CreateInstance(t);
            FieldInfo[] fs = Fields(t);
            if (r.Tagged)
            {
                FieldInfo af = fs.First(f => f.FieldType.IsArray);
                Type et = af.FieldType.GetElementType();
                Array records = Array.CreateInstance(et, ds.Count);
                for (int i = 0; i < ds.Count; i++)
                {
                    object rec = Activator.CreateInstance(et);
                    FieldInfo[] rf = Fields(et);
                    Set(rf[0], rec, (double)ds[i].Id);
                    Set(rf[1], rec, Read(o, ds[i]));
                    records.SetValue(rec, i);
                }
                af.SetValue(box, records);
            }
            else
                for (int i = 0; i < Math.Min(fs.Length, ds.Count); i++) Set(fs[i], box, Read(o, ds[i]));
            SIMCONNECT_RECV_SIMOBJECT_DATA d = byType ? new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE() : new SIMCONNECT_RECV_SIMOBJECT_DATA();
            d.dwRequestID = Id(r.Req);
            d.dwObjectID = o.Id;
            d.dwData = new[] { box };
            if (byType) Send("OnRecvSimobjectDataBytype " + r.Req + " obj=" + o.Id + " " + t.Name, () => OnRecvSimobjectDataBytype?.Invoke(this, (SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE)d));
            else Send("OnRecvSimobjectData " + r.Req + " obj=" + o.Id + " " + t.Name, () => OnRecvSimobjectData?.Invoke(this, d));
        }

        // ---- values: world variables <-> struct fields ---------------------------------------

        /// <summary>The world keeps degrees and feet; a datum in radians or meters is converted.</summary>
        static double Factor(string unit)
        {
            string u = (unit ?? "").ToLowerInvariant();
            return u.StartsWith("radian") ? Math.PI / 180 : u == "meters" || u == "meter" ? 1 / World.FeetPerMeter : 1;
        }

        static object Read(SimObject o, Datum d)
        {
            o.Vars.TryGetValue(d.Name, out object v);
            int max = d.Type == SIMCONNECT_DATATYPE.STRING8 ? 8 : d.Type == SIMCONNECT_DATATYPE.STRING64 ? 64 : d.Type == SIMCONNECT_DATATYPE.STRING256 ? 256 : 0;
            if (v is string s) return max > 0 && s.Length >= max ? s.Substring(0, max - 1) : s;
            return max > 0 && v == null ? "" : (object)(World.ToNum(v) * Factor(d.Unit));
        }

        static void Write(SimObject o, Datum d, object value, Type fieldType)
        {
            if (fieldType == typeof(string))
            {
                string s = (string)value ?? "";
                o.Vars[d.Name] = s.IndexOf('\0') >= 0 ? s.Substring(0, s.IndexOf('\0')) : s;
            }
            else o.Vars[d.Name] = Convert.ToDouble(value, Inv) / Factor(d.Unit);
        }

        static void Set(FieldInfo f, object box, object v)
        {
            object value;
            if (f.FieldType == typeof(string)) value = v is double d ? d.ToString("R", Inv) : (string)v ?? "";
            else
                try
                {
                    double x = World.ToNum(v);
                    value = Convert.ChangeType(f.FieldType == typeof(double) || f.FieldType == typeof(float) ? x : Math.Round(x), f.FieldType, Inv);
                }
                catch (OverflowException)
                {
                    value = Activator.CreateInstance(f.FieldType);
                }
            f.SetValue(box, value);
        }

        // ---- helpers ------------------------------------------------------------------------------

        static uint Id(Enum e) => Convert.ToUInt32(e, Inv);

        static FieldInfo[] Fields(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).ToArray();

        List<Datum> Datums(Enum def, bool add = false)
        {
            if (!definitions.ContainsKey(Id(def)) && add) definitions[Id(def)] = new List<Datum>();
            return definitions.TryGetValue(Id(def), out List<Datum> ds) ? ds : new List<Datum>();
        }

        static bool SameKeys(string a, string b) =>
            new HashSet<string>(a.Split('+').Select(k => k.Trim()), StringComparer.OrdinalIgnoreCase).SetEquals(b.Split('+').Select(k => k.Trim()));

        string Label(uint ev) => eventNames.TryGetValue(ev, out Enum e) ? e.ToString() : ev.ToString();

        /// <summary>One call: under the lock, logged with its send id, then acted on; a failure is logged, not thrown.</summary>
        void Do(string method, Action<uint> act, params object[] args)
        {
            lock (StandIn.Sync)
            {
                uint s = In(method, args);
                try
                {
                    act(s);
                }
                catch (Exception e)
                {
                    StandIn.Write("!! " + method + ": " + e.Message);
                }
            }
        }

        uint In(string method, params object[] args)
        {
            StandIn.Write(("<- " + method + " " + string.Join(" ", args.Select(Fmt))).TrimEnd() + " #" + ++sendId);
            return sendId;
        }

        /// <summary>True (and exception 3, unrecognized id, sent) when there is no such object.</summary>
        bool Missing(SimObject o, uint sendId)
        {
            if (o == null) SendException(3, sendId);
            return o == null;
        }

        static string Fmt(object v)
        {
            switch (v)
            {
                case null: return "null";
                case string s: return "\"" + s.Replace('\0', '|') + "\"";
                case Enum e: return e.ToString();
                case double d: return d.ToString("R", Inv);
                case float f: return f.ToString("R", Inv);
                case Array a: return "[" + string.Join(", ", a.Cast<object>().Select(Fmt)) + "]";
            }
            Type t = v.GetType();
            if (t.IsValueType && !t.IsPrimitive || t.Name.StartsWith("SIMCONNECT_RECV"))
                return "{" + string.Join(", ", Fields(t).Select(f => f.Name + "=" + Fmt(f.GetValue(v)))) + "}";
            return v.ToString();
        }
    }
}
