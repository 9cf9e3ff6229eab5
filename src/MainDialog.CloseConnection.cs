/*
 * Ends the simulator session by stopping the timers, cancelling the recurring position requests,
 * disposing the connection, clearing the aircraft collections and switching the dialog's buttons
 * off.
 */
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO.Compression;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public partial class MainDialog : Form
    {
        private void closeConnection()
        {
            keypressTimer.Stop();
            // a move still being repeated would be sent without a connection
            movementTimer.Stop();
            try
            {
                if (simconnect != null)
                {
                    // ResetWeight runs here because the connection is still open; after Dispose it
                    // could not reach the simulator.
                    ResetWeight();
                    // A period of NEVER cancels the recurring request on this request ID before
                    // the connection is disposed.
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALIZE_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    // The movement request is cancelled only while a movement cycle is running.
                    if (movementCycleRunning) simconnect.RequestDataOnSimObject(DATA_REQUESTS.MOVEMENT_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    simconnect.Dispose();
                    simconnect = null;
                }
            }
            catch
            {
                // If any teardown step throws, the reference is still dropped, so the null check
                // above skips it on the next close.
                simconnect = null;
            }
            // Both collections are cleared whether or not a connection existed.
            createAiFIFO.Clear();
            staticAircraft.Clear();
            setButtons(true, false);
            setLookAtButton(false);
            setSendFltNumButton(false);
            setWantToFlyButton(false);
            setWarpButton(false);
            setSaveButton(false);
            setDestinationsButton(false);
            setInventoryButton(false);
            setGeLiveButton(false);
        }
    }
}
