using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;

namespace WhereAreMyAircraft
{
    public partial class MainDialog : Form
    {
        /// <summary>
        /// System events, mapped simulator events, key combinations and menu answers. FakeEvent
        /// calls it with a null sender and only uEventID set.
        /// </summary>
        private void simconnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT recEvent)
        {
            switch ((EVENTS)recEvent.uEventID)
            {
                case EVENTS.SIM:
                    SimulationRunning = recEvent.dwData == 1;
                    // As everywhere the loop restarts: USER_DATA_LOOP stops, INITIALIZE_LOOP brings
                    // the rate back to 1 and then starts USER_DATA_LOOP again.
                    if (SimulationRunning)
                    {
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALIZE_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    }
                    break;
                case EVENTS.VIEW:
                    ViewReady = true;
                    break;
                case EVENTS.PAUSE:
                    SimPaused = recEvent.dwData == 1;
                    break;
                case EVENTS.SIM_STOP:
                    SimulationRunning = false;
                    break;
                case EVENTS.CRASHED:
                    ForceLogbookSave();
                    closeConnection();
                    break;
                case EVENTS.TRIGGER_SAVE:
                    buttonSave_Click(null, null);
                    break;
                case EVENTS.TRIGGER_FLYNOW:
                    buttonEnter_Click(null, null);
                    break;
                case EVENTS.TRIGGER_DEFAULT:
                    SetDefault();
                    break;
                case EVENTS.SCREENSHOT:
                    // The capture is looked for by its time; the search falls back to the next
                    // minute and hour, so those fields are plain numbers.
                    screenShotTimestamps.Add(DateTime.Now.ToString("yyyy-M-d-H-m") + "-*.*");
                    break;
                case EVENTS.SLING_PICKUP_RELEASE:
                    if (slungObject != null)
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_OBJECT_POSITION, DEFINITIONS.SET_POSITIONSTRUCT, slungObject.objectId, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    break;
                case EVENTS.MEN_KEY:
                    MenuClicked((SIMCONNECT_TEXT_RESULT)recEvent.dwData);
                    break;
            }

            switch ((INPUT_EVENTS)recEvent.uEventID)
            {
                case INPUT_EVENTS.SHOW_FAV_MENU:
                    if (currentMenu == null) CreateSimMenu();
                    currentMenu.ShowMenu(simconnect);
                    break;
                case INPUT_EVENTS.TOGGLE_MOVEMENT_MODE:
                    pbMoveOwnAc_Click(null, null);
                    break;
                case INPUT_EVENTS.UNFREEZE_USER:
                    UnFreezeUser();
                    break;
                case INPUT_EVENTS.CAMERA_MOVE_FORWARD:
                    HandleAircraftPosition(0, 0, stepSize, 0, 0);
                    break;
                case INPUT_EVENTS.CAMERA_MOVE_BACKWARD:
                    HandleAircraftPosition(0, 0, 0, stepSize, 0);
                    break;
                case INPUT_EVENTS.CAMERA_MOVE_LEFT:
                    HandleAircraftPosition(stepSize, 0, 0, 0, 0);
                    break;
                case INPUT_EVENTS.CAMERA_MOVE_RIGHT:
                    HandleAircraftPosition(0, stepSize, 0, 0, 0);
                    break;
                case INPUT_EVENTS.CAMERA_PAN_LEFT:
                    HandleAircraftPosition(0, 0, 0, 0, stepSize);
                    break;
                case INPUT_EVENTS.CAMERA_PAN_RIGHT:
                    HandleAircraftPosition(0, 0, 0, 0, -1 * stepSize);
                    break;
            }
            // The simulator reports no key release, so each of its move keys is one step, sent
            // at once; the position loop keeps userPosition fresh for the next one.
            if (recEvent.uEventID >= (uint)INPUT_EVENTS.CAMERA_MOVE_FORWARD && movementTimer.Enabled)
            {
                if (!movementCycleRunning)
                {
                    movementCycleRunning = true;
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.MOVEMENT_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                }
                movementCycleTimeout = DateTime.Now;
                movementTimer_Tick(null, null);
                movementTimer.Stop();
                stepSize = 1;
            }
        }

