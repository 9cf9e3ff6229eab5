/*
 * Runs a small borderless status form that owns a SimConnect connection and loads airport scenery
 * from Microsoft Flight Simulator into the gate database reached through Definitions.Instance.
 * SimConnect posts a window message to this form and DefWndProc pumps it, so SimConnect callbacks
 * and the WinForms timer ticks all run on the UI thread and touch the shared scan fields one at a
 * time. A scan first fills icaos and airports from the airport list and waits on a timer until
 * list packets stop arriving. It then walks the airports by airportIndex, chaining runway, helipad
 * and gate requests from each end-of-data callback. Writes go through gateinfo transactions that
 * are committed in batches and at the end, and events report progress to the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft
{
    public class MsfsSceneryHandler : Form
    {
        // User-defined win32 event
        const int WM_USER_SIMCONNECT = 42235;
        /// <summary>
        /// Shared singleton whose gateinfo store receives every airport, runway and gate read here.
        /// </summary>
        private Definitions profile = Definitions.Instance;
        SimConnect simconnect = null;
        /// <summary>
        /// Airport codes in request order; airportIndex points into this list for the airport
        /// currently being read.
        /// </summary>
        private List<String> icaos = new List<string>( );
        /// <summary>
        /// Keyed by ICAO, so the gate handler can find the airport's reference latitude and
        /// longitude.
        /// </summary>
        private Dictionary<String, AirportInformation> airports = new Dictionary<string, AirportInformation>( );
        /// <summary>
        /// Running number for helipad names, reset to 1 whenever a new airport's runway request is
        /// sent.
        /// </summary>
        private int hpcount = 1;
        /// <summary>
        /// Recreated by each list scan; its Tick handler decides what follows the airport list.
        /// </summary>
        private Timer readTimer;
        // The form will raise this event once startup is complete
        public event EventHandler StartupComplete;
        public delegate void ItemSceneryScanned( String _icao );
        /// <summary>
        /// Raised each time a batch of gates has been committed mid-scan.
        /// </summary>
        public event EventHandler ReportProgress;
        /// <summary>
        /// Raised only by the GetAllAirports path, once the airport list has been committed.
        /// </summary>
        public event EventHandler AirportsCollcted;
        /// <summary>
        /// Carries the ICAO of the airport just finished.
        /// </summary>
        public event ItemSceneryScanned SceneryScanned;

        // Enum s to identify the simconnect opcodes ***************************************************************************************

        enum OPCODE
        {
            ALL,
            RUNWAYS,
            HELIPADS,
            GATES
        }

        public enum DEFINITIONS
        {
            FACILITY_DATA_DEF_AIRPORT_RUNWAY,
            FACILITY_DATA_DEF_AIRPORT_HELIPAD,
            FACILITY_DATA_DEF_AIRPORT_GATE
        }

        public enum DATA_REQUESTS
        {
            NO_REQUEST,
            SCAN_SCENERY,
            GET_RUNWAYS,
            GET_HELIPADS,
            GET_GATES
        }

        /// <summary>
        /// Which facility pass is in flight for the current airport; OnRecvFacilityDataEnd uses it
        /// to pick the next request.
        /// </summary>
        OPCODE currentOpCode = OPCODE.ALL;
        /// <summary>
        /// ALL walks runways, helipads and gates per airport; RUNWAYS stops after the runway pass.
        /// </summary>
        OPCODE requestedOpCode = OPCODE.ALL;

        // *********************************************************************************************************************************


        // Structures to receive the data from MSFS SDK ************************************************************************************

        [Serializable, StructLayout( LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi )]
        public struct runwayStruct
        {
            /// <summary>
            /// Field order and types must match the fields added to the runway and helipad
            /// definitions, and Pack = 1 keeps out padding, so the received bytes map one to one.
            /// </summary>
            public double latitude;
            public double longitude;
            public double altitude;
            public float heading;
            public float length;
            public float width;
        };

        /// <summary>
        /// Fields follow BIAS_X through NUMBER in the gate definition; name and suffix are codes
        /// decoded by GateName.
        /// </summary>
        [Serializable, StructLayout( LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi )]
        public struct gateStruct
        {
            public float biasx;
            public float biasz;
            public float heading;
            public float radius;
            public int name;
            public int suffix;
            public uint number;
        };
        /// <summary>
        /// Gates added since the last commit; the gate handler commits once it reaches 498.
        /// </summary>
        int counter = 0;

        // ********************************************************************************************************************************************

        int airportIndex = 0, airportNumber = 0;
        /// <summary>
        /// earth is a radius in kilometres; m becomes degrees of latitude per metre.
        /// </summary>
        double earth = 6378.137, m = 0;
        // Create a constructor
        public MsfsSceneryHandler( )
        {
            InitializeComponent( );
            // (PI/180) * 6378.137 is about 111.32 km per degree, so m is about 1 / 111.32 / 1000,
            // roughly 8.98e-6 degrees per metre.
            m = 1 / ( ( Math.PI / 180 ) * earth ) / 1000;
            // The connection is opened on Load, so the form must be shown before any scan method
            // runs; simconnect is null until then.
            Load += MsfsSceneryHandler_Load;
            FormClosing += MsfsSceneryHandler_FormClosing;
        }

        // simconnect message loop ****************************************************
        [HandleProcessCorruptedStateExceptions]
        protected override void DefWndProc( ref Message m )
        {
            try
            {
                // The parameter m here is the window message and hides the degrees-per-metre
                // field. ReceiveMessage dispatches queued packets to the OnRecv handlers
                // registered in initDataRequest.
                if( m.Msg == WM_USER_SIMCONNECT )
                {
                    if( simconnect != null )
                        simconnect.ReceiveMessage();
                }
                else
                {
                    base.DefWndProc( ref m );
                }
            }
            catch
            {
                // Any exception from message handling, including corrupted-state ones the
                // attribute lets this catch see, closes the form, and FormClosing then disposes
                // the connection.
                Close( );
            }
        }

        /// <summary>
        /// Releases the SimConnect connection on close; errors from Dispose are swallowed so
        /// closing always completes.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void MsfsSceneryHandler_FormClosing( object sender, FormClosingEventArgs e )
        {
            if( simconnect != null )
            {
                try
                {
                    simconnect.Dispose( );

                }
                catch
                {
                }
            }
        }
        // Simconnect client will send a win32 message when there is
        // a packet to process. ReceiveMessage must be called to
        // trigger the events. This model keeps simconnect processing on the main thread.
        // **********************************************************************************

        private void MsfsSceneryHandler_Load( object sender, EventArgs e )
        {
            try
            {
                // Registers this window's handle and WM_USER_SIMCONNECT, so SimConnect notifies by
                // posting that message to this form.
                simconnect = new SimConnect( "WhereAreMyAircraft", this.Handle, WM_USER_SIMCONNECT, null, 0 );
                // Handlers and facility definitions must exist before any request is sent.
                initDataRequest( );
                StartupComplete?.Invoke( this, EventArgs.Empty );
            }
            catch
            {
                // Construction throws when the connection cannot be made; the form then closes
                // without raising StartupComplete.
                Close( );
            }
        }

        public void StopScanning( )
        {
            // Closing disposes the connection in FormClosing, which ends any request chain in
            // progress.
            Close( );
        }

        /// <summary>
        /// Rereads runways, helipads and gates for one airport; ap must carry its latitude and
        /// longitude, since gate positions are offsets from them.
        /// </summary>
        public void UpdateAirportData( AirportInformation ap )
        {
            icaos.Clear( );
            airports.Clear( );
            requestedOpCode = OPCODE.ALL;
            profile.gateinfo.ClearAirportData( ap.icao );
            counter = 0;
            // airportNumber stays 0: after the gate pass airportIndex becomes 1, 1 < 0 fails, and
            // the end handler commits and reports this airport.
            airportNumber = 0;
            icaos.Add( ap.icao );
            airports.Add( ap.icao, ap );
            airportIndex = 0;
            profile.gateinfo.BeginTransaction( );
            RequestAirportData( );
        }

        /// <summary>
        /// The list must not be empty, since RequestAirportData reads icaos[0]; a repeated ICAO
        /// makes Dictionary.Add throw after earlier airports were already cleared.
        /// </summary>
        public void UpdateAirportDataList( List<AirportInformation> aps )
        {
            icaos.Clear( );
            airports.Clear( );
            airportNumber = 0;
            airportIndex = 0;
            requestedOpCode = OPCODE.ALL;
            foreach( AirportInformation pair in aps )
            {
                profile.gateinfo.ClearAirportData( pair.icao );
                counter = 0;
                airportNumber++;
                icaos.Add( pair.icao );
                airports.Add( pair.icao, pair );
            }
            profile.gateinfo.BeginTransaction( );
            RequestAirportData( );
        }

        /// <summary>
        /// Same setup as UpdateAirportDataList, but the end handler then moves from airport to
        /// airport after each runway pass alone.
        /// </summary>
        public void UpdateAirportRunways( List<AirportInformation> aps )
        {
            icaos.Clear( );
            airports.Clear( );
            airportNumber = 0;
            airportIndex = 0;
            requestedOpCode = OPCODE.RUNWAYS;
            foreach( AirportInformation pair in aps )
            {
                profile.gateinfo.ClearAirportData( pair.icao );
                counter = 0;
                airportNumber++;
                icaos.Add( pair.icao );
                airports.Add( pair.icao, pair );
            }
            profile.gateinfo.BeginTransaction( );
            RequestAirportData( );
        }

        /// <summary>
        /// Loads only the airport list: each list packet restarts the 500 ms timer, so the tick
        /// fires once packets have stopped for half a second.
        /// </summary>
        public void GetAllAirports( )
        {
            readTimer = new Timer( );
            readTimer.Interval = 500;
            readTimer.Tick += GetAirports_Tick;
            profile.gateinfo.ClearGateDatabase( );
            profile.gateinfo.BeginTransaction( );
            icaos.Clear( );
            airports.Clear( );
            airportNumber = 0;
            counter = 0;
            simconnect.RequestFacilitiesList( SIMCONNECT_FACILITY_LIST_TYPE.AIRPORT, DATA_REQUESTS.SCAN_SCENERY );
            readTimer.Start( );
        }
        /// <summary>
        /// Commits the airports added by the list handler and tells the caller the list is
        /// complete.
        /// </summary>
        private void GetAirports_Tick( object sender, EventArgs e )
        {
            readTimer.Stop( );
            profile.gateinfo.CommitTransaction( );
            AirportsCollcted?.Invoke( this, EventArgs.Empty );

        }
        /// <summary>
        /// Full rescan: the gate database is cleared, the airport list is collected, and the 1000
        /// ms quiet-period tick starts the per-airport walk.
        /// </summary>
        public void ScanScenery( )
        {
            readTimer = new Timer( );
            readTimer.Interval = 1000;
            readTimer.Tick += ContinueTimer_Tick;
            profile.gateinfo.ClearGateDatabase( );
            profile.gateinfo.BeginTransaction( );
            icaos.Clear( );
            airports.Clear( );
            airportNumber = 0;
            requestedOpCode = OPCODE.ALL;
            counter = 0;
            simconnect.RequestFacilitiesList( SIMCONNECT_FACILITY_LIST_TYPE.AIRPORT, DATA_REQUESTS.SCAN_SCENERY );
            readTimer.Start( );
        }
        private void ContinueTimer_Tick( object sender, EventArgs e )
        {
            readTimer.Stop( );
            // Starts from the first collected airport; RequestAirportData reads
            // icaos[airportIndex].
            airportIndex = 0;
            RequestAirportData( );
        }

        /// <summary>
        /// Each definition opens the airport, then one child record type, lists its fields, and
        /// closes both; the field order must match the struct registered for that record type.
        /// </summary>
        private void initDataRequest( )
        {
            simconnect.OnRecvAirportList += Simconnect_OnRecvAirportList;
            simconnect.OnRecvFacilityData += Simconnect_OnRecvFacilityData;
            simconnect.OnRecvFacilityDataEnd += Simconnect_OnRecvFacilityDataEnd;
            simconnect.OnRecvException += Simconnect_OnRecvException;

            // Runway definintion
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "OPEN AIRPORT" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "OPEN RUNWAY" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "LATITUDE" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "LONGITUDE" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "ALTITUDE" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "HEADING" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "LENGTH" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "WIDTH" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "CLOSE RUNWAY" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, "CLOSE AIRPORT" );
            simconnect.RegisterFacilityDataDefineStruct<runwayStruct>( SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY );

            // Helipad definintion
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "OPEN AIRPORT" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "OPEN HELIPAD" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "LATITUDE" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "LONGITUDE" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "ALTITUDE" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "HEADING" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "LENGTH" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "WIDTH" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "CLOSE HELIPAD" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, "CLOSE AIRPORT" );
            // Helipads reuse runwayStruct because their listed fields are the same six values in
            // the same order.
            simconnect.RegisterFacilityDataDefineStruct<runwayStruct>( SIMCONNECT_FACILITY_DATA_TYPE.HELIPAD );

            // Gate definintion
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "OPEN AIRPORT" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "OPEN TAXI_PARKING" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "BIAS_X" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "BIAS_Z" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "HEADING" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "RADIUS" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "NAME" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "SUFFIX" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "NUMBER" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "CLOSE TAXI_PARKING" );
            simconnect.AddToFacilityDefinition( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, "CLOSE AIRPORT" );
            simconnect.RegisterFacilityDataDefineStruct<gateStruct>( SIMCONNECT_FACILITY_DATA_TYPE.PARKING );
        }

        /// <summary>
        /// Exceptions are only written to the console; the scan state is left as it was.
        /// </summary>
        private void Simconnect_OnRecvException( SimConnect sender, SIMCONNECT_RECV_EXCEPTION data )
        {
            Console.WriteLine( "Got exception: " + data.dwException );
        }

        /// <summary>
        /// Advances the per-airport state machine each time SimConnect signals the end of a
        /// facility request: runways, then helipads, then gates, then the next airport.
        /// </summary>
        private void Simconnect_OnRecvFacilityDataEnd( SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA_END data )
        {
            if( currentOpCode == OPCODE.RUNWAYS )
            {
                // Runway-only mode reports each airport as its runways finish and requests the
                // next airport's runways directly.
                if( requestedOpCode == OPCODE.RUNWAYS )
                {
                    if( SceneryScanned != null )
                        SceneryScanned( icaos[airportIndex] );

                    airportIndex++;
                    if( airportIndex < airportNumber )
                    {
                        hpcount = 1;
                        simconnect.RequestFacilityData( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, DATA_REQUESTS.GET_RUNWAYS, icaos[airportIndex] );
                    }
                    else
                    {
                        profile.gateinfo.CommitTransaction( );
                    }

                }
                else
                {
                    // Same airport, next pass; airportIndex does not move until the gate pass
                    // ends.
                    currentOpCode = OPCODE.HELIPADS;
                    simconnect.RequestFacilityData( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_HELIPAD, DATA_REQUESTS.GET_HELIPADS, icaos[airportIndex] );
                }
            }
            else if( currentOpCode == OPCODE.HELIPADS )
            {
                currentOpCode = OPCODE.GATES;
                simconnect.RequestFacilityData( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_GATE, DATA_REQUESTS.GET_GATES, icaos[airportIndex] );
            }
            else if( currentOpCode == OPCODE.GATES )
            {
                // In full mode SceneryScanned fires only once, after the last airport's gates.
                airportIndex++;
                if( airportIndex < airportNumber )
                {
                    RequestAirportData( );
                }
                else
                {
                    profile.gateinfo.CommitTransaction( );
                    if( SceneryScanned != null )
                        SceneryScanned( icaos[airportIndex - 1] );
                }
            }
        }

        private void Simconnect_OnRecvFacilityData( SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data )
        {
            // The three passes are told apart by the request id given to RequestFacilityData.
            if( data.UserRequestId == ( uint )DATA_REQUESTS.GET_RUNWAYS ) // Process the runway data
            {
                // Records with Type 0 are the enclosing airport record from OPEN AIRPORT, which
                // the registered struct does not describe, so they are skipped.
                if( data.Type != 0 )
                {
                    runwayStruct rw = ( runwayStruct ) data.Data[0];
                    RunwayInformation r = new RunwayInformation( );
                    r.icao = icaos[airportIndex];
                    r.latitude = rw.latitude;
                    r.longitude = rw.longitude;
                    r.altitude = rw.altitude;
                    r.heading = rw.heading;
                    // Length and width are rounded to whole units before scaling by
                    // Definitions.MetersInFeet.
                    r.length = Math.Round( ( double )rw.length ) * Definitions.MetersInFeet;
                    r.width = Math.Round( ( double )rw.width ) * Definitions.MetersInFeet;
                    // Runway id is heading/10 rounded, without a leading zero: 273.4 gives "27",
                    // 93 gives "9" and 3 gives "36". Math.Round rounds halves to even, so 45
                    // gives "4".
                    r.rwid = ( ( ( int )Math.Round( ( double )( rw.heading / 10.0f ) ) + 35 ) % 36 + 1 ).ToString( );
                    profile.gateinfo.AddRunway( r );
                }
            }
            else if( data.UserRequestId == ( uint )DATA_REQUESTS.GET_HELIPADS ) // Process the helipad data
            {
                if( data.Type != 0 )
                {
                    runwayStruct rw = ( runwayStruct ) data.Data[0];
                    GateInformation g = new GateInformation( );
                    // Helipads are stored as gates named Helipad 1, Helipad 2 and so on per
                    // airport.
                    g.guid = Guid.NewGuid( ).ToString( ).ToUpper( );
                    g.latitude = rw.latitude;
                    g.longitude = rw.longitude;
                    g.heading = GeoCalc.DegreesToRadians( rw.heading );
                    g.airport = icaos[airportIndex];
                    g.name = "Helipad " + hpcount++;
                    profile.gateinfo.AddGate( g );
                }
            }
            else if( data.UserRequestId == ( uint )DATA_REQUESTS.GET_GATES ) // Process the gate data
            {

                if( data.Type != 0 )
                {
                    gateStruct st = ( gateStruct ) data.Data[0];
                    // Gate positions are relative to the airport's reference point from the
                    // airport list or the caller.
                    AirportInformation ap = airports[icaos[airportIndex]];
                    GateInformation g = new GateInformation( );
                    g.guid = Guid.NewGuid( ).ToString( ).ToUpper( );
                    // BIAS_Z is metres north: 100 gives about 100 * 8.98e-6 = 0.000898 degrees of
                    // latitude.
                    g.latitude = ap.latitude +( ( st.biasz ) * m );
                    // East offset is widened by 1/cos(latitude), using the already-shifted gate
                    // latitude: at 60 degrees, 100 m east is about 0.0018 degrees.
                    g.longitude = ap.longitude +( ( ( st.biasx ) * m ) / Math.Cos( g.latitude * ( Math.PI / 180 ) ) );
                    g.heading = GeoCalc.DegreesToRadians( st.heading );
                    g.airport = icaos[airportIndex];
                    // With name 10, number 12 and suffix 0 this gives "GATE 12 " with a trailing
                    // space.
                    g.name = GateName( st.name ) + " " + st.number + " " + GateName( st.suffix );
                    profile.gateinfo.AddGate( g );
                    counter++;
                    // Committing every 498 gates keeps each transaction bounded and gives the
                    // caller a progress tick; the new transaction continues the scan.
                    if( counter >= 498 )
                    {
                        counter = 0;
                        profile.gateinfo.CommitTransaction( );
                        ReportProgress?.Invoke( this, EventArgs.Empty );
                        profile.gateinfo.BeginTransaction( );
                    }

                }
            }
        }

        /// <summary>
        /// Stopping and restarting the timer on each packet keeps its tick from firing until the
        /// list has stopped arriving for one interval.
        /// </summary>
        private void Simconnect_OnRecvAirportList( SimConnect sender, SIMCONNECT_RECV_AIRPORT_LIST data )
        {
            readTimer.Stop( );
            foreach( SIMCONNECT_DATA_FACILITY_AIRPORT d in data.rgData )
            {
                AirportInformation ap = new AirportInformation( );
                ap.icao = d.Icao;
                ap.latitude = d.Latitude;
                ap.longitude = d.Longitude;
                icaos.Add( d.Icao );
                // Dictionary.Add throws if an ICAO arrives twice.
                airports.Add( d.Icao, ap );
                profile.gateinfo.AddAirport( ap );
                airportNumber++;
            }
            readTimer.Start( );
        }
        /// <summary>
        /// Starts the chain for icaos[airportIndex] with the runway pass; the end handler sends the
        /// remaining requests.
        /// </summary>
        private void RequestAirportData( )
        {
            currentOpCode = OPCODE.RUNWAYS;
            hpcount = 1;
            simconnect.RequestFacilityData( DEFINITIONS.FACILITY_DATA_DEF_AIRPORT_RUNWAY, DATA_REQUESTS.GET_RUNWAYS, icaos[airportIndex] );
        }
        /// <summary>
        /// Builds the borderless, topmost 400 by 128 status window with a header panel, icon and
        /// wait message.
        /// </summary>
        private void InitializeComponent( )
        {
            label1 = new System.Windows.Forms.Label( );
            pnlTop = new System.Windows.Forms.Panel( );
            lblClose = new System.Windows.Forms.Label( );
            lblTop = new System.Windows.Forms.Label( );
            pictureBox1 = new System.Windows.Forms.PictureBox( );
            pnlTop.SuspendLayout( );
            ( ( System.ComponentModel.ISupportInitialize )( pictureBox1 ) ).BeginInit( );
            SuspendLayout( );
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            label1.Location = new System.Drawing.Point( 36, 75 );
            label1.Margin = new System.Windows.Forms.Padding( 4, 0, 4, 0 );
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size( 220, 20 );
            label1.TabIndex = 27;
            label1.Text = "Accessing MSFS scenery API";
            // 
            // pnlTop
            // 
            pnlTop.BackColor = System.Drawing.Color.White;
            pnlTop.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            pnlTop.Controls.Add( lblClose );
            pnlTop.Controls.Add( lblTop );
            pnlTop.Controls.Add( pictureBox1 );
            pnlTop.Location = new System.Drawing.Point( 0, 0 );
            pnlTop.Margin = new System.Windows.Forms.Padding( 4, 5, 4, 5 );
            pnlTop.Name = "pnlTop";
            pnlTop.Size = new System.Drawing.Size( 400, 50 );
            pnlTop.TabIndex = 28;
            // 
            // lblClose
            // 
            lblClose.AutoSize = true;
            lblClose.Font = new System.Drawing.Font( "Consolas", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            lblClose.ForeColor = System.Drawing.Color.FromArgb( ( ( int )( ( ( byte )( 255 ) ) ) ), ( ( int )( ( ( byte )( 90 ) ) ) ), ( ( int )( ( ( byte )( 0 ) ) ) ) );
            lblClose.Location = new System.Drawing.Point( 648, 6 );
            lblClose.Margin = new System.Windows.Forms.Padding( 4, 0, 4, 0 );
            lblClose.Name = "lblClose";
            lblClose.Size = new System.Drawing.Size( 18, 19 );
            lblClose.TabIndex = 2;
            lblClose.Text = "X";
            // 
            // lblTop
            // 
            lblTop.AutoSize = true;
            lblTop.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            lblTop.Location = new System.Drawing.Point( 64, 9 );
            lblTop.Margin = new System.Windows.Forms.Padding( 4, 0, 4, 0 );
            lblTop.Name = "lblTop";
            lblTop.Size = new System.Drawing.Size( 77, 16 );
            lblTop.TabIndex = 1;
            lblTop.Text = "Please wait";
            // 
            // pictureBox1
            // 
            pictureBox1.Image = Properties.Resources.wamaicon;
            pictureBox1.Location = new System.Drawing.Point( 8, 0 );
            pictureBox1.Margin = new System.Windows.Forms.Padding( 4, 5, 4, 5 );
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size( 40, 42 );
            pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            // 
            // MsfsSceneryHandler
            // 
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            ClientSize = new System.Drawing.Size( 400, 128 );
            Controls.Add( label1 );
            Controls.Add( pnlTop );
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "MsfsSceneryHandler";
            Text = "MsfsSceneryHandler";
            TopMost = true;
            pnlTop.ResumeLayout( false );
            pnlTop.PerformLayout( );
            ( ( System.ComponentModel.ISupportInitialize )( pictureBox1 ) ).EndInit( );
            ResumeLayout( false );
            PerformLayout( );

        }

        /// <summary>
        /// Maps a parking name or suffix code to text; codes 0 to 11 are fixed names.
        /// </summary>
        public string GateName( int name ) // Gate names
        {
            switch( name )
            {
                case 0:
                    return "";
                case 1:
                    return "PARKING";
                case 2:
                    return "N_PARKING";
                case 3:
                    return "NE_PARKING";
                case 4:
                    return "E_PARKING";
                case 5:
                    return "SE_PARKING";
                case 6:
                    return "S_PARKING";
                case 7:
                    return "SW_PARKING";
                case 8:
                    return "W_PARKING";
                case 9:
                    return "NW_PARKING";
                case 10:
                    return "GATE";
                case 11:
                    return "DOCK";
                default:
                    // Larger codes append the character 53 + code, so 12 gives "GATE_A" and 13
                    // gives "GATE_B".
                    return "GATE_" + ( char ) ( 53 + name );
            }
        }

        /// <summary>
        /// Releases the designer container if one exists, then the form itself.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose( );
            }
            base.Dispose( disposing );
        }

        private Label label1;
        private Panel pnlTop;
        private Label lblClose;
        private Label lblTop;
        private PictureBox pictureBox1;
        private System.ComponentModel.IContainer components = null;
    }
}
