/*
 * Handles the SimConnect callbacks for the main form. When the connection opens, it works out
 * which simulator variant is running and where that variant keeps its documents folder. After that
 * it tracks system state, flight load and save events, flight plan events, object removals and
 * periodic AI position data. AI position reports keep realAi and aiTransList current. AI traffic
 * that gets too close to placed static aircraft or to the chosen gates is pushed to a fixed
 * position and given a deletion flight plan. Creation failures that arrive as SimConnect
 * exceptions are matched to the oldest pending creation, then either suppressed or retried at most
 * once with a default replacement model.
 */
namespace WhereAreMyAircraft {

    using global::WhereAreMyAircraft.Database;
    using global::WhereAreMyAircraft.KML;
    using Microsoft.FlightSimulator.SimConnect;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;

    public partial class MainDialog : Form {

        /// <summary>
        /// The variant is chosen from the open reply. The application name decides first, then the
        /// build number. Both branches set actualSim and profile.simDocumentsPath together, so
        /// later code can rely on the folder matching the variant.
        /// </summary>
        private void simconnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data) {
            // All comparisons lower-case both sides, so the substring tests ignore case.
            if (data.szApplicationName.ToLower().Contains(@"Lockheed".ToLower())) {
                // Version substrings are tested from V5 down to V2, and the first match wins. A
                // name with none of them falls through to P3D_V1.
                if (data.szApplicationName.ToLower().Contains("V5".ToLower())) {
                    actualSim = SIMULATOR.P3D_V5;
                    profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Prepar3D V5 Files");
                } else {
                    if (data.szApplicationName.ToLower().Contains("V4".ToLower())) {
                        actualSim = SIMULATOR.P3D_V4;
                        profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Prepar3D V4 Files");
                    } else {
                        if (data.szApplicationName.ToLower().Contains("V3".ToLower())) {
                            actualSim = SIMULATOR.P3D_V3;
                            profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Prepar3D V3 Files");
                        } else {
                            if (data.szApplicationName.ToLower().Contains("V2".ToLower())) {
                                actualSim = SIMULATOR.P3D_V2;
                                profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Prepar3D V2 Files");
                            } else {
                                actualSim = SIMULATOR.P3D_V1;
                                profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Prepar3D Files");
                            }
                        }
                    }
                }
            } else {
                // Both thresholds are strict. Build 250000 takes the first branch and 70000 takes
                // the second. 61637 itself falls through to FSX, which shares its documents folder
                // with FSX_SE.
                if (data.dwApplicationBuildMajor > 200000) {
                    actualSim = SIMULATOR.MSFS;
                    profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Microsoft Flight Simulator 2020 Files");
                } else {
                    if (data.dwApplicationBuildMajor > 61637) {
                        actualSim = SIMULATOR.FSX_SE;
                        profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Flight Simulator X Files");
                    } else {
                        actualSim = SIMULATOR.FSX;
                        profile.simDocumentsPath = Path.Combine(profile.documentsPath, @"Flight Simulator X Files");
                    }
                }
            }
            // Detection happens before these requests, so their replies arrive with actualSim
            // already set. The AircraftLoaded reply is received but ignored in
            // simconnect_OnRecvSystemState.
            simconnect.RequestSystemState(DATA_REQUESTS.SYSTEM_STATE, @"Sim");
            simconnect.RequestSystemState(DATA_REQUESTS.AIRCRAFT_STATE, @"AircraftLoaded");
        }

