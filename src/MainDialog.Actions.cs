/*
 * Implements the main form's button, checkbox and menu handlers and the SimConnect requests they
 * trigger: saving and warping positions, loading flights, spawning AI flights, locking static
 * objects, logbook recording, aircraft move hotkeys and a few image helpers. The handlers share
 * form state: the simconnect connection, the profile with its database, the latest userPosition,
 * and the auto-minimize counters. Most handlers first check that simconnect is set and do nothing
 * when it is not. Loading a flight goes LoadFlight → SaveCurrentFlight: the current flight is
 * saved first, and the file to load waits in flightToLoad. Each child window stops minimizeTimer
 * while it is open, and its FormClosed handler resets minimizeTimeout and restarts the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;
using WhereAreMyAircraft.Logbook;
using System.Drawing;
using System.Drawing.Imaging;
using Newtonsoft.Json;

namespace WhereAreMyAircraft
{
    public partial class MainDialog : System.Windows.Forms.Form
    {

        private void pbAutoMinimize_Click(object sender, EventArgs e)
        {
            // A click counts as user activity, so the minimize countdown restarts at zero and
            // shutdownTimeout is set to -1. This happens whichever way the flag is toggled.
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            profile.Autominimize = !profile.Autominimize;
            if (profile.Autominimize)
            {
                pbAutoMinimize.Image = Properties.Resources.WAMA_on;
                minimizeTimeout = 0;
                // Start the timer only after minimizeTimeout is zeroed, so the first tick counts
                // from this click.
                minimizeTimer.Start();
            }
            else
            {
                pbAutoMinimize.Image = Properties.Resources.WAMA_off;
                minimizeTimeout = 0;
                minimizeTimer.Stop();
            }
        }

        private void lbMinimize_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }
        
        public bool SavePossible
        {
            // Mirrors the Save button's enabled state, so callers outside the form get the same
            // answer as the UI.
            get { return buttonSave.Enabled; }
        }

        public void SetDefault()
        {
            // Without a connection there is no reliable userPosition to store, so nothing is
            // saved.
            if (simconnect == null)
            {
                return;
            }

            minimizeTimeout = 0;
            shutdownTimeout = -1;

            // Set before the database write, as the other warp-related actions here do.
            userWarped = true;

            // Stores the current user position as the default in the profile, then writes the
            // position database to disk. The combobox and the in-sim menu are rebuilt afterwards
            // so they list the new default.
            profile.AddDefaultToDataBase(userPosition);
            profile.WritePositionDatabase(false);

            ReloadPositionCombobox();
            CreateSimMenu();

            // The confirmation is modal. It is skipped while minimized so that no hidden dialog
            // blocks the UI thread.
            if (WindowState != FormWindowState.Minimized)
            {
                Helpers.TimedMessage msg = new Helpers.TimedMessage("Default saved", 2);
                msg.StartPosition = FormStartPosition.CenterParent;
                msg.ShowDialog(this);
            }

        }

        private void bLeave_Click(object sender, EventArgs e)
        {
            // Only acts while connected, with a known position and a speed of 1 or less, so the
            // default vehicle is not placed beside a moving aircraft.
            if (simconnect == null || userPosition == null || userPosition.Speed > 1)
            {
                return;
            }

            minimizeTimeout = 0;
            shutdownTimeout = -1;
            userWarped = true;
            
            // Saves the current aircraft's position first, reusing the Save button handler with no
            // sender.
            buttonSave_Click(null, null);
            
            if (profile.database.defaultVehicle != null)
            {
                // Spacing is the sum of both wingspans less 5. Example: wingspans of 40 and 36
                // give 71, which is divided by Definitions.NmInFeet before it is passed as the
                // distance.
                double dist = profile.database.defaultVehicle.wingspan + userPosition.Wingspan - 5;
                // in case of error if defined wingspan is zero , defualt it to 30m
                if (dist <= 0)
                {
                    dist = 30;
                }


                // The new point lies at bearing heading − 0.75 rad from the user. Its heading is
                // that bearing plus π, so the default vehicle faces back toward the user aircraft.
                // Example: user heading 0 gives a bearing of −0.75 rad (about 317°) and a vehicle
                // heading of about 2.39 rad (about 137°).
                GeoLocation warpLocation = GeoCalc.FindPointAtDistanceFrom(userPosition, GeoCalc.RadiansToDegrees(userPosition.Heading - 0.75), dist / Definitions.NmInFeet);
                warpLocation.Heading = userPosition.Heading + (Math.PI - 0.75);

                FileInfo fiFlightToLoad = new FileInfo(profile.database.defaultVehicle.flightFile);
                // The position is written into the default vehicle's flight file itself. Nothing
                // happens when the file does not exist.
                if (fiFlightToLoad.Exists)
                {
                    // A ".flt" extension is handled as the text format. Every other extension is
                    // treated as XML.
                    if (fiFlightToLoad.Extension.ToLower().Equals(".flt"))
                    {
                        SavedSimText df = new SavedSimText(fiFlightToLoad.FullName);
                        df.SetNewPosition(warpLocation);
                    }
                    else
                    {
                        SavedSimXml df = new SavedSimXml(fiFlightToLoad.FullName);
                        df.SetNewPosition(warpLocation);
                    }
                    
                    Cursor.Current = Cursors.WaitCursor;
                    // Spawned models are removed before the new flight is loaded.
                    RemoveAllModels();
                    LoadFlight(profile.database.defaultVehicle.flightFile);

                    if (WindowState != FormWindowState.Minimized)
                    {
                        Helpers.TimedMessage msg = new Helpers.TimedMessage("Loading default", 5);
                        msg.StartPosition = FormStartPosition.CenterParent;
                        msg.ShowDialog(this);
                    }

                }
            }
        }

        /// <summary>
        /// Load a flightfile (bin or xml)
        /// </summary>
        private void LoadFlight(string fileName)
        {
            // determine whether to save the time
            if (profile.ChangeTime && !timeValueChanged)
            {
                // Only when time changing is enabled and the user has not set a time: the pickers
                // are set to now. Their ValueChanged handlers then set timeValueChanged to true,
                // which is why it is cleared again right after.
                dtpDate.Value = DateTime.Now;
                dtpTime.Value = DateTime.Now;
                timeValueChanged = false;
            }

            // Marks that a load is pending and records the file. The actual load is handled once
            // the save requested below has been processed.
            SimLoading = true;
            flightToLoad = fileName;

            SaveCurrentFlight();
        }

        /// <summary>
        /// Save the current flight before another one is loaded
        /// </summary>
        private void SaveCurrentFlight()
        {
            // The current flight is always saved under the fixed name POSFLIGHT_CURRENT in the
            // documents path. A second copy goes to AlternateDataBasePath when that is non-empty.
            String f1 = Path.Combine(profile.wamaDocumentsPath, "POSFLIGHT_CURRENT" + Definitions.flightPlanSuffix);
            simconnect.FlightSave(f1, "Last Flight data", "Saved automatically", 0);

            if (profile.AlternateDataBasePath != null && profile.AlternateDataBasePath.Length > 0)
            {
                f1 = Path.Combine(profile.AlternateDataBasePath, "POSFLIGHT_CURRENT" + Definitions.flightPlanSuffix);
                simconnect.FlightSave(f1, "Last Flight data", "Saved automatically", 0);
            }

            // flightSaveRequests and SavedTypeFIFO each advance once per call, even when two saves
            // were requested above. The SAVE_TO_LOAD entry tags this request as the one that
            // precedes a flight load.
            flightSaveRequests++;

            SavedTypeFIFO.Add(SAVE_TYPE.SAVE_TO_LOAD);
        }

        private void rbLocal_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps profile.ZuluTime equal to the opposite of rbLocal.Checked. It is written only
            // when the two disagree.
            if ((profile.ZuluTime) && rbLocal.Checked == true)
            {
                profile.ZuluTime = false;
            }
            if ((!profile.ZuluTime) && rbLocal.Checked == false)
            {
                profile.ZuluTime = true;
            }
        }

        private void dtpTime_ValueChanged(object sender, EventArgs e)
        {
            TimeSpan t = dtpTime.Value.TimeOfDay;
            // Time in seconds since midnight, with seconds dropped. Example: 14:30 gives 14·3600 +
            // 30·60 = 52200. The same value is used for both zulu time and local time.
            simTime.time = Convert.ToInt32(t.Hours) * 3600 + Convert.ToInt32(t.Minutes) * 60;
            simTime.localTime = Convert.ToInt32(t.Hours) * 3600 + Convert.ToInt32(t.Minutes) * 60;
            timeValueChanged = true;
        }

        private void dtpDate_ValueChanged(object sender, EventArgs e)
        {
            // Year and day-of-year are copied into both the local and the zulu fields of simTime.
            simTime.localYear = dtpDate.Value.Year;
            simTime.localDayOfYear = dtpDate.Value.DayOfYear;
            simTime.year = dtpDate.Value.Year;
            simTime.dayOfYear = dtpDate.Value.DayOfYear;
            timeValueChanged = true;
        }

        private void cbChangeTime_CheckedChanged(object sender, EventArgs e)
        {
            // The date and time pickers can be edited only while time changing is enabled.
            profile.ChangeTime = cbChangeTime.Checked;
            if (profile.ChangeTime)
            {
                dtpTime.Enabled = true;
                dtpDate.Enabled = true;
            }
            else
            {
                dtpTime.Enabled = false;
                dtpDate.Enabled = false;
            }
        }

        public void DeleteStaticObject(string guid)
        {
            StaticObject staticObject;
            // The sim object is removed only for a known guid. The cargoToLoad entry is removed
            // whether or not a static object existed.
            if (staticObjects.TryGetValue(guid, out staticObject))
            {
                simconnect.AIRemoveObject(staticObject.objectId, DATA_REQUESTS.GENERIC_REMOVE);
                staticObjects.Remove(guid);
            }
            if (cargoToLoad.ContainsKey(guid))
                cargoToLoad.Remove(guid);
        }


        public void SetLockedObject(string guid, bool shift)
        {
            StaticObject o;
            // Unknown guids are ignored. Any jumping object is stopped before the new object
            // becomes the locked one.
            if (staticObjects.TryGetValue(guid, out o))
            {
                StopJumpingObject();

                lockedObject = o;
                lockedObject.shift = shift;

                // The freeze events are toggles. Sending them only when isFrozen is false keeps a
                // second lock on the same object from unfreezing it.
                if (!o.isFrozen)
                {
                    o.isFrozen = true;
                    simconnect.TransmitClientEvent(o.objectId, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);      // position
                    simconnect.TransmitClientEvent(o.objectId, EVENTS.FREEZE_ATTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);      // attitude
                    simconnect.TransmitClientEvent(o.objectId, EVENTS.FREEZE_ALTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);      // Alt
                }

                // Starts per-frame position data on the user object once. Later locks only extend
                // the timeout below.
                if (!movementCycleRunning)
                {
                    movementCycleRunning = true;
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.MOVEMENT_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                }

                // Each lock moves the movement-loop deadline 60 minutes ahead of now.
                movementCycleTimeout = DateTime.Now.AddMinutes(60);
            }
        }

        public void ReleaseLockedObject()
        {
            // The object's last location is stored in the database before its model is removed. It
            // is safe to call with no locked object, which only stops the loop and the timer.
            if (lockedObject != null)
            {
                profile.UpdateSceneryInDataBase(Instance.lockedObject.guid, Instance.lockedObject.location);
                RemoveOneModel(lockedObject.guid);
            }
            lockedObject = null;
            if (movementCycleRunning)
            {
                movementCycleRunning = false;
                // PERIOD.NEVER on the same request id cancels the per-frame loop started in
                // SetLockedObject.
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.MOVEMENT_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
            movementTimer.Stop();
        }


        private void comboBoxPlaneModels_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The tooltip shows the full title of the selected model, which the combobox may cut
            // off.
            myToolTip.SetToolTip(comboBoxPlaneModels, ((ComboItem)comboBoxPlaneModels.SelectedItem).title);
        }


        public bool IsAiInTransit(string guid)
        {
            // An aircraft in aiTransList is always in transit. An entry in initTransferList counts
            // only for 5 seconds after it was created.
            foreach (AiInTransfer t in aiTransList)
            {
                if (t.guid.Equals(guid))
                {
                    return true;
                }
            }
            foreach (AiInTransfer t in initTransferList)
            {
                if (t.guid.Equals(guid))
                {
                    long diffTicks = DateTime.Now.Ticks - t.deleteTimer.Ticks;
                    TimeSpan diff = new System.TimeSpan(diffTicks);
                    if (diff.TotalSeconds > 5)
                    {
                        // The stale entry is removed inside the foreach. This is safe only because
                        // the method returns at once, before the enumerator moves on.
                        initTransferList.Remove(t);
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// TAKEOFF and ARRIVAL can be done from POPUP or mass copy tool
        /// </summary>
        /// <param name="fplan"></param>
        public void CreateAiWithFlightplan(AiFlightPlan fplan)
        {
            // create the flight plan file
            fplan.writeTakeoffPlanToFile();

            // Registers the flight in initTransferList with the creation id and the current time.
            // IsAiInTransit then reports it for 5 seconds while the AI aircraft is being created.
            AiInTransfer aitrans = new AiInTransfer();
            aitrans.guid = fplan.guid;
            aitrans.fplan = fplan;
            aitrans.objectId = Definitions.createId;  // this is the objectId that will be used to create the AI aircraft
            aitrans.deleteTimer = DateTime.Now;
            initTransferList.Add(aitrans);

            GeoLocation dloc = new GeoLocation(fplan.dplat, fplan.dplon);
            GeoLocation aloc = new GeoLocation(fplan.aplat, fplan.aplon);

            double distPos2Arr = GeoCalc.distanceFeet(userPosition, aloc);
            double distPos2Dep = GeoCalc.distanceFeet(userPosition, dloc);

            // if user is in the near of departure place
            //     -> just say "departed" and create the AI vehicle at the start of its flight plan
            if (distPos2Dep < 30 * Definitions.NmInFeet)
            {
                if (distPos2Arr < 30 * Definitions.NmInFeet)
                {
                    aitrans.arrived = true;
                }
                else
                {
                    aitrans.arrived = false;
                }
                aitrans.departed = true;
                simconnect.AICreateEnrouteATCAircraft(fplan.aiModel, "Shuttle", 1, fplan.flightPlanFile, 0.0, false, DATA_REQUESTS.REQUEST_AI_CREATE);
            }
            // else  if user is in the near of DESTINATION place
            //     -> just say "arrived" and create the AI vehicle in flight heading to DESTINATION place 50 nm before it
            else
            {
                // Within 30 nm of the arrival only, the aircraft starts 50 nm short of the
                // destination. Example: a 200 nm flight gives (200 − 50) / 200 = 0.75 of the plan.
                // When the user is near neither end, no aircraft is created.
                if (distPos2Arr < 30 * Definitions.NmInFeet)
                {
                    double percent = 0.0;
                    double flightDist = GeoCalc.distanceFeet(dloc, aloc) / Definitions.NmInFeet;
                    if (flightDist > 0)
                    {
                        double inSkip = flightDist - 50.0;
                        percent = inSkip / flightDist;
                    }
                    else
                    {
                        percent = 1.0;
                    }

                    aitrans.arrived = true;
                    aitrans.departed = true;
                    simconnect.AICreateEnrouteATCAircraft(fplan.aiModel, "Shuttle", 1, fplan.flightPlanFile, percent, false, DATA_REQUESTS.REQUEST_AI_CREATE);
                }
            }
        }

        private void ibLogBook_Click(object sender, EventArgs e)
        {
            // Only one logbook window at a time. The minimize timer is paused while the window is
            // open.
            if (myLogBookWindow == null)
            {
                Cursor.Current = Cursors.WaitCursor;
                minimizeTimer.Stop();

                myLogBookWindow = new Logbook.EditLogBook();
                myLogBookWindow.FormClosed += new FormClosedEventHandler(myLogBookWindow_FormClosed);
                myLogBookWindow.StartPosition = FormStartPosition.CenterParent;
                myLogBookWindow.Show();
                Cursor.Current = Cursors.Default;
            }
        }
        
        void myLogBookWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The countdown restarts from zero, and the field is cleared so the logbook can be
            // opened again.
            minimizeTimeout = 0;
            minimizeTimer.Start();
            myLogBookWindow = null;
        }

        public void ForceLogbookSave()
        {
            // only an unfinished entry with a departure is saved; a landed one is stored already
            if (currentLogEntry == null || currentLogEntry.departure == null || currentLogEntry.arrival != null)
            {
                return;
            }

            // The entry is closed at the user's current position and time, with set id 1. Arrival
            // is assigned before the try block, so after a failed save the entry still counts as
            // arrived and later calls return at the guard.
            currentLogEntry.arrival = new LogSet(1, userPosition.Latitude, userPosition.Longitude, userPosition.Altitude, DateTime.Now);
            GeoLocation depLatLon = new GeoLocation(currentLogEntry.departure.latitude, currentLogEntry.departure.longitude);
            GeoLocation arrLatLon = new GeoLocation(currentLogEntry.arrival.latitude, currentLogEntry.arrival.longitude);

            try
            {
                // The departure is renamed to the ICAO code of the closest airport found with a
                // limit of 5.0. Otherwise it keeps its stored location. The arrival location is
                // left empty.
                AirportInformation nearby = profile.gateinfo.GetClosestAirport(depLatLon, 5.0);
                if (nearby != null)
                    currentLogEntry.departure.location = nearby.icao;

                currentLogEntry.arrival.location = "";
                profile.AddEntryToLogbook(currentLogEntry);
            }
            catch (Exception ex)
            {
                // Failures are logged as four lines (label, exception type, message, stack trace)
                // and not rethrown.
                profile.logIt("EVENTS.CRASHED DataBase Error!");
                profile.logIt(ex.GetType().ToString());
                profile.logIt(ex.Message);
                profile.logIt(ex.StackTrace);
            }
        }

        public void PlaybackLandingFromLog(string guid)
        {
        }

        private void cbActivateTM_CheckedChanged(object sender, EventArgs e)
        {
            profile.TimeMachine = cbActivateTM.Checked;

            // Turning off the time machine also ends any active acceleration.
            if (!cbActivateTM.Checked && AccelerationActive)
            {
                AccelerationActive = false;
            }

            if (simconnect != null)
            {
                // stop the user data loop
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                // get user position 
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALIZE_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
        }

        private void FavouriteSelectionMenu()
        {
        }

        private void MenuClicked(SIMCONNECT_TEXT_RESULT result)
        {
            int favLocation = -1;
            switch (result)
            {
                // Entry 1 closes the menu, and entry 2 requests the next page once. Entries 3 to
                // 10 map to favorite indices 0 to 7, for example MENU_SELECT_5 → 2.
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_1:
                    currentMenu = null;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_2:
                    // request the next menu page
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_NEXT_PAGE, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_3:
                    favLocation = 0;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_4:
                    favLocation = 1;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_5:
                    favLocation = 2;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_6:
                    favLocation = 3;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_7:
                    favLocation = 4;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_8:
                    favLocation = 5;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_9:
                    favLocation = 6;
                    break;
                case SIMCONNECT_TEXT_RESULT.MENU_SELECT_10:
                    favLocation = 7;
                    break;
                default:
                    break;
            }

        }
        private void ibTimeMachine_Click(object sender, EventArgs e)
        {
            // Opened modeless, so the main form stays usable.
            TimeMachineSettings myTimeMachineSettings = new TimeMachineSettings();
            myTimeMachineSettings.StartPosition = FormStartPosition.CenterParent;
            myTimeMachineSettings.Show();
        }

        // Fixing combobox dropdown to requirered extend

        private void AdjustWidthComboBox_DropDown(object sender, EventArgs e)
        {
            // The drop-down widens to fit the widest item's text, plus the scrollbar width when
            // there are more items than MaxDropDownItems. It never shrinks below its current
            // width. Example: current 120, widest item 150, scrollbar 17 gives 167.
            ComboBox senderComboBox = (ComboBox)sender;
            int width = senderComboBox.DropDownWidth;
            using Graphics g = senderComboBox.CreateGraphics();
            Font font = senderComboBox.Font;
            int vertScrollBarWidth =
                (senderComboBox.Items.Count > senderComboBox.MaxDropDownItems)
                ? SystemInformation.VerticalScrollBarWidth : 0;

            int newWidth;
            foreach (object s in ((ComboBox)sender).Items)
            {
                newWidth = (int)g.MeasureString(s.ToString(), font).Width
                    + vertScrollBarWidth;
                if (width < newWidth)
                {
                    width = newWidth;
                }
            }
            senderComboBox.DropDownWidth = width;
        }

        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the first codec from ImageCodecInfo.GetImageDecoders whose FormatID equals
            // the format's Guid, or null when none matches.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }


        public Bitmap CropScreenShot(Bitmap bitmap, int sizeX, int sizeY)
        {
            // Centers the crop on each axis that is larger than the target. Example: 1920×1080 to
            // 800×600 gives cropX 560 and cropY 240. An axis that is already smaller keeps its
            // full size.
            int cropX = 0;
            int cropY = 0;
            int cropWidth = bitmap.Width;
            int cropHeight = bitmap.Height;

            if (cropWidth > sizeX)
            {
                cropX = (cropWidth - sizeX) / 2;
                cropWidth = sizeX;
            }
            if (cropHeight > sizeY)
            {
                cropY = (cropHeight - sizeY) / 2;
                cropHeight = sizeY;
            }
            return CropBitmap(bitmap, cropX, cropY, cropWidth, cropHeight);
        }

        public Bitmap CropBitmap(Bitmap bitmap, int cropX, int cropY, int cropWidth, int cropHeight)
        {
            Rectangle rect = new Rectangle(cropX, cropY, cropWidth, cropHeight);
            // Clone returns a new bitmap that the caller owns and should dispose. The source
            // bitmap is not changed.
            Bitmap cropped = bitmap.Clone(rect, bitmap.PixelFormat);
            return cropped;
        }

        private void StartAircraftMoveControl()
        {
            if (simconnect != null)
            {
                // Each client event is mapped to an empty sim event name, so it is a custom event
                // and not a sim action. SHOW_FAV_MENU is mapped here but gets no key.
                movementControlsActive = true;
                // change default annotations
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_FORWARD, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_BACKWARD, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_LEFT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_RIGHT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_PAN_LEFT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_PAN_RIGHT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.SHOW_FAV_MENU, "");
                
                // map inputs to client events (INPUT_GROUP_0 is the default !!!)
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_8", INPUT_EVENTS.CAMERA_MOVE_FORWARD, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_2", INPUT_EVENTS.CAMERA_MOVE_BACKWARD, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_4", INPUT_EVENTS.CAMERA_MOVE_LEFT, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_6", INPUT_EVENTS.CAMERA_MOVE_RIGHT, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_7", INPUT_EVENTS.CAMERA_PAN_LEFT, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_9", INPUT_EVENTS.CAMERA_PAN_RIGHT, 1, INPUT_EVENTS.NOOP, 1, true);
                
                // register for notification
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_FORWARD, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_BACKWARD, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_LEFT, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_RIGHT, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_PAN_LEFT, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_PAN_RIGHT, true);
            }
            // Runs even without a connection, so the UI shows the unchanged state.
            UpdateMovementCB();
        }

        private void StopAircraftMoveControl()
        {
            if (simconnect != null)
            {
                // Reverses StartAircraftMoveControl: the same six key strings are unbound and the
                // events leave INPUT_GROUP_0.
                movementControlsActive = false;
                // reput default annotations
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_FORWARD, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_BACKWARD, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_LEFT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_MOVE_RIGHT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_PAN_LEFT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.CAMERA_PAN_RIGHT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.SHOW_FAV_MENU, "");

                // remove input mappings
                simconnect.RemoveInputEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_8");
                simconnect.RemoveInputEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_2");
                simconnect.RemoveInputEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_4");
                simconnect.RemoveInputEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_6");
                simconnect.RemoveInputEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_7");
                simconnect.RemoveInputEvent(INPUT_GROUPS.INPUT_GROUP_0, "Shift+Ctrl+Num_9");

                // unregister from notification
                simconnect.RemoveClientEvent(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_FORWARD);
                simconnect.RemoveClientEvent(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_BACKWARD);
                simconnect.RemoveClientEvent(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_LEFT);
                simconnect.RemoveClientEvent(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_MOVE_RIGHT);
                simconnect.RemoveClientEvent(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_PAN_LEFT);
                simconnect.RemoveClientEvent(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.CAMERA_PAN_RIGHT);
            }
            UpdateMovementCB();
        }

        private void ibDestinations_Click(object sender, EventArgs e)
        {
            // The finder opens only when no finder is already open, the sim is connected, and the
            // position is not 0/0.
            if (myDestFinderWindow == null && 
                simconnect != null && 
                userPosition != null && 
                (userPosition.Latitude != 0 ||       // prevent exception on using restart flights from State of the world
                 userPosition.Longitude != 0))
            {
                minimizeTimer.Stop();

                myDestFinderWindow = new DestinationFinder(userPosition);
                myDestFinderWindow.StartPosition = FormStartPosition.CenterParent;
                myDestFinderWindow.FormClosed += new FormClosedEventHandler(MyDestFinderWindow_FormClosed);
                // ShowDialog is modal, so the FormClosed handler below runs before this call
                // returns.
                myDestFinderWindow.ShowDialog(this);
            }

        }

        private void MyDestFinderWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            myDestFinderWindow = null;
            minimizeTimeout = 0;
            minimizeTimer.Start();
        }

        private void ResetLogbook()
        {
            // Stops recording and drops the current entry without saving it.
            recording = false;
            currentLogEntry = null;
            pbRec.Image = Properties.Resources.led_circle_green_dark;
        }

        /// <summary>
        /// Resume recording of an existing logbook entry
        /// </summary>
        /// <param name="entry">logbook entry to resume</param>
        /// <returns>
        /// 0 resume possible
        /// 1 not connected
        /// 2 incompatible aircraft
        /// </returns>
        public int ResumeLog(LogEntry entry)
        {
            // currentLogEntry refers to the caller's entry object, so the changes below also apply
            // to it.
            if (simconnect == null || userPosition == null)
                return 1;

            if (!entry.aircraft.Equals(userPosition.Title)) return 2;                // plane has different id in this aircraft.cfg
            
            currentLogEntry = entry;
            currentLogEntry.setIDs = 0;
            // setIDs is raised to one past the highest route point id seen.
            foreach (LogSet l in entry.route)
            {
                // setIDs becomes one past the highest route id, so new points do not reuse ids.
                // Example: ids 0 to 7 give 8.
                if (l.id >= currentLogEntry.setIDs)
                    currentLogEntry.setIDs = l.id + 1;
            } 
            // remove last point
            // last point is the initial one, so there is a chance of doublettes
            if (currentLogEntry.route.Count > 2)
            {
                // The last point is dropped only when the route has more than two points, so
                // shorter routes stay whole.
                currentLogEntry.route.RemoveAt(currentLogEntry.route.Count - 1);
            }
            currentLogEntry.arrival = null; // not arrived yet

            recording = true;
            pbRec.Image = Properties.Resources.led_circle_green_bright;


            return 0;
        }

        private void rbZulu_CheckedChanged(object sender, EventArgs e)
        {
        }

        public void ToggleGeLive()
        {
            if (!geLiveActive)
            {
                // there seems no way to find out whether GeLive is running ...
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.GE_ONE_SECOND_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
            else
            {
                // Clearing the flag and sending PERIOD.NEVER stops the once-per-second loop.
                geLiveActive = false;
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.GE_ONE_SECOND_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
        }

        private void iBGeLiveView_Click(object sender, EventArgs e)
        {
            // The Google Earth starter opens as a modal dialog, and only while connected.
            if (simconnect == null)
                return;

            KML.GoogleEarthStarter starter = new KML.GoogleEarthStarter();
            starter.StartPosition = FormStartPosition.CenterParent;
            starter.ShowDialog(this);
        }

    }
}
