/*
 * Handles the main window's actions against the simulator over a SimConnect connection. These
 * actions save the user's aircraft position to the profile database, load or prepare a flight for
 * a saved position, and move the user beside a saved aircraft or static object. It also creates
 * and removes static AI aircraft and objects, tracked in staticAircraft and staticObjects. Free
 * create-request offsets for them are found by scanning the pending queues createAiFIFO and
 * createObjectsFIFO. Flight files are copied and retitled into the sim's LocalState folder as
 * WamaFlight.FLT so the sim can load them there. Most handlers first reset minimizeTimeout and
 * shutdownTimeout, and handlers that stop minimizeTimer restart it when their dialog closes.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WhereAreMyAircraft.Database;
using WhereAreMyAircraft.Helpers;

namespace WhereAreMyAircraft
{
    public partial class MainDialog : Form
    {
        private void Ufd_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The user is unfrozen whenever the form closes, whatever the close reason.
            UnFreezeUser();
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // Without a connection nothing is saved, because the save ends in simconnect calls.
            if (simconnect == null) return;

            // Recording stops and its indicator goes dark before the save. userWarped is set so
            // the saved spot is taken as already reached.
            currentLogEntry = null;
            recording = false;
            pbRec.Image = Properties.Resources.led_circle_green_dark;
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            userWarped = true;

            // When AddPositionToDataBase returns false, the database is not written and no message
            // is shown. The recording state above stays reset anyway.
            if (profile.AddPositionToDataBase(userPosition))
            {
                // After the database is written, the combo box and the in-sim menu are rebuilt so
                // the new entry appears in both.
                profile.WritePositionDatabase(false);
                ReloadPositionCombobox();
                CreateSimMenu();

                simconnect.Text(SIMCONNECT_TEXT_TYPE.PRINT_YELLOW, 2, MainDialog.EVENTS.MESSAGE, "WAMA: Position saved.");
                // The in-sim yellow text is always sent, but the two-second dialog only appears
                // when the window is not minimized.
                if (WindowState != FormWindowState.Minimized)
                {
                    TimedMessage dlg = new TimedMessage("Position saved", 2);
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Rebuilds pos.inventory from the payload stations and asks the sim to save the current
        /// flight under a file named after the position. The request is queued in the save FIFOs.
        /// With defaultVehicle true, the shared file POSFLIGHT_DEFAULT is used and overwritten
        /// instead of a per-guid file.
        /// </summary>
        public void SaveFlightForPosition(AircraftPosition pos, bool defaultVehicle)
        {
            if (pos.inventory == null)
            {
                pos.inventory = new System.Collections.Generic.List<InventoryItem>();
            }
            // The list is cleared before refilling, so items from an earlier save never survive
            // into this one.
            pos.inventory.Clear();

            // fill inventory with attached items
            foreach (PayloadStation ps in payloadStations.Values)
            {
                // Stations with a null attachedItems list add nothing.
                if (ps.attachedItems != null)
                {
                    foreach (InventoryItem item in ps.attachedItems)
                    {
                        pos.inventory.Add(item);
                    }
                }
            }

            if (defaultVehicle)
            {
                pos.flightFile = Path.Combine(profile.wamaDocumentsPath, "POSFLIGHT_DEFAULT" + Definitions.flightPlanSuffix);
            }
            else
            {
                // For example, with guid "abc" the file is "POSFLIGHT_abc" plus
                // Definitions.flightPlanSuffix in wamaDocumentsPath.
                pos.flightFile = Path.Combine(profile.wamaDocumentsPath, "POSFLIGHT_" + pos.guid + Definitions.flightPlanSuffix);
            }

            // Save Flight for this Aircraft-Position

            simconnect.FlightSave(pos.flightFile, "Flight data for saved position <" + pos.guid + ">", "Saved automatically", 0);
            // A second copy goes to the alternate database folder under the same file name. It is
            // not recorded in the FIFOs below.
            if (profile.AlternateDataBasePath != null && profile.AlternateDataBasePath.Length > 0)
            {
                FileInfo fi = new FileInfo(pos.flightFile);
                string alternateFlightFile = Path.Combine(profile.AlternateDataBasePath, fi.Name);
                simconnect.FlightSave(alternateFlightFile, "Flight data for saved position <" + pos.guid + ">", "Saved automatically", 0);
            }

            // The counter and the two lists each get one entry per call, in the same order, so
            // entry n of SavedTypeFIFO and SavedFlightsFIFO describe the same request.
            flightSaveRequests++;
            SavedTypeFIFO.Add(SAVE_TYPE.FINAL_SAVE);
            SavedFlightsFIFO.Add(pos.flightFile);
        }

        /// <summary>
        /// Removes the first static aircraft with this guid from the sim and from the list. An
        /// unknown guid does nothing.
        /// </summary>
        public void RemoveStaticAircraft(string guid)
        {
            foreach (StaticAircraft plane in staticAircraft)
            {
                if (plane.guid == guid)
                {
                    simconnect.AIRemoveObject(plane.objectId, DATA_REQUESTS.GENERIC_REMOVE);
                    staticAircraft.Remove(plane);
                    // The loop is left right after Remove, because enumeration must not go on over
                    // the modified list.
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the lowest offset from REQUEST_AI_BASE whose request ID is not bound by any
        /// aircraft still in createAiFIFO, or -1 when every ID up to 1999 is taken. For example, if
        /// queued aircraft hold base+0 and base+1, the result is 2.
        /// </summary>
        public int GetFreeCreateRequestOffset()
        {
            DATA_REQUESTS base_request = DATA_REQUESTS.REQUEST_AI_BASE;

            int req_off = 0;

            // The upper bound is the absolute ID 1999, so the number of usable offsets depends on
            // the value of REQUEST_AI_BASE.
            while ((int)base_request + req_off <= 1999)
            {
                bool not_free = false;
                foreach (StaticAircraft e in createAiFIFO)
                {
                    if ((int)e.boundCreateRequest() == ((int)base_request + req_off))
                    {
                        not_free = true;
                        break;
                    }
                }
                // An offset is free when the whole queue was scanned without a match; an empty
                // queue yields 0.
                if (!not_free) return req_off;

                req_off++;
            }

            return -1;
        }

        /// <summary>
        /// Same search as GetFreeCreateRequestOffset, but over createObjectsFIFO, from
        /// REQUEST_OBJECT_BASE up to the absolute ID 3999.
        /// </summary>
        public int GetFreeObjectCreateRequestOffset()
        {
            DATA_REQUESTS base_request = DATA_REQUESTS.REQUEST_OBJECT_BASE;

            int req_off = 0;

            while ((int)base_request + req_off <= 3999)
            {
                bool not_free = false;
                foreach (StaticObject e in createObjectsFIFO)
                {
                    if ((int)e.boundCreateRequest() == ((int)base_request + req_off))
                    {
                        not_free = true;
                        break;
                    }
                }
                if (!not_free) return req_off;

                req_off++;
            }

            return -1;
        }

        private void buttonDatabase_Click(object sender, EventArgs e)
        {
            // The minimize timer is stopped while the editor is open and restarted in
            // DbeWindowClosed.
            minimizeTimer.Stop();
            // The editor comes from DatabaseEditor.Instance. The FormClosed handler is attached to
            // that instance on every click.
            myDBE = DatabaseEditor.Instance;
            myDBE.StartPosition = FormStartPosition.CenterParent;
            myDBE.FormClosed += new FormClosedEventHandler(DbeWindowClosed);
            try
            {
                // The editor opens on the position currently chosen for loading, or with no
                // preselection when posToLoad is null.
                if (posToLoad == null)
                {
                    myDBE.Initialize(null);
                }
                else
                {
                    myDBE.Initialize(posToLoad.guid);
                }
            }
            catch (Exception ex)
            {
                profile.logIt("DBE Error: " + ex.Message);
                profile.logIt(ex.StackTrace);
                TimedMessage dlg = new TimedMessage("Error in SimObjects!", 5);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ShowDialog(this);
            }
            // The editor is shown even after an Initialize failure, once the error dialog is
            // dismissed.
            myDBE.ShowDialog(this);
        }

        public void DbeWindowClosed(Object sender, EventArgs e)
        {
            // After the editor closes, the reference is dropped, the idle count restarts, and the
            // list and sim menu are rebuilt to reflect any edits.
            myDBE = null;
            minimizeTimeout = 0;
            minimizeTimer.Start();
            ReloadPositionCombobox();
            CreateSimMenu();
        }

        /// <summary>
        /// Sends the stored sim time to the simulator as zulu year, day of year, hours and minutes.
        /// simTime.time is split into whole hours and minutes, and seconds are dropped.
        /// </summary>
        private void SetUTCTimestamp()
        {
            int iHours = simTime.time / 3600;
            // For example, time 45300 gives hours 45300/3600 = 12 and minutes (45300 - 43200)/60 =
            // 35, so 12:35.
            int iMinutes = (simTime.time - (iHours * 3600)) / 60;

            // All four events go to the user object with priority group IDs in GROUP2. Year and
            // day are sent before hours and minutes.
            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, MainDialog.EVENTS.ZULU_YEAR_SET,
                Convert.ToUInt32(simTime.year), MainDialog.NOTIFICATION_GROUPS.GROUP2, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, MainDialog.EVENTS.ZULU_DAY_SET,
                Convert.ToUInt32(simTime.dayOfYear), MainDialog.NOTIFICATION_GROUPS.GROUP2, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, MainDialog.EVENTS.ZULU_HOURS_SET,
                Convert.ToUInt32(iHours), MainDialog.NOTIFICATION_GROUPS.GROUP2, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, MainDialog.EVENTS.ZULU_MINUTES_SET,
                Convert.ToUInt32(iMinutes), MainDialog.NOTIFICATION_GROUPS.GROUP2, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

           }

        private void buttonEnter_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            // Only acts when a position was chosen for loading, which is matched by guid against
            // the database.
            if (posToLoad != null)
            {
                foreach (AircraftPosition dat in profile.database.positions)
                {
                    if (dat.guid.Equals(posToLoad.guid))
                    {
                        profile.UpateTime(dat.guid);
                        UpdateInventory(dat);
                        // Static models are removed before the flight is loaded, and currentPos is
                        // set to the database entry, not to posToLoad.
                        RemoveAllModels();
                        currentPos = dat;
                        LoadFlight(dat.flightFile);
                        if (WindowState != FormWindowState.Minimized)
                        {
                            TimedMessage dlg = new TimedMessage("Loading aircraft", 5);
                            dlg.StartPosition = FormStartPosition.CenterParent;
                            dlg.ShowDialog(this);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the one aircraft or object with this guid, but only if it was actually created
        /// in the sim (objectId differs from Definitions.createId). Aircraft are searched before
        /// objects, and only the first match is removed.
        /// </summary>
        public void RemoveOneModel(string guid)
        {
            foreach (StaticAircraft sm in staticAircraft)
            {
                if (sm.guid.Equals(guid) && sm.objectId != Definitions.createId)
                {
                    simconnect.AIRemoveObject(sm.objectId, DATA_REQUESTS.GENERIC_REMOVE);
                    // objectId is reset to createId before the entry is dropped, so any other
                    // holder of this instance sees it as not created.
                    sm.objectId = Definitions.createId;
                    staticAircraft.Remove(sm);
                    return;
                }
            }
            foreach (StaticObject so in staticObjects.Values)
            {
                if (so.guid.Equals(guid) && so.objectId != Definitions.createId)
                {
                    simconnect.AIRemoveObject(so.objectId, DATA_REQUESTS.GENERIC_REMOVE);
                    so.objectId = Definitions.createId;
                    // staticObjects is keyed by guid, and the method returns at once so the
                    // dictionary enumeration does not continue after removal.
                    staticObjects.Remove(so.guid);
                    return;
                }
            }
        }

        /// <summary>
        /// Removes a created static object from the sim and requests it again from its stored
        /// ObjectPosition. The new request is queued in createObjectsFIFO. If no request offset is
        /// free, the object stays removed and is not recreated.
        /// </summary>
        public void RecycleStaticModel(string guid)
        {
            foreach (StaticObject so in staticObjects.Values)
            {
                // if there was an object created
                if (so.guid.Equals(guid) && so.objectId != Definitions.createId)
                {
                    simconnect.AIRemoveObject(so.objectId, DATA_REQUESTS.GENERIC_REMOVE);
                    so.objectId = Definitions.createId;
                    staticObjects.Remove(so.guid);

                    // The stored scenery entry for this guid gives the creation mode and location.
                    // The location is cloned so the stored one is not touched.
                    ObjectPosition objpos = profile.GetSceneryObject(guid);

                    GeoLocation loc = objpos.GetLoc().clone();

                    int req_offset = GetFreeObjectCreateRequestOffset();
                    if (req_offset != -1)
                    {
                        // Binding base and offset before any creation call makes
                        // boundCreateRequest return base+offset for the request and for the
                        // free-offset scan.
                        so.baseCreateRequest = DATA_REQUESTS.REQUEST_OBJECT_BASE;
                        so.createRequestOffset = req_offset;
                        if (Definitions.creationLog) profile.logIt("Static object create: " + so.Title);
                        // There are three creation modes: a parked ATC aircraft at the
                        // createOnIcao airport, an object at a random free gate, or an object at
                        // the stored location.
                        if (objpos.staticTraffic)
                        {
                            simconnect.AICreateParkedATCAircraft(so.Title, "", objpos.createOnIcao, so.boundCreateRequest());
                        }
                        else
                        {
                            if (objpos.atGate)
                            {
                                // A free gate is drawn; with none free nothing is created or
                                // queued, so no request slot stays taken.
                                List<GateInformation> glist = profile.gateinfo.GetGatesForAirport(objpos.createOnIcao)?.FindAll(g => !g.occupied);
                                if (glist == null || glist.Count == 0) return;
                                if (glist != null && glist.Count > 0)
                                {
                                    // Picks one unoccupied gate at random and marks it occupied so
                                    // later creations skip it.
                                    GateInformation ginfo = glist[rnd.Next(glist.Count)];
                                    if (!ginfo.occupied)
                                    {
                                        ginfo.occupied = true;

                                        SIMCONNECT_DATA_INITPOSITION startParams;
                                        startParams.Altitude = loc.Altitude;
                                        // A stored altitude of 0 is replaced by 20000 in the
                                        // request. OnGround is 1 in both cases.
                                        if (loc.Altitude == 0) startParams.Altitude = 20000;
                                        startParams.Latitude = ginfo.MyLocation.Latitude;
                                        startParams.Longitude = ginfo.MyLocation.Longitude;
                                        startParams.Pitch = 0;
                                        startParams.Bank = 0;
                                        // Gate position and heading come from the gate, not from
                                        // the stored location. Pitch and bank are zero.
                                        startParams.Heading = GeoCalc.RadiansToDegrees(ginfo.MyLocation.Heading);
                                        startParams.OnGround = 1;
                                        startParams.Airspeed = 0;

                                        simconnect.AICreateSimulatedObject(so.Title, startParams, so.boundCreateRequest());
                                    }
                                }
                            }
                            else
                            {
                                SIMCONNECT_DATA_INITPOSITION startParams;
                                startParams.Altitude = loc.Altitude;
                                if (loc.Altitude == 0) startParams.Altitude = 20000;
                                startParams.Latitude = loc.Latitude;
                                startParams.Longitude = loc.Longitude;
                                // Stored pitch, bank and heading are in radians and are converted
                                // to degrees for SIMCONNECT_DATA_INITPOSITION.
                                startParams.Pitch = GeoCalc.RadiansToDegrees(loc.Pitch);
                                startParams.Bank = GeoCalc.RadiansToDegrees(loc.Bank);
                                startParams.Heading = GeoCalc.RadiansToDegrees(loc.Heading);
                                startParams.OnGround = 1;
                                // If this object is the item just unloaded and the user is
                                // airborne, it is created at the user's altitude and not on the
                                // ground. unloadedItemGuid is cleared once checked, whether or not
                                // it matched.
                                if (unloadedItemGuid != null)
                                {
                                    if (unloadedItemGuid.Equals(objpos.guid))
                                    {
                                        if (userData.onGround == 0)
                                        {
                                            startParams.Altitude = userData.altitude;
                                            startParams.OnGround = 0;
                                        }
                                    }
                                    unloadedItemGuid = null;
                                }
                                startParams.Airspeed = 0;

                                simconnect.AICreateSimulatedObject(so.Title, startParams, so.boundCreateRequest());
                            }
                        }
                        // Queuing the object with a timestamp marks its request ID as taken until
                        // it leaves createObjectsFIFO.
                        so.createTimestamp = DateTime.Now;
                        createObjectsFIFO.Add(so);
                    }
                    // Returns after the first created match even when no offset was free, which
                    // also ends enumeration over the modified dictionary.
                    return;
                }
            }
        }

        /// <summary>
        /// Removes every model of a scene through RemoveOneModel. An unknown scene guid does
        /// nothing, and models never created are skipped there.
        /// </summary>
        public void RemoveOneScene(string sceneGuid)
        {
            Scene scene = profile.GetScene(sceneGuid);
            if (scene != null)
            {
                foreach (ObjectPosition osi in scene.scenery)
                {
                    RemoveOneModel(osi.guid);
                }
            }
        }

        /// <summary>
        /// Sends a removal for every tracked aircraft and object and then empties both collections.
        /// It also disables Enter and clears posToLoad, so a new position must be chosen before
        /// Enter can load again.
        /// </summary>
        public void RemoveAllModels()
        {
            foreach (StaticAircraft sm in staticAircraft)
            {
                simconnect.AIRemoveObject(sm.objectId, DATA_REQUESTS.GENERIC_REMOVE);
            }
            staticAircraft.Clear();
            foreach (StaticObject sm in staticObjects.Values)
            {
                simconnect.AIRemoveObject(sm.objectId, DATA_REQUESTS.GENERIC_REMOVE);
            }
            staticObjects.Clear();
            buttonEnter.Enabled = false;
            posToLoad = null;
        }

        private void buttonFlyThis_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            foreach (AircraftPosition dat in profile.database.positions)
            {
                // The database entry is matched by the guid of the selected combo item.
                if (dat.guid.Equals(((ComboItem)comboBoxPlaneModels.SelectedItem).guid))
                {
                    Cursor.Current = Cursors.WaitCursor;
                    currentPos = dat;

                    profile.UpateTime(dat.guid);
                    UpdateInventory(dat);

                    string fn = dat.flightFile;
                    // To continue at the last known position, the saved flight file must exist and
                    // the user position must be set and not exactly 0,0.
                    if (cbCurrentPos.Checked && File.Exists(dat.flightFile)
                        && userPosition != null && (userPosition.Latitude != 0 || userPosition.Longitude != 0))
                    {
                        // continue at last know position
                        if (dat.flightFile.ToLower().EndsWith(".flt"))
                        {
                            fn = Path.Combine(profile.configPath, "TemporaryFlight.flt");
                            File.Copy(dat.flightFile, fn, true);
                            SavedSimText sft = new SavedSimText(fn);
                            sft.SetNewPosition(userPosition);
                        }
                        else
                        {
                            fn = Path.Combine(profile.configPath, "TemporaryFlight.fxml");
                            File.Copy(dat.flightFile, fn, true);
                            SavedSimXml sfx = new SavedSimXml(fn);
                            sfx.SetNewPosition(userPosition);
                        }
                    }
                    // A stored gate becomes the database's departure gate; a null gate leaves the
                    // previous one in place.
                    if (dat.gate != null) profile.database.departureGate = dat.gate;

                    // The checkbox is cleared on every use, so continuing at the current position
                    // must be chosen again each time.
                    cbCurrentPos.Checked = false;

                    // When connected and the sim is running with a ready view, the flight is
                    // loaded directly. It is also copied into LocalState, as in the other branch.
                    if (simconnect != null && (ViewReady && SimulationRunning))
                    {
                        RemoveAllModels();
                        LoadFlight(fn);
                        // The SPB companion has the flight's name with the extension .SPB, for
                        // example "X.flt" becomes "X.SPB".
                        SaveMsfsFlight(fn, Path.ChangeExtension(fn, ".SPB"), "POSFLIGHT_" + dat.guid);
   
                        if (WindowState != FormWindowState.Minimized)
                        {
                            TimedMessage dlg = new TimedMessage("Loading aircraft", 5);
                            dlg.StartPosition = FormStartPosition.CenterParent;
                            dlg.ShowDialog(this);
                        }
                    }
                    else
                    {
                        SaveMsfsFlight(fn, Path.ChangeExtension(fn, ".SPB"), "POSFLIGHT_"+dat.guid);

                        // When not connected, the flight is first staged in LocalState. If the sim
                        // process is not running, it is started by its app ID and a connection
                        // attempt follows through buttonLoad_Click.
                        if (!profile.isProcessRunning(Definitions.PROCNAME )){
                            try
                            {
                                SceneryFinder sf = new SceneryFinder();
                                string appid = sf.GetMsfsAppId();

                                // launch via appid
                                if (appid != null) { 
                                    MetroLauncher.LaunchApp(appid, null);
                                    buttonLoad_Click(null, null);

                                    TimedMessage dlg = new TimedMessage("Flight has been prepared, launching MSFS. Choose 'More->Load/Save' (= press SPACE twice) on the World map and load <WamaFlight.flt>.", 30);
                                    dlg.StartPosition = FormStartPosition.CenterParent;
                                    dlg.ShowDialog(this);
                                }
                                else
                                {
                                    TimedMessage dlg = new TimedMessage("Flight has been prepared, please start MSFS now. Choose 'More->Load/Save' (= press SPACE twice) on the World map and load <WamaFlight.flt>.", 5);
                                    dlg.StartPosition = FormStartPosition.CenterParent;
                                    dlg.ShowDialog(this);
                                }
                            }
                            catch
                            {
                                // Any exception while finding or launching the app ends here and
                                // leaves the handler early after resetting the cursor.
                                MessageBox.Show("Sorry, path to " + Definitions.APPNAME + " could not be determined from the registry.\nPlease start the sim manually");
                                Cursor.Current = Cursors.Default;
                                return;
                            }
                        }
                        else
                        {
                            // When the sim already runs but is not connected, the flight is also
                            // copied to the sim documents folder as WamaFlight.FLT.
                            File.Copy(fn, Path.Combine(profile.simDocumentsPath, "WamaFlight.FLT"), true);

                            TimedMessage dlg = new TimedMessage("Flight has been prepared, load <WamaFlight.flt>.", 5);
                            dlg.StartPosition = FormStartPosition.CenterParent;
                            dlg.ShowDialog(this);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Copies a flight into the sim's LocalState folder as WamaFlight.FLT, renames it inside,
        /// and copies its SPB companion next to it when one exists. If the sim or either folder is
        /// not found, nothing is written.
        /// </summary>
        private void SaveMsfsFlight(string flightFile, string spbFile, string flightname)
        {
            SceneryFinder sf = new SceneryFinder();
            if(sf.mySim != null){
                DirectoryInfo dir= new DirectoryInfo(sf.mySim.LocalCache);
                if (dir.Exists)
                {
                    // LocalState is looked up as a sibling of the LocalCache folder, under the
                    // same parent.
                    dir = new DirectoryInfo(Path.Combine(dir.Parent.FullName, "LocalState"));
                    if (dir.Exists) {

                        string targetfile = Path.Combine(dir.FullName, "WamaFlight.FLT");

                        File.Copy(flightFile, targetfile, true);

                        // need to adjust title
                        List<string> lines = new List<string>();
                        // The file is read and written as ISO-8859-1, so its bytes map one to one
                        // to characters and non-ASCII text survives the title replacement.
                        using (StreamReader reader = new StreamReader(targetfile, System.Text.Encoding.GetEncoding("ISO-8859-1"), true))
                        {
                                string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Every occurrence of flightname on a line is replaced. For
                                // example, with flightname "POSFLIGHT_abc", the line
                                // "Title=POSFLIGHT_abc" becomes "Title=WamaFlight".
                                if (line.Contains(flightname))
                                {
                                    lines.Add(line.Replace(flightname, "WamaFlight"));
                                }
                                else
                                {
                                    lines.Add(line);
                                }
                            }
                        }

                        // The whole file is rewritten from the collected lines after the reader is
                        // closed, since both use the same path.
                        using (StreamWriter writer = new StreamWriter(targetfile, false, System.Text.Encoding.GetEncoding("ISO-8859-1")))
                        {
                            foreach (string s in lines) writer.WriteLine(s);
                        }

                        if(File.Exists(spbFile)) File.Copy(spbFile, Path.Combine(dir.FullName, "WamaFlight.SPB"), true);
                    }
                }
            }
        }

        private void UpdateInventory(AircraftPosition planePos)
        {
            foreach (InventoryItem item in planePos.inventory)
            {
            }
        }

        /// <summary>
        /// Rebuilds the position list from the database in its sorted order and selects the first
        /// entry with its title as tooltip. The Google Earth button is enabled only when the list
        /// has entries.
        /// </summary>
        public void ReloadPositionCombobox()
        {
            comboBoxPlaneModels.Items.Clear();
            // Sort reorders profile.database.positions itself, not just the displayed items.
            profile.database.positions.Sort();
            foreach (AircraftPosition dat in profile.database.positions)
            {
                comboBoxPlaneModels.Items.Add(new ComboItem(dat.guid, dat.DisplayStr));
            }
            if (comboBoxPlaneModels.Items.Count > 0)
            {
                comboBoxPlaneModels.SelectedItem = comboBoxPlaneModels.Items[0];
                myToolTip.SetToolTip(comboBoxPlaneModels, ((ComboItem)comboBoxPlaneModels.Items[0]).title);
            }
            if (comboBoxPlaneModels.Items.Count == 0)
            {
                buttonGoogleEarth.Enabled = false;
            }
            else
            {
                buttonGoogleEarth.Enabled = true;
            }
        }

        /// <summary>
        /// With a connection, the flight plan is requested first and the export continues
        /// in the reply handler. Without one, the KML is exported and opened directly.
        /// </summary>
        private void buttonGoogleEarth_Click(object sender, EventArgs e)
        {
            // Nothing happens when no position is selected.
            if (comboBoxPlaneModels.SelectedItem == null || comboBoxPlaneModels.Items.Count == 0) return;
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            try
            {
                if (simconnect != null)
                {
                    simconnect.RequestSystemState(MainDialog.DATA_REQUESTS.REQUEST_FLIGHT_PLAN, "FlightPlan");
                }
                else
                {
                    // Without a connection, the KML view of the selected position is written to
                    // tempKmzFile and opened with its associated program.
                    myKmlHandler.KmlExportLookAt(((ComboItem)comboBoxPlaneModels.SelectedItem).guid, null);
                    System.Diagnostics.Process.Start(profile.tempKmzFile);
                }
            }
            catch
            {
                MessageBox.Show("Opening Google Earth failed!");
            }
        }

        private void buttonSettings_Click(object sender, EventArgs e)
        {
            // The minimize timer pauses while the settings dialog is open and restarts in
            // set_FormClosed.
            minimizeTimer.Stop();
            shutdownTimeout = -1;
            AppSettings set = new AppSettings();
            set.FormClosed += new FormClosedEventHandler(set_FormClosed);
            set.ShowDialog(this);
        }

        private void set_FormClosed(object sender, FormClosedEventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            minimizeTimer.Start();
        }

        /// <summary>
        /// These three handlers let the window be dragged by its body. The mouse-down point is kept
        /// in client coordinates.
        /// </summary>
        private void MainDialog_MouseDown(object sender, MouseEventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            _Moving = true;
            _Offset = new Point(e.X, e.Y);
        }

        private void MainDialog_MouseMove(object sender, MouseEventArgs e)
        {
            if (_Moving)
            {
                Point spt = Location;
                // The window moves by the pointer's offset from the grab point. For example,
                // grabbed at (10,10) and moved to (15,12), it shifts by (+5,+2). Because the
                // window moves too, the grab point stays under the pointer.
                spt.X += (e.X - _Offset.X);
                spt.Y += (e.Y - _Offset.Y);
                Location = spt;
            }
        }

        private void MainDialog_MouseUp(object sender, MouseEventArgs e)
        {
            if (_Moving)
            {
                _Moving = false;
            }
        }

        private void lblClose_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            // The label is shown gray while the close handler runs and is then set back to its
            // orange colour.
            lblClose.ForeColor = System.Drawing.Color.Gray;
            buttonClose_Click(null, null);
            lblClose.ForeColor = System.Drawing.ColorTranslator.FromHtml("#FF5A00");
        }

        private void comboBoxPlaneModels_KeyPress(object sender, KeyPressEventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            // Marking typed characters as handled keeps the keyboard from changing the selection
            // or text; arrow keys do not raise KeyPress.
            e.Handled = true;
        }

        private void pbAutostart_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            // Turning autostart on starts a connection attempt only when not connected and no
            // connection timer is already running. Turning it off stops the timer.
            profile.Autostart = !profile.Autostart;
            if (profile.Autostart)
            {
                pbAutostart.Image = Properties.Resources.WAMA_on;
                if (simconnect == null && !connectionTimer.Enabled) buttonLoad_Click(null, null);
            }
            else
            {
                pbAutostart.Image = Properties.Resources.WAMA_off;
                connectionTimer.Stop();
            }
        }

        private void pbAutowarp_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            profile.Autowarp = !profile.Autowarp;
            if (profile.Autowarp)
            {
                pbAutowarp.Image = Properties.Resources.WAMA_on;
                userWarped = false;   // remember not to have warped already when switching on
            }
            else
            {
                pbAutowarp.Image = Properties.Resources.WAMA_off;
            }
        }

        private void pbAutosave_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            profile.Autosave = !profile.Autosave;
            if (profile.Autosave)
            {
                pbAutosave.Image = Properties.Resources.WAMA_on;
            }
            else
            {
                pbAutosave.Image = Properties.Resources.WAMA_off;
            }
        }

        private void tbFlightNumber_TextChanged(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;
            // The send-flight-number button is enabled only with non-empty text, the flight-number
            // box checked, and Fly This enabled.
            if (tbFlightNumber.Text != null && tbFlightNumber.Text.Length > 0 && cbFlightNumber.Checked)
            {
                if (buttonFlyThis.Enabled)
                {
                    setSendFltNumButton(true);
                    return;
                }
            }
            setSendFltNumButton(false);
        }

        /// <summary>
        /// Selects the combo entry with this guid and runs the normal warp for it. An unknown guid
        /// does nothing.
        /// </summary>
        public void WarpMeThere(string guid)
        {
            foreach (ComboItem cb in comboBoxPlaneModels.Items)
            {
                if (cb.guid.Equals(guid))
                {
                    comboBoxPlaneModels.SelectedItem = cb;
                    buttonWarp_Click(null, null);
                    return;
                }
            }
        }

        private void buttonWarp_Click(object sender, EventArgs e)
        {
            if (comboBoxPlaneModels.SelectedItem == null) return;
            minimizeTimeout = 0;
            shutdownTimeout = -1;

            // warp beside target position

            AircraftPosition dat = null;
            GeoLocation wloc = null;

            setPositionStruct loadPositionStruct;
            loadPositionStruct = new setPositionStruct();

            foreach (AircraftPosition pos in profile.database.positions)
            {
                if (pos.guid.Equals(((ComboItem)comboBoxPlaneModels.SelectedItem).guid))
                {
                    // If the selected entry is the same aircraft type as the user's and duplicates
                    // are hidden, the user is moved onto the stored position with its attitude and
                    // speed. Otherwise the user is placed beside it.
                    if (pos.title.Equals(userPosition.Title) && profile.ShowDuplicates == false)
                    {
                        loadPositionStruct.latitude = pos.latitude;
                        loadPositionStruct.longitude = pos.longitude;
                        loadPositionStruct.altitude = pos.altitude;
                        loadPositionStruct.pitch = pos.pitch;
                        loadPositionStruct.bank = pos.bank;
                        loadPositionStruct.heading = pos.heading;
                        loadPositionStruct.speed = pos.speed;
                        wloc = new GeoLocation(pos.latitude, pos.longitude, pos.altitude);
                        wloc.Heading = GeoCalc.RadiansToDegrees(pos.heading);
                        dat = null;
                        break;
                    }
                    else
                    {
                        dat = pos;
                    }
                }
            }

            // Before warping beside a saved aircraft, autowarp is switched off if it was on.
            if (dat != null)
            {
                if (profile.Autowarp) pbAutowarp_Click(null, null);

                // The target point lies at stored heading + 235° from the saved aircraft, at
                // wingspan plus the user's wingspan minus 5. For example, heading 90° gives a
                // bearing of 325°, and the user faces 325 + 180 = 505, wrapped to 145°.
                double h = GeoCalc.RadiansToDegrees(dat.heading) + 235;
                wloc = GeoCalc.FindPointAtDistanceFrom(dat.GetLoc(), h,
                    dat.wingspan + userPosition.Wingspan - 5, 0);
                loadPositionStruct.latitude = wloc.Latitude;
                loadPositionStruct.longitude = wloc.Longitude;
                // Altitude, pitch, bank and speed are zeroed for the placement beside the
                // aircraft.
                loadPositionStruct.altitude = 0;
                loadPositionStruct.pitch = 0;
                loadPositionStruct.bank = 0;
                h += 180;
                // Values above 360 are wrapped, so the heading stays in the range (0, 360].
                while (h > 360) h -= 360;
                loadPositionStruct.heading = GeoCalc.DegreesToRadians(h);
                loadPositionStruct.speed = 0;
                posToLoad = null;
                // wloc.Heading holds degrees here and in the direct case, and it is converted to
                // radians only before writing a flight file.
                wloc.Heading = h;
            }

            if (wloc != null)
            {
                // calculate distance
                double dist = (GeoCalc.distanceFeet(userPosition, wloc) / Definitions.NmInFeet);
                // if <10nm, use slew for positioning
                if (dist < 10 || profile.database.defaultVehicle == null)
                {
                    //ask sim to immediately reposition
                    simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, MainDialog.EVENTS.SLEW_ON,
                        1, MainDialog.NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.DEFAULT);

                    // The timer is started between switching slew on and setting the position, so
                    // slew is switched off later by its handler.
                    slewReleaseTimer.Start();

                    simconnect.SetDataOnSimObject(MainDialog.DEFINITIONS.SET_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_DATA_SET_FLAG.DEFAULT, loadPositionStruct);
                }
                else
                {
                    // create flight data file for default vehicle, neccessary for position on static parking
                    if (profile.database.defaultVehicle.flightFile == null) SaveFlightForPosition(profile.database.defaultVehicle, true);
                    // If the default vehicle's file does not exist when checked, nothing further
                    // happens on this click.
                    FileInfo di = new FileInfo(profile.database.defaultVehicle.flightFile);

                    if (di.Exists)
                    {
                        wloc.Heading = GeoCalc.DegreesToRadians(wloc.Heading);

                        // set warp position in flight file
                        if (di.Extension.ToLower().Equals(".flt"))
                        {
                            SavedSimText sft = new SavedSimText(di.FullName);
                            sft.SetNewPosition(wloc);
                        }
                        else
                        {
                            SavedSimXml sfx = new SavedSimXml(di.FullName);
                            sfx.SetNewPosition(wloc);
                        }

                        // load flight
                        Cursor.Current = Cursors.WaitCursor;
                        // Models are removed before the edited default flight is loaded, as in the
                        // other load paths.
                        RemoveAllModels();
                        LoadFlight(profile.database.defaultVehicle.flightFile);
                        if (WindowState != FormWindowState.Minimized)
                        {
                            TimedMessage dlg = new TimedMessage("Warping", 5);
                            dlg.StartPosition = FormStartPosition.CenterParent;
                            dlg.ShowDialog(this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Slews the user to 20 units from the first scenery object with this guid in any scene, at
        /// stored heading + 235°, facing back 180° from that bearing. An unknown guid does nothing.
        /// </summary>
        public void WarpToStaticObject(string guid)
        {
            foreach (Scene s in profile.database.scenes)
            {
                foreach (ObjectPosition o in s.scenery)
                {
                    if (o.guid.Equals(guid))
                    {
                        double h = GeoCalc.RadiansToDegrees(o.heading) + 235;
                        GeoLocation wloc;
                        wloc = GeoCalc.FindPointAtDistanceFrom(o.GetLoc(), h,
                            20, 0);

                        setPositionStruct loadPositionStruct;
                        loadPositionStruct = new setPositionStruct();
                        loadPositionStruct.latitude = wloc.Latitude;
                        loadPositionStruct.longitude = wloc.Longitude;
                        loadPositionStruct.altitude = 0;
                        loadPositionStruct.pitch = 0;
                        loadPositionStruct.bank = 0;
                        h += 180;
                        while (h > 360) h -= 360;
                        loadPositionStruct.heading = GeoCalc.DegreesToRadians(h);
                        loadPositionStruct.speed = 0;
                        // posToLoad is cleared, so Enter needs a new selection after this warp.
                        posToLoad = null;
                        simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, MainDialog.EVENTS.SLEW_ON,
                            1, MainDialog.NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.DEFAULT);

                        slewReleaseTimer.Start();
                        simconnect.SetDataOnSimObject(MainDialog.DEFINITIONS.SET_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                            SIMCONNECT_DATA_SET_FLAG.DEFAULT, loadPositionStruct);
                        return;
                    }
                }
            }
        }
    }
}