        /// <summary>
        /// Runs when the simulator shuts down. The pause window is closed and cleared first, so
        /// nothing refers to it after the connection is gone.
        /// </summary>
        private void simconnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data) {
            if (myPauseWindow != null) {
                myPauseWindow.Close();
                myPauseWindow = null;
            }
            simconnect = null;
            closeConnection();

            // With Autostart on, the shutdown timer starts counting from zero.
            if (profile.Autostart) {
                shutdownTimeout = 0;
                shutdownTimer.Start();
            }
        }

        /// <summary>
        /// Only OBJECT_REMOVED is handled. The removed object id is looked up in the transfer list,
        /// then the real AI list, static aircraft and static objects. The first two lists break
        /// after a match, while the static lists return.
        /// </summary>
        private void simconnect_OnRecvEventObjectAddremove(SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE recEvent) {
            string name = "";
            try {
                if (recEvent.uEventID != (uint)EVENTS.OBJECT_REMOVED) return;
                {
                    name = @"OBJECT_REMOVED";
                    // Each loop removes at most one element and then breaks or returns straight
                    // away, so the collection is not enumerated again after it changes.
                    foreach (AiInTransfer aiTrans in aiTransList) {
                        if (aiTrans.objectId == recEvent.dwData) {
                            // A transfer that has already arrived is dropped. One that has not
                            // arrived is kept, gets a delete timestamp and has its id reset to
                            // Definitions.createId, so it no longer matches any live object.
                            if (aiTrans.arrived) {
                                aiTransList.Remove(aiTrans);
                            } else {
                                aiTrans.deleteTimer = DateTime.Now;
                                aiTrans.objectId = Definitions.createId;
                            }
                            break;
                        }
                    }

                    #region real AI aircraft removed

                    foreach (AiAircraft real in realAi) {
                        if (real.objectId == recEvent.dwData) {
                            realAi.Remove(real);
                            break;
                        }
                    }

                    #endregion real AI aircraft removed

                    #region static aircraft removed

                    // A matching static aircraft also ends the handler, so the static object
                    // search is skipped. In both static cases the guid goes into failedObjects.
                    foreach (StaticAircraft aircraft in staticAircraft) {
                        if (aircraft.objectId != recEvent.dwData) continue;
                        aircraft.objectId = Definitions.createId;
                        staticAircraft.Remove(aircraft);
                        failedObjects.Add(aircraft.guid);
                        return;
                    }

                    #endregion static aircraft removed

                    #region static object removed

                    foreach (StaticObject staticObject in staticObjects.Values) {
                        if (staticObject.objectId != recEvent.dwData) continue;
                        staticObject.objectId = Definitions.createId;
                        staticObjects.Remove(staticObject.guid);
                        failedObjects.Add(staticObject.guid);
                        return;
                    }

                    #endregion static object removed
                }
            } catch (Exception e) {
                // The name variable only tells which branch was reached. It is empty if the
                // exception came before the event check passed.
                profile.logIt(@"Exception in simconnect_OnRecvEventObjectAddremove" + e.Message);
                profile.logIt(@"method: " + name);
                profile.logIt(e.StackTrace);
            }
        }

        /// <summary>
        /// All by-type data is ignored while the simulation is paused. Only GET_AI_POSITION_DATA
        /// replies are processed; every other request id falls out of the switch.
        /// </summary>
        private void simconnect_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data) {
            if (SimPaused) {
                return;
            }

            try {
                switch ((DATA_REQUESTS)data.dwRequestID) {
                    case DATA_REQUESTS.GET_AI_POSITION_DATA:
                        lastAiUpdate = DateTime.Now;
                        // Each reply carries one aiPositionStruct, which is kept in the aiData
                        // field. User-controlled objects stop here.
                        aiData = (aiPositionStruct)data.dwData[0];
                        if (aiData.isUserSim != 0) return;
                        {
                            #region ai known? --> update else --> expand list

                            // A known object id is updated in place. An unknown one becomes a new
                            // AiAircraft, so realAi keeps at most one entry per object id.
                            bool done = false;
                            foreach (AiAircraft real in realAi) {
                                if (real.objectId != data.dwObjectID) continue;
                                done = true;
                                // The altitude is reduced by the static CG-to-ground offset, so
                                // the stored value is ground-referenced, as for a new aircraft
                                // below.
                                real.update(aiData.latitude, aiData.longitude, aiData.altitude - aiData.staticCgToGnd, aiData.heading, aiData.pitch, aiData.bank, aiData.trafficState);
                                break;
                            }
                            if (!done) {
                                // The type shown prefers atcModel, then atcType, and uses "???"
                                // when both are null or empty.
                                string type = @"???";
                                if (aiData.atcModel != null && aiData.atcModel.Length > 0) {
                                    type = aiData.atcModel;
                                } else {
                                    if (aiData.atcType != null && aiData.atcType.Length > 0)
                                        type = aiData.atcType;
                                }
                                AiAircraft model = new AiAircraft(data.dwObjectID, aiData.title, aiData.atcId, type, aiData.atcAirline, aiData.flightNumber, aiData.trafficState, aiData.numberOfEngines, aiData.engineType, aiData.wingspan, new GeoLocation(aiData.latitude, aiData.longitude, aiData.altitude - aiData.staticCgToGnd));
                                realAi.Add(model);
                            }

                            #endregion ai known? --> update else --> expand list

                            #region known AI in transfer --> sleep state?

                            // A transfer aircraft that has arrived and reports sleep is removed
                            // from the simulator. One that has not arrived and reports landing is
                            // marked as arrived. Both cases return early and skip the conflict
                            // check below.
                            foreach (AiInTransfer aiTrans in aiTransList) {
                                if (aiTrans.objectId != data.dwObjectID) continue;

                                if (aiTrans.arrived && aiData.trafficState.ToLower().Equals(@"sleep")) {
                                    simconnect.AIRemoveObject(data.dwObjectID, DATA_REQUESTS.GENERIC_REMOVE);
                                    return;
                                }
                                if (!aiTrans.arrived && aiData.trafficState.ToLower().Equals(@"landing")) {
                                    aiTrans.arrived = true;
                                    return;
                                }
                            }

                            #endregion known AI in transfer --> sleep state?

                            #region AI traffic conflicts

                            // A conflict with a static aircraft means the centres are closer than
                            // half the AI wingspan plus the static aircraft's stored Wingspan. For
                            // example, with 100 and 60, any distance under 110 counts.
                            GeoLocation otherAi = new GeoLocation(aiData.latitude, aiData.longitude);
                            bool trafficConflict = false;
                            bool isStatic = false;
                            foreach (StaticAircraft staticAi in staticAircraft) {
                                // The AI may itself be one of the placed static aircraft. In that
                                // case the search stops and any conflict flagged earlier in the
                                // loop is cleared.
                                if (staticAi.objectId == data.dwObjectID) {
                                    isStatic = true;
                                    trafficConflict = false;
                                    break;
                                }
                                double dist = GeoCalc.distanceFeet(staticAi.location, otherAi);
                                if (dist < ((aiData.wingspan * 0.5) + staticAi.location.Wingspan))
                                    trafficConflict = true;
                            }
                            // Static objects are only checked to find out whether the AI is one of
                            // them. No distance test is made against them.
                            if (!isStatic) {
                                foreach (StaticObject staticObject in staticObjects.Values) {
                                    if (staticObject.objectId == data.dwObjectID) {
                                        isStatic = true;
                                        trafficConflict = false;
                                        break;
                                    }
                                }
                            }
                            if (!isStatic) {
                                // The gate tests run only for AI objects that are not static and
                                // only while no conflict is flagged yet. Any point under 30 feet
                                // from either selected gate counts as a conflict, and a null gate
                                // is skipped.
                                if (!trafficConflict && profile.database.arrivalGate != null) {
                                    double dist = GeoCalc.distanceFeet(otherAi, profile.database.arrivalGate.MyLocation);
                                    if (dist < 30)
                                        trafficConflict = true;
                                }
                                if (!trafficConflict && profile.database.departureGate != null) {
                                    double dist = GeoCalc.distanceFeet(otherAi, profile.database.departureGate.MyLocation);
                                    if (dist < 30)
                                        trafficConflict = true;
                                }
                            }
                            // A conflicting AI is moved to the fixed position in setZero and then
                            // given the flight plan file TPL.pln from the config folder.
                            if (trafficConflict) {
                                setPositionStruct setZero = new setPositionStruct
                                {
                                    latitude = 0,
                                    longitude = -90,
                                    altitude = -100,
                                    pitch = 3,
                                    bank = 3,
                                    heading = 0,
                                    speed = 0
                                };
                                simconnect.SetDataOnSimObject(DEFINITIONS.SET_POSITIONSTRUCT, data.dwObjectID, 0, setZero);

                                FileInfo fi = new FileInfo(Path.Combine(profile.configPath, @"TPL.pln"));
                                // The deletion plan is written only when the file is missing, so
                                // an existing TPL.pln is reused unchanged.
                                if (!fi.Exists) {
                                    AiFlightPlan aiFP = new AiFlightPlan(fi.FullName);
                                    aiFP.writeDeletionPlanToFile();
                                }
                                simconnect.AISetAircraftFlightPlan(data.dwObjectID, fi.FullName, DATA_REQUESTS.SEND_FPLAN);
                            }

                            #endregion AI traffic conflicts
                        }
                        break;
                }
            } catch (Exception e) {
                // Any failure while processing a report is logged as a stack trace only, and the
                // report is dropped.
                profile.logIt(@"Ex: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Registers T as the layout SimConnect uses to marshal client data received under dwID. It
        /// requires a live simconnect connection.
        /// </summary>
        public void RegisterClientDataDefineStruct<T>(Enum dwID) {
            this.simconnect.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, T>(dwID);
        }

        /// <summary>
        /// The listed exception codes are treated as creation failures. The handler cannot tell
        /// which request failed, so it picks the oldest head entry across the two creation FIFOs.
        /// </summary>
        private void simconnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data) {
            Console.WriteLine(@"Exception received: " + data.dwException + @" from " + data.dwSendID);
            bool writeException = true;
            if (data.dwException == 22 || data.dwException == 31 || data.dwException == 32 || data.dwException == 33 ||
                data.dwException == 34 || data.dwException == 35 || data.dwException == 36 || data.dwException == 37) {
                StaticAircraft createAi = null;
                StaticObject createObject = null;
                if (createAiFIFO.Count > 0) {
                    createAi = createAiFIFO[0];
                }
                if (createObjectsFIFO.Count > 0) {
                    createObject = createObjectsFIFO[0];
                }
                // When both FIFOs have a head entry, the earlier createTimestamp is kept. On equal
                // timestamps the aircraft is kept, because only a strictly older object clears
                // createAi.
                if (createAi != null && createObject != null) {
                    if (createObject.createTimestamp < createAi.createTimestamp) {
                        createAi = null;
                    } else {
                        createObject = null;
                    }
                }

                // A failed static object is dequeued and recorded in failedObjects, with no retry.
                if (createObject != null) {
                    createObjectsFIFO.RemoveAt(0);
                    if (Definitions.creationLog) profile.logIt(@"Model error - object suppressed");
                    failedObjects.Add(createObject.guid);
                    return;
                }
                if (createAi != null) {
                    createAiFIFO.RemoveAt(0);
                    // modelError marks an aircraft that has already been retried with the
                    // replacement model. A second failure is suppressed and recorded instead of
                    // looping.
                    if (createAi.modelError) {
                        if (Definitions.creationLog) profile.logIt(@"Model error - position suppressed");
                        failedObjects.Add(createAi.guid);
                        return;
                    }
                    SIMCONNECT_DATA_INITPOSITION mInitPos = new SIMCONNECT_DATA_INITPOSITION();
                    mInitPos.Altitude = createAi.location.Altitude;
                    // An on-ground placement with zero altitude is sent with an altitude of 20000
                    // instead.
                    if (mInitPos.Altitude == 0 && createAi.location.OnGround > 0) mInitPos.Altitude = 20000;
                    mInitPos.Latitude = createAi.location.Latitude;
                    mInitPos.Longitude = createAi.location.Longitude;
                    // Location angles are stored in radians and converted here, because the init
                    // position takes degrees.
                    mInitPos.Pitch = GeoCalc.RadiansToDegrees(createAi.location.Pitch);
                    mInitPos.Bank = GeoCalc.RadiansToDegrees(createAi.location.Bank);
                    mInitPos.Heading = GeoCalc.RadiansToDegrees(createAi.location.Heading);
                    mInitPos.OnGround = Convert.ToUInt32(createAi.location.OnGround);
                    // A positive Speed is divided by Definitions.NmInFeet and multiplied by 3600.
                    // Zero or negative speed becomes 0.
                    mInitPos.Airspeed = Convert.ToUInt32((createAi.location.Speed > 0 ? createAi.location.Speed / Definitions.NmInFeet : 0) * 60 * 60);
                    // -1 means no free request offset. The aircraft has already been dequeued, so
                    // it is then dropped without a retry and without a failedObjects entry.
                    int cro = this.GetFreeCreateRequestOffset();
                    if (cro != -1) {
                        createAi.baseCreateRequest = DATA_REQUESTS.REQUEST_AI_BASE;
                        createAi.createRequestOffset = cro;

                        // The replacement is created as a simulated object or as a non-ATC
                        // aircraft, depending on profile.AsObjects. Both use the bound create
                        // request built from the offset just assigned.
                        if (profile.AsObjects) {
                            if (Definitions.creationLog) profile.logIt(@"Default replacement create");
                            this.simconnect.AICreateSimulatedObject(profile.DefaultReplacement, mInitPos, createAi.boundCreateRequest());
                        } else {
                            if (Definitions.creationLog) profile.logIt(@"Default replacement AI acft create");
                            this.simconnect.AICreateNonATCAircraft(profile.DefaultReplacement, @"ERR", mInitPos, createAi.boundCreateRequest());
                        }
                        // The retried aircraft is re-queued at the end with a fresh timestamp and
                        // the error flag set, so a later failure is matched to it by age.
                        createAi.modelError = true;
                        createAi.createTimestamp = DateTime.Now;
                        createAiFIFO.Add(createAi);
                    }
                }
                // Handled creation failures are logged only when creation logging is on. The same
                // applies to codes 3 and 11 below.
                writeException = false;
            }
            if (data.dwException == 3)
                writeException = false;
            if (data.dwException == 11)
                writeException = false;
            if (writeException || Definitions.creationLog)
                profile.logIt(@"Exception received: " + data.dwException + @" from " + data.dwSendID);
        }

        private void simconnect_OnRecvSystemState(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE recEvent) {
            switch ((DATA_REQUESTS)recEvent.dwRequestID) {
                // A state of 1 while SimulationRunning is true enables the fly button and requests
                // the user aircraft data once. Any other state disables the six action buttons.
                case DATA_REQUESTS.SYSTEM_STATE:
                    Console.WriteLine(@"System State " + recEvent.dwInteger);
                    if (recEvent.dwInteger == 1 && SimulationRunning) {
                        aircraftInitialized = false;
                        setWantToFlyButton(true);
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_USER_AC_DATA, DEFINITIONS.AC_POSITIONSTRUCT,
                                                                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                                                SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                                                                0, 0, 0);
                    } else {
                        setWantToFlyButton(false);
                        setWarpButton(false);
                        setSaveButton(false);
                        setDestinationsButton(false);
                        setInventoryButton(false);
                        setGeLiveButton(false);
                    }
                    break;

                case DATA_REQUESTS.AIRCRAFT_STATE:
                    break;

                // The reply string is the active flight plan path. It is loaded only if the file
                // exists, so the export for the selected model can run with a null plan.
                case DATA_REQUESTS.REQUEST_FLIGHT_PLAN:
                    AiFlightPlan fp = null;
                    if (recEvent.szString != null && recEvent.szString.Length > 0 && File.Exists(recEvent.szString))
                        fp = new AiFlightPlan(recEvent.szString);
                    myKmlHandler.KmlExportLookAt(((ComboItem)comboBoxPlaneModels.SelectedItem).guid, fp);
                    // Without a viewer the file stays written and the connection stays up.
                    try {
                        Process.Start(profile.tempKmzFile);
                    } catch {
                        MessageBox.Show("Opening Google Earth failed!");
                    }
                    break;

                case DATA_REQUESTS.FLIGHTPLAN_ACTIVE:
                    // An empty reply or a missing file leaves the current plan as it was. A loaded
                    // plan re-arms the auto-pause and rebuilds the sim menu.
                    if (recEvent.szString != null && recEvent.szString.Length > 0) {
                        FileInfo fInfo = new FileInfo(recEvent.szString);
                        if (fInfo.Exists) {
                            currentFlightPlan = new FlightPlan(fInfo.FullName);
                            autoPauseTriggered = false;
                            CreateSimMenu();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Reacts to simulator file events that arrive with a file name.
        /// </summary>
        private void simconnect_OnRecvEventFilename(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME recEvent) {
            switch (recEvent.uEventID) {
                case (uint)EVENT.SIMSTART:
                    // The start event is ignored until the view is ready and the simulation is
                    // running. When it is handled, it resets the logbook and user state,
                    // re-enables the actions, closes the destination finder and asks again for the
                    // user aircraft and the sim state.
                    if (ViewReady && SimulationRunning) {
                        ResetLogbook();
                        aircraftInitialized = false;
                        userWarped = false;
                        setWantToFlyButton(true);
                        setGeLiveButton(true);
                        setWarpButton(true);
                        setSaveButton(true);
                        setDestinationsButton(true);
                        setInventoryButton(true);
                        reloadCombobox = true;
                        if (myDestFinderWindow != null)
                            myDestFinderWindow.Close();
                        if (Definitions.TrackStartup)
                            Console.WriteLine(@"AC load");
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_USER_AC_DATA, DEFINITIONS.AC_POSITIONSTRUCT,
                                                                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                                                SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                                                                0, 0, 0);
                        simconnect.RequestSystemState(DATA_REQUESTS.SYSTEM_STATE, @"Sim");
                        SimSystemState = true;
                    }
                break;

                case (uint)EVENT.FLIGHTLOAD:
                    aircraftInitialized = false;
                    if (Definitions.TrackStartup)
                        Console.WriteLine(@"Flight load");
                    ResetLogbook();
                    Cursor.Current = Cursors.Default;
                    // setTime is cleared before SetUTCTimestamp runs, so the timestamp is applied
                    // only on the first flight load after it is set.
                    if (setTime) {
                        setTime = false;
                        SetUTCTimestamp();
                    }
                    // Placed models are removed on every flight load, and the model combo box is
                    // marked for reloading.
                    RemoveAllModels();
                    SimLoading = false;
                    reloadCombobox = true;
                    if (myDestFinderWindow != null)
                        myDestFinderWindow.Close();
                    simconnect.RequestSystemState(DATA_REQUESTS.SYSTEM_STATE, @"Sim");
                    break;

                case (uint)EVENT.FLIGHTSAVE:
                    // Every save event is ignored unless flightSaveRequests is positive. Each
                    // counted save removes one SavedTypeFIFO entry in order, so the FIFO must hold
                    // at least as many entries as the counter.
                    if (flightSaveRequests > 0) {
                        flightSaveRequests--;
                        SAVE_TYPE mySave = SavedTypeFIFO[0];
                        SavedTypeFIFO.RemoveAt(0);
                        // A final save requests the finished-save data. Other save types request
                        // the save-for-load data only while flightToLoad is set.
                        if (mySave == SAVE_TYPE.FINAL_SAVE) {
                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_SAVE_FINISHED, DEFINITIONS.AC_POSITIONSTRUCT,
                                                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                                SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                                                0, 0, 0);
                        } else {
                            if (flightToLoad != null) {
                                simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_SAVE_FOR_LOAD_FINISHED, DEFINITIONS.AC_POSITIONSTRUCT,
                                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                                0, 0, 0);
                            }
                        }
                    }
                    simconnect.RequestSystemState(DATA_REQUESTS.SYSTEM_STATE, @"Sim");
                break;
                case (uint)EVENT.FLIGHTPLANACTIVATED:
                    // The plan is cleared first, so a missing file leaves no active plan instead
                    // of the old one.
                    currentFlightPlan = null;
                    FileInfo fileInfo = new FileInfo(recEvent.szFileName);
                    if (fileInfo.Exists) {
                        currentFlightPlan = new FlightPlan(fileInfo.FullName);
                        autoPauseTriggered = false;
                        CreateSimMenu();
                    }
                    break;
                case (uint)EVENT.FLIGHTPLANDEACTIVATED:
                    // Deactivation also turns acceleration off.
                    currentFlightPlan = null;
                    AccelerationActive = false;
                    break;
            }
        }

        #region Utilities

        /// <summary>
        /// Pads single digits with a leading zero and keeps only the last three characters of
        /// values from 100 up. For example, 5 gives "05", 42 gives "42" and 1234 gives "234".
        /// </summary>
        private string make2Digits(int val) {
            string retVal = val + @"";
            if (val < 10) {
                retVal = @"0" + retVal;
            }
            if (val >= 100) {
                retVal = retVal.Substring(retVal.Length - 3);
            }
            return retVal;
        }

        #endregion Utilities
    }
}