        /// <summary>
        /// A create has been answered with the simulator's object id: the waiting entry leaves
        /// its queue, which frees its request id, and is followed from now on.
        /// </summary>
        private void simconnect_OnRecvAssignedObjectId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            if (data.dwRequestID == (uint)DATA_REQUESTS.REQUEST_AI_CREATE)
            {
                foreach (Database.AiInTransfer iTrans in initTransferList)
                {
                    if (iTrans.objectId != Definitions.createId) continue;
                    iTrans.objectId = data.dwObjectID;
                    initTransferList.Remove(iTrans);
                    aiTransList.Add(iTrans);
                    return;
                }
                return;
            }

            foreach (StaticAircraft iTraffic in createAiFIFO)
            {
                if ((uint)iTraffic.boundCreateRequest() != data.dwRequestID) continue;
                iTraffic.objectId = data.dwObjectID;
                createAiFIFO.Remove(iTraffic);
                staticAircraft.Add(iTraffic);
                if (iTraffic.freezePosition) SendFreezeToggles(iTraffic.objectId);
                // engines off, gear down, flaps up
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALZIE_OBJECT, DEFINITIONS.INIT_OBJECT, iTraffic.objectId, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                return;
            }

            foreach (StaticObject iObj in createObjectsFIFO)
            {
                if ((uint)iObj.boundCreateRequest() != data.dwRequestID) continue;
                iObj.objectId = data.dwObjectID;
                createObjectsFIFO.Remove(iObj);
                staticObjects[iObj.guid] = iObj;
                if (iObj.freezePosition && !iObj.isFrozen)
                {
                    iObj.isFrozen = true;
                    SendFreezeToggles(iObj.objectId);
                }
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_OBJECT_DATA, DEFINITIONS.OBJECT_DATA_STRUCT, iObj.objectId, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                return;
            }
        }

        private void SendFreezeToggles(uint objectId)
        {
            simconnect.TransmitClientEvent(objectId, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simconnect.TransmitClientEvent(objectId, EVENTS.FREEZE_ATTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simconnect.TransmitClientEvent(objectId, EVENTS.FREEZE_ALTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Builds the in-simulator menu from the saved positions; it is shown with Shift+F11 and
        /// its answers come back as EVENTS.MEN_KEY.
        /// </summary>
        private void CreateSimMenu()
        {
            List<string> entries = new List<string>();
            foreach (Database.AircraftPosition pos in profile.database.positions)
            {
                entries.Add(pos.DisplayStr);
            }
            currentMenu = new SimulatorMenu("Where are my aircraft?", entries, EVENTS.MEN_KEY);
        }

        /// <summary>
        /// Moves the user's aircraft, or the locked object when it is shifted, by the held
        /// directions: up and down go along the heading, left and right across it, all in feet.
        /// The step grows while keys stay held; KeypressTimer_Tick sets it back to 1.
        /// </summary>
        private void HandleAircraftPosition(double left, double right, double up, double down, double alt)
        {
            GeoLocation from = (lockedObject != null && lockedObject.shift) ? lockedObject.location : userPosition;
            if (from == null || simconnect == null) return;

            double heading = GeoCalc.RadiansToDegrees(from.Heading);
            GeoLocation to = from;
            if (up != down)
                to = GeoCalc.FindPointAtDistanceFrom(to, up > down ? heading : heading + 180, Math.Abs(up - down) / Definitions.NmInFeet);
            if (left != right)
                to = GeoCalc.FindPointAtDistanceFrom(to, GeoCalc.Normalize(right > left ? heading + 90 : heading - 90), Math.Abs(right - left) / Definitions.NmInFeet);

            targetPosition.latitude = to.Latitude;
            targetPosition.longitude = to.Longitude;
            targetPosition.altitude = from.Altitude + alt;
            targetPosition.pitch = from.Pitch;
            targetPosition.bank = from.Bank;
            targetPosition.heading = from.Heading;

            stepSize = Math.Min(stepSize * 2, 64);
            movementInProgress = true;
            movementTimer.Start();
        }
    }
}
