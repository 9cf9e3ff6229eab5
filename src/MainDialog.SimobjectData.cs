/*
 * Dispatches each SimConnect sim-object data reply to the main dialog by its request ID. One
 * handler therefore drives object and aircraft spawning, save and load file handling, the
 * once-per-second user aircraft loop, the time machine, flight logging and the GE live export. The
 * cases share the dialog's fields: userPosition, the static object and aircraft collections, the
 * creation FIFOs, the current log entry and the pair lastSimRate/newSimRate. Several cases start
 * or stop other periodic requests, so call order matters: INITIALIZE_LOOP steps the sim rate back
 * to 1 and then hands over to USER_DATA_LOOP. That loop in turn fires GET_SLUNG_DATA, REQUEST_TIME
 * and creation requests, whose replies come back here. Every exception ends in one catch that logs
 * it and may close the connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Helpers;

namespace WhereAreMyAircraft
{
    public partial class MainDialog : Form
    {
        /// <summary>
        /// Runs for each SIMCONNECT_RECV_SIMOBJECT_DATA message. data.dwRequestID picks the case,
        /// and data.dwData[0] is cast to the struct that belongs to that request's data definition,
        /// so a definition that doesn't match makes the cast throw into the outer catch. Several
        /// cases return early and skip the rest of their own work for that reply.
        /// </summary>
        private void simconnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // Only some cases overwrite this label, so an exception in a case that never sets it
            // is logged as "root".
            String methodName = "root";
            try
            {
                switch ((DATA_REQUESTS)data.dwRequestID)
                {
                    // Any reply to this request ends the movement in progress; the reply's data is
                    // not read.
                    case DATA_REQUESTS.GET_MOVE_FINISHED:
                        methodName = "GET_MOVE_FINISHED";
                        movementInProgress = false;
                        break;

                    case DATA_REQUESTS.GET_OBJECT_DATA:
                        // Copies the CG-to-ground height into the first static object whose
                        // SimConnect ID matches the reply's object; a reply for an unknown object
                        // changes nothing.
                        foreach (StaticObject iObj in staticObjects.Values)
                        {
                            if (iObj.objectId == data.dwObjectID)
                            {
                                iObj.staticCgToGround = ((objectDataStruct)data.dwData[0]).staticCgToGround;
                                break;
                            }
                        }
                        break;

                    case DATA_REQUESTS.GET_SLUNG_DATA:
                        // GET_SLUNG_DATA is sent to every static object while the user aircraft
                        // reports a sling load and slungObject is null. Each object answering with
                        // a positive attach flag is stored here, so if several answer that way the
                        // last reply wins.
                        if (((slungDataStruct)data.dwData[0]).isAttachedToSling > 0)
                        {
                            foreach (StaticObject iObj in staticObjects.Values)
                            {
                                if (iObj.objectId == data.dwObjectID)
                                {
                                    slungObject = iObj;
                                    break;
                                }
                            }
                        }

                        break;

                    case DATA_REQUESTS.PREPARE_JUMP_TIMER:
                        // Stores the starting altitude, then subscribes the same object to
                        // altitude replies on every visual frame; jumpingUp starts true, so the
                        // first frames raise the object.
                        initialAlt.altitude = ((altitudeStruct)data.dwData[0]).altitude;
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.JUMP_TIMER_LOOP, DEFINITIONS.OBJECT_ALT_DATA, data.dwObjectID, SIMCONNECT_PERIOD.VISUAL_FRAME, 0, 0, 0, 0);
                        jumpingUp = true;
                        break;

                    case DATA_REQUESTS.JUMP_TIMER_LOOP:
                        currentAlt = (altitudeStruct)data.dwData[0];
                        // Bounces the object between 1 and 4 units above its start by 0.1 per
                        // visual frame. It rises while jumpingUp, flips to falling once it is more
                        // than 4 above, and flips back once it is less than 1 above. Example:
                        // starting at 100 it climbs until past 104, then sinks until below 101.
                        if (currentAlt.altitude - initialAlt.altitude > 4 && jumpingUp)
                        {
                            jumpingUp = false;
                        }
                        if (currentAlt.altitude - initialAlt.altitude < 1 && !jumpingUp)
                        {
                            jumpingUp = true;
                        }
                        if (jumpingUp)
                        {
                            currentAlt.altitude = currentAlt.altitude + 0.1;
                            simconnect.SetDataOnSimObject(DEFINITIONS.OBJECT_ALT_DATA, data.dwObjectID, 0, currentAlt);
                        }
                        else
                        {
                            currentAlt.altitude = currentAlt.altitude - 0.1;
                            simconnect.SetDataOnSimObject(DEFINITIONS.OBJECT_ALT_DATA, data.dwObjectID, 0, currentAlt);
                        }
                        break;

                    case DATA_REQUESTS.REQUEST_OBJECT_POSITION:
                        methodName = "REQUEST_OBJECT_POSITION";
                        // Writes the position the sim now reports for the slung object into the
                        // database, keeping the rest of its stored location and marking it on
                        // ground. slungObject is then cleared so the next pickup is detected
                        // again. slungObject must have been set by a GET_SLUNG_DATA reply; if it
                        // is null, the clone throws and the catch logs REQUEST_OBJECT_POSITION.
                        setPositionStruct loc1 = (setPositionStruct)data.dwData[0];
                        GeoLocation newLoc1 = slungObject.location.clone();
                        newLoc1.Latitude = loc1.latitude;
                        newLoc1.Longitude = loc1.longitude;
                        newLoc1.Altitude = loc1.altitude;
                        newLoc1.OnGround = 1;
                        profile.UpdateSceneryInDataBase(slungObject.guid, newLoc1);
                        slungObject = null;
                        break;

                    case DATA_REQUESTS.ADJUST_MODEL_ALT:
                        methodName = "ADJUST_MODEL_ALT";
                        // Echoes the object's own position back with 30 added to the altitude and
                        // speed forced to 0; latitude, longitude and attitude stay as reported.
                        // Example: a reported altitude of 250 is sent back as 280.
                        setPositionStruct newLoc = (setPositionStruct)data.dwData[0];
                        setPositionStruct iLoc;
                        iLoc.latitude = newLoc.latitude;
                        iLoc.longitude = newLoc.longitude;
                        iLoc.altitude = newLoc.altitude + 30; /* increase the altitude by 30 ft */
                        iLoc.pitch = newLoc.pitch;
                        iLoc.bank = newLoc.bank;
                        iLoc.heading = newLoc.heading;
                        iLoc.speed = 0;
                        simconnect.SetDataOnSimObject(DEFINITIONS.SET_POSITIONSTRUCT, data.dwObjectID, 0, iLoc);
                        break;

                    case DATA_REQUESTS.INITIALZIE_OBJECT:
                        // When this reply arrives, the object is sent three priority client events
                        // in order: engine stop, gear down, flaps up, each with data 1.
                        initObjectStruct iStruct = (initObjectStruct)data.dwData[0];
                        simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.ENGINE_STOP, 1, NOTIFICATION_GROUPS.GROUP2, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.GEAR_DOWN, 1, NOTIFICATION_GROUPS.GROUP2, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.FLAPS_UP, 1, NOTIFICATION_GROUPS.GROUP2, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        break;

                    case DATA_REQUESTS.GET_SAVE_FINISHED:
                        methodName = "GET_SAVE_FINISHED";
                        // removed records whether the head of SavedFlightsFIFO has already been
                        // dropped, so the catch below drops it at most once and a failing entry
                        // cannot block the queue.
                        bool removed = false;
                        try
                        {
                            // Works on the oldest pending save only. The weather file shares its
                            // path with the extension swapped, e.g. folder/Flight1.flt pairs with
                            // folder/Flight1.wx.
                            if (SavedFlightsFIFO.Count > 0)
                            {
                                FileInfo oldFileInfo = new FileInfo(SavedFlightsFIFO[0]);
                                FileInfo oldInfoWx = new FileInfo(SavedFlightsFIFO[0].Substring(0, SavedFlightsFIFO[0].Length - oldFileInfo.Extension.Length) + ".wx");
                                SavedSimText oldFileText;
                                SavedSimXml oldFileXml;
                                // A .flt extension, compared case-insensitively, goes through the
                                // text reader and any other extension through the XML reader;
                                // ResetATC is called on whichever one was opened.
                                if (oldFileInfo.Extension.ToLower().Equals(".flt"))
                                {
                                    oldFileText = new SavedSimText(oldFileInfo.FullName);
                                    oldFileText.ResetATC();
                                }
                                else
                                {
                                    oldFileXml = new SavedSimXml(oldFileInfo.FullName);
                                    oldFileXml.ResetATC();
                                }

                                SavedFlightsFIFO.RemoveAt(0);
                                removed = true;

                                DirectoryInfo docDir = new DirectoryInfo(profile.wamaDocumentsPath);
                                // Deletes every .fssave file in the documents folder and skips,
                                // without a message, any file that can't be deleted.
                                foreach (FileInfo fileInfo in docDir.GetFiles("*.fssave"))
                                {
                                    try
                                    {
                                        fileInfo.Delete();
                                    }
                                    catch { }
                                }
                                if (oldInfoWx.Exists)
                                {
                                    // Renaming to end in .wxsav keeps the weather file out of the
                                    // *.wx cleanup below. MoveTo updates oldInfoWx to its new
                                    // path, so the second MoveTo moves the renamed file on to
                                    // POSFLIGHT_DEFAULT.wx in the flight's own folder. The cleanup
                                    // spares only names containing POSFLIGHT_CURRENT.
                                    oldInfoWx.MoveTo(oldInfoWx.FullName + "sav"); // Attention next line destroys original file!!!
                                    foreach (FileInfo fileInfo in docDir.GetFiles("*.wx"))
                                    {
                                        try
                                        {
                                            if (!fileInfo.Name.Contains("POSFLIGHT_CURRENT")) fileInfo.Delete();
                                        }
                                        catch { }
                                    }
                                    oldInfoWx.MoveTo(System.IO.Path.Combine(oldFileInfo.DirectoryName, "POSFLIGHT_DEFAULT.wx"));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // On any failure the head entry is still dropped if that hasn't
                            // happened yet, and the message is logged under the case name.
                            if (!removed && SavedFlightsFIFO.Count > 0) SavedFlightsFIFO.RemoveAt(0);
                            profile.logIt("GET_SAVE_FINISHED: " + ex.Message);
                        }

                        break;

                    case DATA_REQUESTS.GET_SAVE_FOR_LOAD_FINISHED:
                        methodName = "GET_SAVE_FOR_LOAD_FINISHED";
                        // flightToLoad works as a one-shot trigger: it is cleared at the end, so
                        // later replies do nothing until a new flight is chosen.
                        if (flightToLoad != null)
                        {
                            // Step 1 : Check existing wx-file
                            FileInfo oldFileInfo = new FileInfo(System.IO.Path.Combine(profile.wamaDocumentsPath, "POSFLIGHT_CURRENT.wx"));

                            // Step2: Load the flight
                            FileInfo newFileInfo = new FileInfo(flightToLoad);
                            FileInfo newInfoWx = new FileInfo(flightToLoad.Substring(0, flightToLoad.Length - newFileInfo.Extension.Length) + ".wx");

                            // The target's own .wx is removed first because FileInfo.MoveTo throws
                            // when the destination already exists.
                            if (newInfoWx.Exists) newInfoWx.Delete(); // Wegputzen der wx-Datei
                            if (oldFileInfo.Exists) oldFileInfo.MoveTo(newInfoWx.FullName); // Umbenennen - denn die Game mï¿½chte den vorhandenen Weatherset aus der wx-Datei weghaben

                            if (newFileInfo.Extension.ToLower().Equals(".flt"))
                            {
                                SavedSimText newSavedFile = new SavedSimText(newFileInfo.FullName);
                                // With the local-time radio button checked, the sim's current
                                // local year, day of year and time are written into the flight
                                // file and setTime is cleared. Otherwise the file keeps its time
                                // and setTime is raised instead.
                                if (rbLocal.Checked)
                                {
                                    setTime = false;
                                    newSavedFile.SetNewTime(simTime.localYear, simTime.localDayOfYear, simTime.localTime);
                                }
                                else
                                {
                                    setTime = true;
                                }
                            }
                            else
                            {
                                SavedSimXml newSavedFile = new SavedSimXml(newFileInfo.FullName);
                                if (rbLocal.Checked)
                                {
                                    setTime = false;
                                    newSavedFile.SetNewTime(simTime.localYear, simTime.localDayOfYear, simTime.localTime);
                                }
                                else
                                {
                                    setTime = true;
                                }
                            }

                            // With an alternate database path set, the weather and flight files
                            // are copied there, overwriting files of the same name, and FlightLoad
                            // gets the bare file name. Without one, the full path is passed.
                            if (profile.AlternateDataBasePath != null && profile.AlternateDataBasePath.Length > 0)
                            {
                                if (oldFileInfo.Exists) oldFileInfo.CopyTo(System.IO.Path.Combine(profile.AlternateDataBasePath, newInfoWx.Name), true);
                                newFileInfo.CopyTo(System.IO.Path.Combine(profile.AlternateDataBasePath, newFileInfo.Name), true);
                                simconnect.FlightLoad(newFileInfo.Name);
                            }
                            else
                            {
                                simconnect.FlightLoad(flightToLoad);
                            }

                            // A situation reset follows the load request; reloadArmed is then
                            // raised.
                            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.SITUATION_RESET, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);

                            reloadArmed = true;
                            flightToLoad = null; /*do not continue!*/
                        }

                        break;

                    case DATA_REQUESTS.MOVEMENT_DATA_LOOP:
                        // Replies that arrive while the sim is paused are dropped before any field
                        // changes, so userPosition keeps its last values.
                        if (SimPaused) return; /* ignore while simulator is paused */
                        methodName = "MOVEMENT_DATA_LOOP";
                        acPositionStruct movementData = (acPositionStruct)data.dwData[0];

                        // userPosition is created from the first reply. Wingspan is stored as half
                        // the reported span, and this loop, unlike the user loop, copies OnGround
                        // at once.
                        if (userPosition == null)
                        {
                            userPosition = new GeoLocation(movementData.latitude, movementData.longitude);
                        }

                        userPosition.Title = movementData.title != null ? movementData.title : "";
                        userPosition.Latitude = movementData.latitude;
                        userPosition.Longitude = movementData.longitude;
                        userPosition.Altitude = movementData.altitude;
                        userPosition.Pitch = movementData.pitch;
                        userPosition.Bank = movementData.bank;
                        userPosition.Heading = movementData.heading;
                        userPosition.Speed = movementData.longinalSpeed;
                        userPosition.Wingspan = movementData.wingspan * 0.5;
                        userPosition.OnGround = movementData.onGround;
                        userPosition.NumberOfEngines = movementData.numberOfEngines;
                        userPosition.EngineType = movementData.engineType;

                        if (lockedObject != null && !lockedObject.shift) 
                        {
                            // A locked object not marked shift is kept 20 feet ahead of the user
                            // along the user's heading; dividing by NmInFeet turns the 20 feet
                            // into nautical miles for FindPointAtDistanceFrom. Its altitude is the
                            // found point's altitude plus this reply's staticCgToGround, with
                            // pitch, bank and speed set to zero.
                            GeoLocation loc = GeoCalc.FindPointAtDistanceFrom(userPosition, GeoCalc.RadiansToDegrees(userPosition.Heading), (20.0 / Definitions.NmInFeet));
                            lockedObject.location.Latitude = loc.Latitude;
                            lockedObject.location.Longitude = loc.Longitude;
                            lockedObject.location.Heading = movementData.heading;

                            setPositionStruct objectLoc;
                            objectLoc.latitude = loc.Latitude;
                            objectLoc.longitude = loc.Longitude;
                            objectLoc.altitude = loc.Altitude + movementData.staticCgToGround;
                            objectLoc.pitch = 0;
                            objectLoc.bank = 0;
                            objectLoc.heading = movementData.heading;
                            objectLoc.speed = 0;
                            simconnect.SetDataOnSimObject(DEFINITIONS.SET_POSITIONSTRUCT, lockedObject.objectId, 0, objectLoc);
                        }

                        // The movement loop stops itself once at least 2 seconds have passed since
                        // movementCycleTimeout and no object is locked. PERIOD.NEVER cancels the
                        // subscription; while an object is locked, the loop keeps running.
                        long movementTicks = System.DateTime.Now.Ticks - movementCycleTimeout.Ticks;
                        TimeSpan movementCylceDuration = new TimeSpan(movementTicks);
                        if (movementCylceDuration.TotalSeconds >= 2 && lockedObject == null)
                        {
                            movementCycleRunning = false;
                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.MOVEMENT_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                        }

                        break;

                    case DATA_REQUESTS.REQUEST_NEXT_PAGE:
                        // Asks the current menu to show itself again through the open connection.
                        currentMenu.ShowMenu(simconnect);
                        break;

                    case DATA_REQUESTS.GET_USER_AC_DATA:
                        // Takes a snapshot of cruise speed, elevator position, and throttle,
                        // mixture and combustion for engines 1 to 4 into the restore structs.
                        acPositionStruct userAc = (acPositionStruct)data.dwData[0];

                        estimatedCruiseSpeed = userAc.estimatedCruiseSpeed;
                        restoreElevator.elevatorPosition = userAc.elevatorPosition;
                        restoreCombustion.throttle_1 = userAc.throttle_1;
                        restoreCombustion.throttle_2 = userAc.throttle_2;
                        restoreCombustion.throttle_3 = userAc.throttle_3;
                        restoreCombustion.throttle_4 = userAc.throttle_4;

                        restoreCombustion.mixture_1 = userAc.mixture_1;
                        restoreCombustion.mixture_2 = userAc.mixture_2;
                        restoreCombustion.mixture_3 = userAc.mixture_3;
                        restoreCombustion.mixture_4 = userAc.mixture_4;

                        restoreCombustion.combustion_1 = userAc.combustion_1;
                        restoreCombustion.combustion_2 = userAc.combustion_2;
                        restoreCombustion.combustion_3 = userAc.combustion_3;
                        restoreCombustion.combustion_4 = userAc.combustion_4;

                        // Rebuilds both payload data definitions from scratch, mapping sim station
                        // i+1 to dictionary key i. Example: 3 stations give keys 0, 1 and 2 and
                        // the variables PAYLOAD STATION WEIGHT:1 to :3. Names and weights are then
                        // requested once with the TAGGED flag. With zero stations, the old
                        // dictionary and definitions stay as they were.
                        if (userAc.payloadStationCount > 0)
                        {
                            payloadStations = new Dictionary<uint, Database.PayloadStation>();
                            simconnect.ClearDataDefinition(DEFINITIONS.PAYLOAD_WEIGHT_DATA);
                            simconnect.ClearDataDefinition(DEFINITIONS.PAYLOAD_NAME_DATA);
                            for (uint i = 0; i < userAc.payloadStationCount; i++)
                            {
                                Database.PayloadStation ps = new Database.PayloadStation();
                                ps.stationId = i + 1;
                                payloadStations.Add(i, ps);
                                simconnect.AddToDataDefinition(DEFINITIONS.PAYLOAD_WEIGHT_DATA, "PAYLOAD STATION WEIGHT:" + (i + 1), "Pounds", SIMCONNECT_DATATYPE.FLOAT64, 0, i);
                                simconnect.AddToDataDefinition(DEFINITIONS.PAYLOAD_NAME_DATA, "PAYLOAD STATION NAME:" + (i + 1), null, SIMCONNECT_DATATYPE.STRING256, 0, i);
                            }
                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_PAYLOAD_NAMES, DEFINITIONS.PAYLOAD_NAME_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.TAGGED, 0, 0, 0);
                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_PAYLOAD_WEIGHTS, DEFINITIONS.PAYLOAD_WEIGHT_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.TAGGED, 0, 0, 0);
                        }

                        // aircraftInitialized is set even when the aircraft has no payload
                        // stations.
                        aircraftInitialized = true;
                        break;

                    case DATA_REQUESTS.GET_PAYLOAD_NAMES:
                        variablePayloadNameDataStruct stationNames = (variablePayloadNameDataStruct)data.dwData[0];
                        // Reply entry i goes to dictionary key i, matching the order in which the
                        // definitions were added; payloadStations must already have been built by
                        // GET_USER_AC_DATA.
                        for (uint i = 0; i < payloadStations.Count; i++)
                        {
                            payloadStations[i].stationName = stationNames.vars[i].name;
                        }
                        break;

                    case DATA_REQUESTS.GET_PAYLOAD_WEIGHTS:
                        // Keeps the whole weight reply and sets both the current and the default
                        // weight to the sim's value, so the default is what the aircraft carried
                        // when asked.
                        payloadWeights = (variablePayloadWeightDataStruct)data.dwData[0];
                        for (uint i = 0; i < payloadStations.Count; i++)
                        {
                            payloadStations[i].currentStationWeight = payloadWeights.vars[i].weight;
                            payloadStations[i].defaultStationWeight = payloadWeights.vars[i].weight;
                        }

                        // Each inventory item of the current position is attached to the station
                        // at its payloadStationIndex; items pointing at an index the aircraft
                        // lacks are skipped.
                        if (currentPos != null && currentPos.inventory != null)
                        {
                            foreach (Database.InventoryItem iItem in currentPos.inventory)
                            {
                                Database.PayloadStation pStation;
                                if (payloadStations.TryGetValue(iItem.payloadStationIndex, out pStation))
                                {
                                    pStation.AddItem(iItem);
                                }
                            }
                        }

                        break;

                    case DATA_REQUESTS.USER_DATA_LOOP:
                        // The main once-per-second loop; nothing is processed while the sim is
                        // loading, paused or not running.
                        if (SimLoading || SimPaused || !SimulationRunning) return;
                        methodName = "USER_DATA_LOOP";
                        userData = (acPositionStruct)data.dwData[0];
                        // initUserPos marks the first reply after userPosition was null, so the
                        // sim menu is built once at the end of this case.
                        bool initUserPos = false;

                        if (userPosition == null)
                        {
                            userPosition = new GeoLocation(userData.latitude, userData.longitude);
                            initUserPos = true;
                        }

                        // OnGround and ParkingBrakeOn are not copied here. Until the end of the
                        // case they still hold the previous tick's values, which the takeoff,
                        // landing and parking checks below compare against.
                        userPosition.Title = userData.title != null ? userData.title : "";
                        userPosition.Latitude = userData.latitude;
                        userPosition.Longitude = userData.longitude;
                        userPosition.Altitude = userData.altitude;
                        userPosition.Pitch = userData.pitch;
                        userPosition.Bank = userData.bank;
                        userPosition.Heading = userData.heading;
                        userPosition.Speed = userData.longinalSpeed;
                        userPosition.Wingspan = userData.wingspan * 0.5;
                        userPosition.Name = userData.nextWP;
                        userPosition.CruiseSpeed = userData.estimatedCruiseSpeed;
                        userPosition.NumberOfEngines = userData.numberOfEngines;
                        userPosition.EngineType = userData.engineType;

                        // CombustionRestored is a one-shot flag: the saved combustion, throttle
                        // and mixture struct is written back once. Engine 1's mixture is then
                        // divided by 100 and scaled to the 0 to 16383 event range. Example:
                        // mixture 100 sends 16383; mixture 50 sends 8192, because Convert.ToUInt32
                        // rounds 8191.5 to even.
                        if (CombustionRestored)
                        {
                            CombustionRestored = false;
                            simconnect.SetDataOnSimObject(DEFINITIONS.ENG_COMBUSTION, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, restoreCombustion);
                            // https://devsupport.flightsimulator.com/t/how-to-correctly-set-the-engine-mixture/1751
                            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.MIXTURE_SET, Convert.ToUInt32(16383 * (Convert.ToDouble(restoreCombustion.mixture_1)/100)), NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        // The restore snapshot is refreshed only while no objects, AI aircraft or
                        // transfers are waiting to be created; while any of the three is
                        // non-empty, the earlier snapshot is kept.
                        if (createObjectsFIFO.Count == 0 && createAiFIFO.Count == 0 && initTransferList.Count == 0)
                        {
                            restoreElevator.elevatorPosition = userData.elevatorPosition;

                            restoreCombustion.throttle_1 = userData.throttle_1;
                            restoreCombustion.throttle_2 = userData.throttle_2;
                            restoreCombustion.throttle_3 = userData.throttle_3;
                            restoreCombustion.throttle_4 = userData.throttle_4;

                            restoreCombustion.mixture_1 = userData.mixture_1;
                            restoreCombustion.mixture_2 = userData.mixture_2;
                            restoreCombustion.mixture_3 = userData.mixture_3;
                            restoreCombustion.mixture_4 = userData.mixture_4;

                            restoreCombustion.combustion_1 = userData.combustion_1;
                            restoreCombustion.combustion_2 = userData.combustion_2;
                            restoreCombustion.combustion_3 = userData.combustion_3;
                            restoreCombustion.combustion_4 = userData.combustion_4;
                        }

                        // The destinations button serves as a marker: while it is disabled, this
                        // reply enables the whole set of flight buttons.
                        if (!ibDestinations.Enabled)
                        {
                            setWantToFlyButton(true);
                            setWarpButton(true);
                            setSaveButton(true);
                            setDestinationsButton(true);
                            setInventoryButton(true);
                            setGeLiveButton(true);
                        }

                        // Autosave is enabled, FLIGHT SAVE!
                        if (profile.AutoSaveFlight)
                        {
                            // A flight autosave runs once more minutes than AutoSaveFlightInterval
                            // have passed since lastFlightAutosave. The name is a fixed prefix
                            // followed by the current year, month, day, hour and minute, and the
                            // file goes into the sim documents folder, which is created if
                            // missing.
                            long ticksSave = System.DateTime.Now.Ticks - lastFlightAutosave.Ticks;
                            TimeSpan sinceLastAutosave = new TimeSpan(ticksSave);
                            if (sinceLastAutosave.TotalMinutes > profile.AutoSaveFlightInterval)
                            {
                                lastFlightAutosave = DateTime.Now;
                                String filename = "WAMA_Autosave_" + DateTime.Now.Year + 
                                    make2Digits(DateTime.Now.Month) + 
                                    make2Digits(DateTime.Now.Day) + 
                                    make2Digits(DateTime.Now.Hour) + 
                                    make2Digits(DateTime.Now.Minute);
                                if (!Directory.Exists(profile.simDocumentsPath)) Directory.CreateDirectory(profile.simDocumentsPath);
                                filename = System.IO.Path.Combine(profile.simDocumentsPath, filename);
                                simconnect.FlightSave(filename, "Autosave", "By WAMA", 0);
                                autosavedFlights.Add(filename);
                                // Only the two newest autosaves are kept. When a third is added,
                                // every file named after the oldest, with any extension, is
                                // deleted; a delete error ends that cleanup without a message, but
                                // the name is still dropped from the list.
                                if (autosavedFlights.Count > 2)
                                {
                                    DirectoryInfo docDir = new DirectoryInfo(profile.simDocumentsPath);
                                    
                                    try
                                    {
                                        foreach (FileInfo fileInfo in docDir.GetFiles(System.IO.Path.GetFileName(autosavedFlights[0]) + ".*"))
                                        {
                                            fileInfo.Delete();
                                        }
                                    }
                                    catch { }
                                    autosavedFlights.RemoveAt(0);
                                }
                            }
                        }

                        // Each tick, lastSimRate takes over newSimRate, the rate requested on the
                        // previous tick.
                        if (lastSimRate != newSimRate)
                        {
                            lastSimRate = newSimRate;
                        }

                        // When the sim reports a new rate while acceleration is on, and that rate
                        // differs from the requested one, the reported rate wins. Doubling and
                        // halving below then start from the rate the sim actually runs. Example:
                        // requested 8 but reported 4 leaves lastSimRate at 4.
                        if (!lastReportedSimRate.Equals(userData.simulationRate))
                        {
                            lastReportedSimRate = userData.simulationRate;
                            if (AccelerationActive && !newSimRate.Equals(lastReportedSimRate))
                            {
                                lastSimRate = lastReportedSimRate;
                            }
                        }

                        // Deletes queued original screenshots. If one can't be deleted, the loop
                        // stops and that file stays first in line for the next tick.
                        while (screenShotDelete.Count > 0)
                        {
                            String fileToDelete = screenShotDelete[0];
                            try
                            {
                                System.IO.File.Delete(fileToDelete);
                                screenShotDelete.RemoveAt(0);
                            }
                            catch { break; }
                        }

                        // Each queued timestamp is a search pattern for the screenshots folder. If
                        // nothing matches, the fifth dash-separated field is raised by one, then
                        // the fourth, e.g. a-b-c-10-59 becomes a-b-c-10-60*.* and then
                        // a-b-c-11*.*. Both fields must parse as integers, or the exception ends
                        // the tick in the outer catch.
                        while (screenShotTimestamps.Count > 0)
                        {
                            String searchString = screenShotTimestamps[0];
                            FileInfo foundScreenShot = null;
                            foreach (FileInfo fInfo in profile.screenshotsDir.GetFiles(searchString))
                            {
                                foundScreenShot = fInfo;
                                break;
                            }
                            if (foundScreenShot == null)
                            {
                                String[] tmpSearch = searchString.Split(new char[] { '-' });
                                searchString = tmpSearch[0] + "-" + tmpSearch[1] + "-" + tmpSearch[2] + "-" + tmpSearch[3] + "-" + (Int32.Parse(tmpSearch[4]) + 1) + "*.*";
                                foreach (FileInfo fInfo in profile.screenshotsDir.GetFiles(searchString))
                                {
                                    foundScreenShot = fInfo;
                                    break;
                                }
                            }
                            if (foundScreenShot == null)
                            {
                                String[] tmpSearch = searchString.Split(new char[] { '-' });
                                searchString = tmpSearch[0] + "-" + tmpSearch[1] + "-" + tmpSearch[2] + "-" + (Int32.Parse(tmpSearch[3]) + 1) + "*.*";
                                foreach (FileInfo fInfo in profile.screenshotsDir.GetFiles(searchString))
                                {
                                    foundScreenShot = fInfo;
                                    break;
                                }
                            }

                            // The timestamp is dequeued whether or not a file was found, so an
                            // unmatched one is not searched again.
                            screenShotTimestamps.RemoveAt(0);
                            if (foundScreenShot != null)
                            {
                                String outFileName = foundScreenShot.FullName;
                                String extension = foundScreenShot.Extension;
                                // .bmp originals are saved under a .jpg name; other formats keep
                                // their extension but are still written with the JPEG encoder and
                                // its parameters.
                                Bitmap originalImage = new Bitmap(foundScreenShot.FullName);
                                if (foundScreenShot.Extension.ToUpper().Equals(".BMP"))
                                {
                                    outFileName = foundScreenShot.FullName.Substring(0,foundScreenShot.FullName.LastIndexOf("."))+".jpg";
                                    extension = ".jpg";
                                }
                                int targetWidth = originalImage.Width;
                                int targetHeight = originalImage.Height;
                                // With cropping on, the target is 1920 by 1080 whatever the
                                // original size; otherwise the original dimensions are passed
                                // through.
                                if (profile.CropScreenshots)
                                {
                                    /* make PoV screenshot smaller
                                     * cause it has HUD in there
                                     * typical resolution per screen is 1920x1200
                                     * */
                                    targetWidth = 1920;
                                    targetHeight = 1080;
                                   
                                }
                                Bitmap resizedScreenShot = CropScreenShot(originalImage, targetWidth, targetHeight);
                                originalImage.Dispose();
                                originalImage = null;
                                // The result is saved in the screenshots documents folder under
                                // the original base name. The source file is queued for deletion
                                // unless originals are kept.
                                String newFileName = System.IO.Path.Combine(profile.screenshotsDocumentsPath, foundScreenShot.Name.Substring(0, foundScreenShot.Name.LastIndexOf(".")) + extension);
                                resizedScreenShot.Save(newFileName, jgpEncoder, myEncoderParameters);
                                resizedScreenShot.Dispose();
                                resizedScreenShot = null;
                                if (!profile.KeepOriginalScreenshots) screenShotDelete.Add(foundScreenShot.FullName);
                                // A screenshot taken with no running log entry starts a new entry
                                // for the current aircraft and resets the recording flags, so the
                                // shot always has an entry to attach to.
                                if (currentLogEntry == null)
                                {
                                    currentLogEntry = new Logbook.LogEntry();
                                    currentLogEntry.guid = Guid.NewGuid().ToString().ToUpper();
                                    currentLogEntry.aircraft = userData.title != null ? userData.title : "";
                                    videoRecArmed = false;
                                    touchdownRegistered = false;
                                    recording = false;
                                }
                                profile.AddScreenshotToLogbook(currentLogEntry, new Logbook.ScreenShot(userData.latitude, userData.longitude, userData.altitude, DateTime.Now, newFileName));
                                // Only one screenshot is converted per tick; the break leaves the
                                // remaining timestamps for later ticks.
                                break;
                            }
                        }

                        if (currentFlightPlan != null)
                        {
                            if (cbActivateTM.Checked)
                            {
                                // Distances to the plan's first and last waypoint are converted
                                // from feet to nautical miles.
                                double distDep = GeoCalc.distanceFeet(userPosition, currentFlightPlan.waypoints[0]) / Definitions.NmInFeet;
                                double distArr = GeoCalc.distanceFeet(userPosition, currentFlightPlan.waypoints[currentFlightPlan.waypoints.Count - 1]) / Definitions.NmInFeet;

                                // Auto-pause fires once, guarded by autoPauseTriggered. Reaching
                                // PauseDistance from arrival stops acceleration and hands control
                                // back to INITIALIZE_LOOP, which steps the rate down to 1; the sim
                                // is then paused and the rest of this tick is skipped.
                                if (profile.AutoPause && !autoPauseTriggered)
                                {
                                    if (distArr <= profile.PauseDistance)
                                    {
                                        /* Desactivate Time Machine and pause Simulation */
                                        if (AccelerationActive)
                                        {
                                            AccelerationActive = false;
                                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALIZE_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, 0, 0, 0, 0);
                                        }

                                        autoPauseTriggered = true;
                                        simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

                                        return;
                                    }
                                }

                                if (!AccelerationActive)
                                {
                                    // Acceleration switches on only once the aircraft is farther
                                    // than the configured distances from departure and arrival. It
                                    // switches off again near arrival.
                                    if (distDep > profile.AutostartDistanceDeparture && distArr > profile.AutostartDistanceArrival)
                                    {
                                        /* Activate */
                                        AccelerationActive = true;
                                    }
                                }
                                else
                                {
                                    // Nearing arrival swaps this loop for INITIALIZE_LOOP, which
                                    // steps the rate back to 1 and restarts this loop at
                                    // one-second intervals; the tick ends here.
                                    if (distArr < profile.AutostartDistanceArrival)
                                    {
                                        /* Desactivate */
                                        AccelerationActive = false;
                                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALIZE_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, 0, 0, 0, 0);
                                        return;
                                    }
                                }
                            }

                            // The notice is printed on every tick while acceleration is on and the
                            // rate is not 1.
                            if (AccelerationActive && lastSimRate != 1 && profile.ShowAccelerationNotice)
                            {
                                simconnect.Text(SIMCONNECT_TEXT_TYPE.PRINT_MAGENTA, 1, EVENTS.MESSAGE, "Time machine active");
                            }
                            // GPS WP CROSS TRK comes in metres; the profile's limits are nautical miles.
                            double crosstrackDist = Math.Abs(userData.crossTrackDist) / Definitions.NmInMeters;
                            // Finds the waypoint nearest the user, in nautical miles, and the
                            // bearing to it. deltaBearing is the absolute angle GetAngleBetween
                            // returns between the user's heading in degrees and that bearing,
                            // rounded to two decimals.
                            double minDistance = 999999;
                            double myBearing = 0;
                            GeoLocation closestWaypoint = null;
                            foreach (GeoLocation iWaypoint in currentFlightPlan.waypoints)
                            {
                                double dist = GeoCalc.distanceFeet(userPosition, iWaypoint) / Definitions.NmInFeet;
                                if (dist < minDistance)
                                {
                                    closestWaypoint = iWaypoint;
                                    minDistance = dist;
                                    myBearing = GeoCalc.degreeBearing(userPosition, iWaypoint);
                                }
                            }
                            double deltaBearing = Math.Abs(Math.Round(GeoCalc.GetAngleBetween(GeoCalc.RadiansToDegrees(userData.heading), myBearing), 2));

                            if (AccelerationActive)
                            {
                                // A deltaBearing below 90 uses WaypointDistanceTo as the slow-down
                                // radius; otherwise WaypointDistanceFrom is used.
                                double activeSectorRadius = profile.WaypointDistanceFrom; //When does acceleration start? Legacy...
                                if (deltaBearing < 90)
                                {
                                    activeSectorRadius = profile.WaypointDistanceTo; //When does de-acceleration start? Legacy...
                                }
                                
                                // The rate is halved inside the radius, or when cross-track
                                // exceeds CrossTrackDistance. It is doubled only outside the
                                // radius and, with monitoring on, once cross-track drops below
                                // CrossTrackDistanceMin; between the two limits nothing changes,
                                // and exactly on the radius neither branch runs. Example: with
                                // MaxAcceleration 16 and lastSimRate 4, it sends PLUS and sets
                                // newSimRate to 8.
                                if (minDistance < activeSectorRadius || (profile.MonitorCrossTrack && crosstrackDist > profile.CrossTrackDistance))
                                {
                                    /* Next waypoint is inside the active sector radius, or Crosstrackdistance too high - Decrease speed */
                                    if (lastSimRate > 1)
                                    {
                                        newSimRate = lastSimRate / 2;
                                        // SIM_RATE followed by MINUS lowers the rate one step;
                                        // newSimRate holds the value expected afterwards, which
                                        // becomes lastSimRate on the next tick.
                                        simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.SIM_RATE, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                        simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.MINUS, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                    }
                                }
                                if (minDistance > activeSectorRadius && ((!profile.MonitorCrossTrack) || (crosstrackDist < profile.CrossTrackDistanceMin)))
                                {
                                    /* Minimum distance to next waypoint reached, Crosstrack dist back in boundaries - Increase speed */
                                    if (lastSimRate < profile.MaxAcceleration)
                                    {
                                        newSimRate = lastSimRate * 2;
                                        simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.SIM_RATE, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                        simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PLUS, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                    }
                                }
                            }
                        }

                        // Flight logging skips playback and the default vehicle. A takeoff is
                        // detected when userPosition.OnGround, still last tick's value, is 1 and
                        // this reply says 0; it is ignored while video recording is active.
                        if (profile.LogFlights && !playbackActive && (profile.database.defaultVehicle == null || !profile.database.defaultVehicle.title.Equals(userData.title)))
                        {
                            if (userPosition.OnGround == 1 && userData.onGround == 0 && !videoRecActive)
                            {
                                // A new entry is started unless one is open without an arrival,
                                // for example one opened by a screenshot; in that case the open
                                // entry's departure is overwritten.
                                if (currentLogEntry == null || currentLogEntry.arrival != null)
                                {
                                    currentLogEntry = new Logbook.LogEntry();
                                    currentLogEntry.guid = Guid.NewGuid().ToString().ToUpper();
                                    recording = false;
                                }
                                currentLogEntry.aircraft = userData.title != null ? userData.title : "";
                                currentLogEntry.departure = new Logbook.LogSet(0, userData.latitude, userData.longitude, userData.altitude, System.DateTime.Now);
                                currentLogEntry.durationsim = userData.time;
                                currentLogEntry.fuelburn = userData.fuelTotalWeight;
                                // Payload is total weight minus empty weight minus fuel. Example:
                                // 2500 total, 1600 empty and 300 fuel give 600.
                                currentLogEntry.payload = userData.acTotalWeight - userData.acEmptyWeight - userData.fuelTotalWeight;
                                lastRouteUpdate = System.DateTime.Now;
                                videoRecArmed = false;
                                touchdownRegistered = false;
                            }
                            if (currentLogEntry != null && currentLogEntry.departure != null)
                            {

                                if (currentLogEntry.departure != null && currentLogEntry.arrival == null)
                                {
                                    /* Check minimum duration */
                                    long ticks = System.DateTime.Now.Ticks - currentLogEntry.departure.timestamp.Ticks;
                                    TimeSpan ts = new TimeSpan(ticks);

                                    // The first tick after departure lights the yellow LED. After
                                    // that, bright green is set only in a window of 0.05 minutes
                                    // (3 seconds) just past MinDuration. Example: with MinDuration
                                    // 5, that is between 5 and 5.05 minutes after departure.
                                    if (!recording)
                                    {
                                        recording = true;
                                        pbRec.Image = Properties.Resources.led_circle_yellow_bright;
                                    }
                                    else
                                    {
                                        if (ts.TotalMinutes > profile.MinDuration && ts.TotalMinutes < (profile.MinDuration + 0.05))
                                        {
                                            pbRec.Image = Properties.Resources.led_circle_green_bright;
                                        }
                                    }
                                }
                                else
                                {
                                    // Once the entry has an arrival, the LED returns to orange if
                                    // video recording is on, and to dark green otherwise.
                                    if (recording)
                                    {
                                        recording = false;
                                        if (videoRecActive)
                                        {
                                            pbRec.Image = Properties.Resources.led_circle_orange;
                                        }
                                        else
                                        {
                                            pbRec.Image = Properties.Resources.led_circle_green_dark;
                                        }
                                    }
                                }
                                // A landing is detected as airborne last tick and on the ground
                                // now. If the title differs from the entry's aircraft, the entry
                                // is replaced by a blank one with no departure, so the landing is
                                // not logged.
                                if (userPosition.OnGround == 0 && userData.onGround == 1)
                                {
                                    if (currentLogEntry.aircraft == null || !currentLogEntry.aircraft.Equals(userData.title != null ? userData.title : ""))
                                    {
                                        currentLogEntry = new Logbook.LogEntry();
                                        currentLogEntry.guid = Guid.NewGuid().ToString().ToUpper();
                                    }
                                    else
                                    {
                                        if (currentLogEntry.departure != null && currentLogEntry.arrival == null)
                                        {
                                            /* Check minimum duration */
                                            long ticks = System.DateTime.Now.Ticks - currentLogEntry.departure.timestamp.Ticks;
                                            TimeSpan ts = new TimeSpan(ticks);
                                            // The flight is kept only if it lasted longer than
                                            // MinDuration and maxAltDiff exceeds 10. A kept entry
                                            // gets the ICAO codes of the closest airports, looked
                                            // up by GetClosestAirport with 5 for departure and
                                            // arrival when found, plus a landing record, and is
                                            // added to the logbook.
                                            if (ts.TotalMinutes > profile.MinDuration && currentLogEntry.maxAltDiff > 10)
                                            {
                                                currentLogEntry.arrival = new Logbook.LogSet(1, userData.latitude, userData.longitude, userData.altitude, System.DateTime.Now);
                                                GeoLocation depPos = new GeoLocation(currentLogEntry.departure.latitude, currentLogEntry.departure.longitude);
                                                GeoLocation arrPos = new GeoLocation(currentLogEntry.arrival.latitude, currentLogEntry.arrival.longitude);
                                                touchdownRegistered = true;
                                                touchdownAt = DateTime.Now;
                                                try
                                                {
                                                    Database.AirportInformation myAi = profile.gateinfo.GetClosestAirport(depPos, 5);
                                                    if (myAi != null) currentLogEntry.departure.location = myAi.icao;
                                                    myAi = profile.gateinfo.GetClosestAirport(arrPos, 5);
                                                    if (myAi != null) currentLogEntry.arrival.location = myAi.icao;
                                                    currentLogEntry.AddLanding(userData.time, userData.fuelTotalWeight, myLastState);
                                                    profile.AddEntryToLogbook(currentLogEntry);
                                                    if (!videoRecActive)
                                                    {
                                                        pbRec.Image = Properties.Resources.led_circle_green_dark;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Database errors are logged in full; the arrival
                                                    // set above stays on the entry either way.
                                                    profile.logIt("simconnect_OnRecvSimobjectData DataBase Error!");
                                                    profile.logIt(ex.GetType().ToString());
                                                    profile.logIt(ex.Message);
                                                    profile.logIt(ex.StackTrace);
                                                }
                                            }
                                            else
                                            {
                                                // A flight that was too short or too flat is
                                                // discarded, and the LED goes dark green.
                                                recording = false;
                                                currentLogEntry = null;
                                                pbRec.Image = Properties.Resources.led_circle_green_dark;
                                            }

                                        }
                                    }
                                }

                                // While airborne, a route point with the heading in degrees is
                                // added every WaypointSeconds.
                                if (userData.onGround == 0 && currentLogEntry.departure != null)
                                {
                                    long ticks = System.DateTime.Now.Ticks - lastRouteUpdate.Ticks;
                                    TimeSpan lastUpdate = new TimeSpan(ticks);
                                    if (lastUpdate.TotalSeconds > profile.WaypointSeconds)
                                    {
                                        lastRouteUpdate = System.DateTime.Now;
                                        currentLogEntry.UpdateRoute(profile.LogRoutes, userData.latitude, userData.longitude, userData.altitude, GeoCalc.RadiansToDegrees(userData.heading));
                                    }
                                }
                            }
                        }
                        // Only now do the previous-tick fields catch up with this reply, ready for
                        // the next tick's edge checks.
                        myLastState.update(userData);
                        userPosition.OnGround = userData.onGround;
                        if (initUserPos) CreateSimMenu();

                        if (profile.Autosave)
                        {
                            // Check for handbrake on
                            if (!userPosition.ParkingBrakeOn && userData.parkingBrake == 1)
                            {
                                /* Position changed from standing still to parked */
                                if (profile.AddPositionToDataBase(userPosition))
                                {
                                    currentLogEntry = null;
                                    profile.WritePositionDatabase(false); //save without hint
                                    ReloadPositionCombobox();
                                    CreateSimMenu();
                                    simconnect.Text(SIMCONNECT_TEXT_TYPE.PRINT_YELLOW, 2, EVENTS.MESSAGE, "WAMA: Position saved.");
                                }
                            }
                        }

                        if (userData.parkingBrake == 1)
                        {
                            /* Handbrake on */
                            userPosition.ParkingBrakeOn = true;
                        }
                        else
                        {
                            /* HandBrake off */
                            userPosition.ParkingBrakeOn = false;
                        }

                        // reloadCombobox is a one-shot flag: it is cleared here and the combobox
                        // and menu are rebuilt once.
                        if (reloadCombobox)
                        {
                            reloadCombobox = false;
                            ReloadPositionCombobox();
                            CreateSimMenu();
                        }

                        // Any nonzero sling slot with no known slungObject sends a one-time
                        // GET_SLUNG_DATA request to every static object; this repeats each tick
                        // until a reply sets slungObject.
                        if (userData.slingObjectOne > 0 || userData.slingObjectTwo > 0 || userData.slingObjectThree > 0 || userData.slingObjectFour > 0)
                        {
                            if (slungObject == null)
                            {
                                foreach (StaticObject iObj in staticObjects.Values)
                                {
                                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_SLUNG_DATA, DEFINITIONS.SLUNG_DATA_STRUCT, iObj.objectId, SIMCONNECT_PERIOD.ONCE, 0, 0, 0, 0);
                                }
                            }
                        }

                        // Unless DisableSpeedCheck is set, the save button follows the speed:
                        // enabled at 1 or below, disabled above. The Enabled checks skip the
                        // setter when nothing would change.
                        if (profile.DisableSpeedCheck)
                        {
                            if (!this.buttonSave.Enabled) setSaveButton(true);
                        }
                        else
                        {
                            if (userData.longinalSpeed > 1)
                            {
                                /* User's aircraft is moving - disable "save position" button */
                                if (this.buttonSave.Enabled) setSaveButton(false);
                            }
                            else
                            {
                                /* User's aircraft is not moving - enable "save position" button */
                                if (!this.buttonSave.Enabled) setSaveButton(true);
                            }
                        }

                        // Leave is enabled only in a vehicle that is neither the database's
                        // default vehicle nor one the profile reports as default. Turning it off
                        // also disables saving unless SaveAvatarPos is set.
                        if (profile.database.defaultVehicle != null && userPosition != null && !userPosition.Title.Equals(profile.database.defaultVehicle.title) && !profile.IsDefaultVehicle(userPosition.Title))
                        {
                            if (!bLeave.Enabled)
                            {
                                bLeave.Enabled = true;
                            }
                        }
                        else
                        {
                            if (bLeave.Enabled)
                            {
                                bLeave.Enabled = false;
                                if (!profile.SaveAvatarPos)
                                {
                                    setSaveButton(false);
                                }
                            }
                        }

                        /* Request AI data with lower intervall if GE LIVE is enabled */
                        long aiticks = System.DateTime.Now.Ticks - lastAiUpdate.Ticks;
                        TimeSpan aiDuration = new TimeSpan(aiticks);
                        // AI positions are requested at most every 0.25 seconds with GE live on,
                        // and every second otherwise. The radius argument is in metres, so the
                        // normal case asks for 10 nautical miles.
                        if ((geLiveActive && (aiDuration.TotalSeconds >= 0.25)) || aiDuration.TotalSeconds >= 1)
                        {
                            lastAiUpdate = System.DateTime.Now;
                            if (geLiveActive)
                            {
                                simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.GET_AI_POSITION_DATA, DEFINITIONS.AI_POSITIONSTRUCT, Convert.ToUInt32(148159), SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                            }
                            else
                            {
                                simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.GET_AI_POSITION_DATA, DEFINITIONS.AI_POSITIONSTRUCT, Convert.ToUInt32(10 * Definitions.NmInMeters), SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                            }
                        }

                        // The sim time is requested on every tick; its reply updates the date and
                        // time pickers.
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_TIME, DEFINITIONS.TIMEDATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, 0, 0, 0, 0);

                        List<Database.ObjectPosition> createObjectList = new List<Database.ObjectPosition>();
                        // Builds the list of scenery objects to spawn from active scenes only.
                        foreach (Database.Scene iScene in profile.database.scenes)
                        {
                            if (!iScene.active) continue;
                            List<Database.ObjectPosition> sceneryList = new List<Database.ObjectPosition>();
                            foreach (Database.ObjectPosition iObjPos in iScene.scenery)
                            {
                                /* Check if available to be created */
                                double dist = GeoCalc.distanceFeet(userPosition, iObjPos.GetLoc());
                                // An object that failed to create is skipped until the user is
                                // more than 10 nm away; that clears the failure, so it is tried
                                // again on the next approach.
                                if (dist > (10.0 * Definitions.NmInFeet) && failedObjects.Contains(iObjPos.guid))
                                {
                                    failedObjects.Remove(iObjPos.guid); //retry loading!
                                }
                                if (failedObjects.Contains(iObjPos.guid)) continue;

                                // For static traffic and gate objects, the airport code is the
                                // scene title up to its first space, in upper case, and the title
                                // must have at least 4 characters. Example: "eddf apron" gives
                                // EDDF; a title with no space, or one starting with a space, is
                                // used whole.
                                if (iScene.staticTraffic && iScene.title != null && iScene.title.Length >= 4)
                                {
                                    iObjPos.staticTraffic = true;
                                    int lgth = iScene.title.Length;
                                    int delimiter = iScene.title.IndexOf(" ");
                                    if (delimiter > 0) lgth = delimiter;
                                    iObjPos.createOnIcao = iScene.title.Substring(0, lgth).ToUpper();
                                }

                                if (iObjPos.atGate && iScene.title != null && iScene.title.Length >= 4)
                                {
                                    int lgth = iScene.title.Length;
                                    int delimiter = iScene.title.IndexOf(" ");
                                    if (delimiter > 0) lgth = delimiter;
                                    iObjPos.createOnIcao = iScene.title.Substring(0, lgth).ToUpper();
                                }

                                // Weight is refreshed from the profile for every object on each
                                // tick. Objects within 10 nm that are not yet in staticObjects are
                                // queued as clones.
                                iObjPos.weight = Convert.ToInt32(profile.GetSimoWeight(iObjPos.title));
                                if (dist < (10.0 * Definitions.NmInFeet) && !staticObjects.ContainsKey(iObjPos.guid))
                                {
                                    sceneryList.Add(iObjPos.Clone());
                                }

                                // Objects within 200 feet are added to cargoToLoad, keyed by guid;
                                // moving farther removes them again.
                                if (dist < 200)
                                {
                                    if (!cargoToLoad.ContainsKey(iObjPos.guid))
                                    {
                                        cargoToLoad.Add(iObjPos.guid, iObjPos);
                                    }
                                }
                                else
                                {
                                    if (cargoToLoad.ContainsKey(iObjPos.guid))
                                    {
                                        cargoToLoad.Remove(iObjPos.guid);
                                    }
                                }
                            }
                            // Randomized scenes are shuffled by drawing random remaining entries
                            // until none are left, so their creation order varies from tick to
                            // tick.
                            if (iScene.randomized)
                            {
                                while(sceneryList.Count > 0)
                                {
                                    int choice = rnd.Next(sceneryList.Count);
                                    createObjectList.Add(sceneryList[choice]);
                                    sceneryList.RemoveAt(choice);
                                }
                            }
                            else
                            {
                                createObjectList.AddRange(sceneryList);
                            }
                        }

                        // At most one static object beyond 10 nm is removed per tick.
                        foreach (StaticObject iObj in staticObjects.Values)
                        {
                            double dist = GeoCalc.distanceFeet(userPosition, iObj.location);
                            if (dist > (10.0 * Definitions.NmInFeet))
                            {
                                RemoveOneModel(iObj.guid);
                                break;
                            }
                        }


                        foreach (Database.ObjectPosition iObjPos in createObjectList)
                        {
                            GeoLocation loc = iObjPos.GetLoc().clone();

                            StaticObject iObj = new StaticObject(iObjPos.guid, iObjPos.title, loc, iObjPos.freeze, iObjPos.route);
                            // Each spawn needs a free request slot. With none, the object is
                            // skipped, and since it is still not in staticObjects it is listed
                            // again next tick.
                            int free = GetFreeObjectCreateRequestOffset();
                            if (free == -1) continue; // No more free slots, skip

                            // The base request and slot offset are stored on the object before
                            // boundCreateRequest is called for the create request.
                            iObj.baseCreateRequest = DATA_REQUESTS.REQUEST_OBJECT_BASE;
                            iObj.createRequestOffset = free;

                            if (Definitions.creationLog) profile.logIt("Static object create: " + iObj.Title);

                            // Static traffic becomes a parked ATC aircraft at the airport code.
                            // Gate objects go to a random unoccupied gate of that airport, which
                            // is then marked occupied. Everything else is placed at its stored
                            // location and attitude, converted to degrees.
                            if (iObjPos.staticTraffic)
                            {
                                simconnect.AICreateParkedATCAircraft(iObj.Title, "", iObjPos.createOnIcao, iObj.boundCreateRequest());
                            }
                            else if (iObjPos.atGate)
                            {
                                // A free gate is drawn; with none free nothing is created or
                                // queued this tick, so no request slot stays taken.
                                List<Database.GateInformation> gates = profile.gateinfo.GetGatesForAirport(iObjPos.createOnIcao)?.FindAll(g => !g.occupied);
                                if (gates == null || gates.Count == 0) continue;
                                if (gates != null && gates.Count > 0)
                                {
                                    Database.GateInformation gate = gates[rnd.Next(gates.Count)];
                                    if (!gate.occupied)
                                    {
                                        gate.occupied = true;
                                        SIMCONNECT_DATA_INITPOSITION idp = new SIMCONNECT_DATA_INITPOSITION();
                                        idp.Altitude = loc.Altitude;
                                        // A stored altitude of 0 is sent as 20000 while OnGround
                                        // stays 1.
                                        if (loc.Altitude == 0) idp.Altitude = 20000;
                                        idp.Latitude = gate.MyLocation.Latitude;
                                        idp.Longitude = gate.MyLocation.Longitude;
                                        idp.Pitch = 0;
                                        idp.Bank = 0;
                                        idp.Heading = GeoCalc.RadiansToDegrees(gate.MyLocation.Heading);
                                        idp.OnGround = 1;
                                        idp.Airspeed = 0;
                                        simconnect.AICreateSimulatedObject(iObj.Title, idp, iObj.boundCreateRequest());
                                    }
                                }
                            }
                            else
                            {
                                SIMCONNECT_DATA_INITPOSITION idp = new SIMCONNECT_DATA_INITPOSITION();
                                idp.Altitude = loc.Altitude;
                                if (loc.Altitude == 0) idp.Altitude = 20000;
                                idp.Latitude = loc.Latitude;
                                idp.Longitude = loc.Longitude;
                                idp.Pitch = GeoCalc.RadiansToDegrees(loc.Pitch);
                                idp.Bank = GeoCalc.RadiansToDegrees(loc.Bank);
                                idp.Heading = GeoCalc.RadiansToDegrees(loc.Heading);
                                idp.OnGround = 1;
                                // unloadedItemGuid applies only to the first freely placed object
                                // of the tick. If it is that item and the user is airborne, the
                                // object starts at the user's altitude, off the ground; in every
                                // case the guid is then cleared.
                                if (unloadedItemGuid != null)
                                {
                                    if (unloadedItemGuid.Equals(iObjPos.guid) && (userData.onGround == 0))
                                    {
                                        idp.Altitude = userData.altitude; /* currently unloaded object, use its actual altitude */
                                        idp.OnGround = 0;
                                    }
                                    unloadedItemGuid = null;
                                }
                                idp.Airspeed = 0;
                                simconnect.AICreateSimulatedObject(iObj.Title, idp, iObj.boundCreateRequest());
                            }
                            // Each created object is timestamped and queued in createObjectsFIFO;
                            // while that queue is non-empty, the restore snapshot above is held.
                            iObj.createTimestamp = DateTime.Now;
                            createObjectsFIFO.Add(iObj);
                        }

                        foreach (Database.AiInTransfer iTrans in aiTransList)
                        {
                            // Checks transfers that still hold Definitions.createId and have not
                            // both departed and arrived. One older than 15 minutes by deleteTimer
                            // is dropped, which ends the scan for this tick.
                            if (iTrans.objectId == Definitions.createId && (!iTrans.arrived || !iTrans.departed))
                            {
                                long t1 = System.DateTime.Now.Ticks - iTrans.deleteTimer.Ticks;
                                TimeSpan ts = new TimeSpan(t1);
                                if (ts.TotalMinutes > 15.0)
                                {
                                    aiTransList.Remove(iTrans);
                                    break;
                                }
                                GeoLocation departureLoc = new GeoLocation(iTrans.fplan.dplat, iTrans.fplan.dplon);
                                GeoLocation arrivalLoc = new GeoLocation(iTrans.fplan.aplat, iTrans.fplan.aplon);
                                double dstDest = GeoCalc.distanceFeet(userPosition, arrivalLoc);

                                // Within 30 nm of the arrival of a departed transfer, the AI is
                                // created en route with progress set to 50 nm short of the plan's
                                // total length. Example: 200 nm total gives (200 - 50) / 200 =
                                // 0.75; a zero-length plan uses 1. One transfer is started per
                                // tick, and the return skips the rest.
                                if (iTrans.departed && !iTrans.arrived && dstDest < (30 * Definitions.NmInFeet))
                                {
                                    double progress = 0.0;
                                    double totalDistance = (GeoCalc.distanceFeet(departureLoc, arrivalLoc) / Definitions.NmInFeet);
                                    if (totalDistance > 0)
                                    {
                                        double userDistance = totalDistance - 50; /* Set position initially to 50 nm out */
                                        progress = (userDistance / totalDistance);
                                    }
                                    else
                                    {
                                        /* initial distance was 0? */
                                        progress = 1;
                                    }

                                    iTrans.arrived = true;
                                    iTrans.departed = true;
                                    initTransferList.Add(iTrans);
                                    aiTransList.Remove(iTrans);
                                    simconnect.AICreateEnrouteATCAircraft(iTrans.fplan.aiModel, "Shuttle", 1, iTrans.fplan.flightPlanFile, progress, false, DATA_REQUESTS.REQUEST_AI_CREATE);
                                    return;
                                }

                                double dst = GeoCalc.distanceFeet(userPosition, departureLoc);
                                // Within 30 nm of departure, the AI is created at the plan's start
                                // with progress 0 and marked departed.
                                if (!iTrans.departed && dst < (30 * Definitions.NmInFeet))
                                {
                                    iTrans.arrived = false;
                                    iTrans.departed = true;
                                    initTransferList.Add(iTrans);
                                    aiTransList.Remove(iTrans);
                                    simconnect.AICreateEnrouteATCAircraft(iTrans.fplan.aiModel, "Shuttle", 1, iTrans.fplan.flightPlanFile, 0, false, DATA_REQUESTS.REQUEST_AI_CREATE);
                                    return;
                                }
                            }
                        }

                        // Collects stored aircraft positions to show: not failed, not in transfer,
                        // farther than the user's half wingspan and within 10 nm. LIVE titles are
                        // gathered so PERSIST duplicates can be hidden.
                        List<Database.AircraftPosition> planeList = new List<Database.AircraftPosition>();
                        List<string> liveConnections = new List<string>();
                        foreach (Database.AircraftPosition iPos in profile.database.positions)
                        {
                            if (failedObjects.Contains(iPos.guid)) continue;
                            /* Check if this plane is currently in transfer */
                            bool transferring = false;
                            foreach (Database.AiInTransfer iTrans in aiTransList)
                            {
                                if (iTrans.guid.Equals(iPos.guid)) { transferring = true; break; } //We have found it! Leave the transfer list alone
                            }
                            if (transferring) continue; //Skip this position...

                            double dist = GeoCalc.distanceFeet(userPosition, iPos.GetLoc());
                            if (dist > userPosition.Wingspan && dist < (10.0 * Definitions.NmInFeet))
                            {
                                planeList.Add(iPos);
                                if (iPos.type == DATABASE_POSITION_TYPE.LIVE) liveConnections.Add(iPos.title);
                            }
                        }

                        // Without ShowDuplicates, a PERSIST position is hidden when a LIVE one has
                        // the same title, and any position with the user's own title is hidden. A
                        // LIVE position with the user's title that is away from the user triggers
                        // a one-time autowarp to it, which clears posToLoad and ends the tick.
                        if (!profile.ShowDuplicates)
                        {
                            List<Database.AircraftPosition> removeList = new List<Database.AircraftPosition>();
                            foreach (Database.AircraftPosition iPos in planeList)
                            {
                                if (iPos.type == DATABASE_POSITION_TYPE.PERSIST && liveConnections.Contains(iPos.title))
                                {
                                    removeList.Add(iPos);
                                }
                                else if (iPos.title.Equals(userData.title))
                                {
                                    removeList.Add(iPos);
                                    if (iPos.type == DATABASE_POSITION_TYPE.LIVE)
                                    {
                                        double dist = GeoCalc.distanceFeet(userPosition, iPos.GetLoc());
                                        if (dist > userPosition.Wingspan)
                                        {
                                            if (profile.Autowarp && !userWarped)
                                            {
                                                if (Definitions.creationLog) profile.logIt("Autowarp");
                                                userWarped = true;
                                                posToLoad = null;
                                                setPositionStruct warpLoc;
                                                warpLoc.latitude = iPos.latitude;
                                                warpLoc.longitude = iPos.longitude;
                                                warpLoc.altitude = iPos.altitude;
                                                warpLoc.pitch = iPos.pitch;
                                                warpLoc.bank = iPos.bank;
                                                warpLoc.heading = iPos.heading;
                                                warpLoc.speed = iPos.speed;
                                                simconnect.SetDataOnSimObject(DEFINITIONS.SET_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, warpLoc);
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                            foreach (Database.AircraftPosition iPos in removeList)
                            {
                                planeList.Remove(iPos);
                            }
                        }


                        // Reconciles spawned aircraft with planeList. Transferring ones are
                        // removed; ones still wanted are taken out of planeList so that only new
                        // positions are created below; the rest are removed. The nearest aircraft
                        // not in transfer becomes the load candidate.
                        StaticAircraft candidate = null;
                        double candidateDist = 0;
                        List<StaticAircraft> removals = new List<StaticAircraft>();
                        foreach (StaticAircraft iTraffic in staticAircraft)
                        {
                            bool transferring = false;
                            foreach (Database.AiInTransfer iTrans in aiTransList)
                            {
                                if (iTrans.guid.Equals(iTraffic.guid))
                                {
                                    removals.Add(iTraffic);
                                    transferring = true;
                                    break;
                                }
                            }
                            if (transferring) continue;
                            
                            double dist = GeoCalc.distanceFeet(userPosition, iTraffic.location);
                            if (candidate == null || dist < candidateDist)
                            {
                                candidate = iTraffic;
                                candidateDist = dist;
                            }

                            // Doors opened for loading are closed once the user is farther away
                            // than both half wingspans combined; REQUEST_EXIT_CLOSE reads the exit
                            // states first.
                            if (iTraffic.doorsOpen && dist > (userPosition.Wingspan + iTraffic.location.Wingspan))
                            {
                                iTraffic.doorsOpen = false;
                                simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_EXIT_CLOSE, DEFINITIONS.EXITSTRUCT, iTraffic.objectId, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                            }
                            bool delete = true;
                            foreach (Database.AircraftPosition iPos in planeList)
                            {
                                if (iTraffic.guid.Equals(iPos.guid))
                                {
                                    delete = false;
                                    planeList.Remove(iPos);
                                    break;
                                }
                            }
                            if (delete) removals.Add(iTraffic);
                        }

                        foreach (StaticAircraft iTraffic in removals)
                        {
                            // Aircraft that still hold Definitions.createId are only dropped from
                            // the list; no remove request is sent for them.
                            if (iTraffic.objectId != Definitions.createId) simconnect.AIRemoveObject(iTraffic.objectId, DATA_REQUESTS.GENERIC_REMOVE);
                            staticAircraft.Remove(iTraffic);
                        }

                        foreach (Database.AircraftPosition plane in planeList)
                        {
                            GeoLocation loc = plane.GetLoc().clone();
                            StaticAircraft traffic = new StaticAircraft(plane.guid, plane.title, plane.aiModel, loc, plane.freeze);

                            SIMCONNECT_DATA_INITPOSITION position = new SIMCONNECT_DATA_INITPOSITION();
                            position.Altitude = loc.Altitude;
                            // An aircraft at altitude 0 is raised to 20000 only when it is marked
                            // on ground; OnGround comes from the stored value.
                            if (position.Altitude == 0 && loc.OnGround > 0) position.Altitude = 20000;
                            position.Latitude = loc.Latitude;
                            position.Longitude = loc.Longitude;
                            position.Pitch = GeoCalc.RadiansToDegrees(loc.Pitch);
                            position.Bank = GeoCalc.RadiansToDegrees(loc.Bank);
                            position.Heading = GeoCalc.RadiansToDegrees(loc.Heading);
                            position.OnGround = Convert.ToUInt32(loc.OnGround);
                            // Treating Speed as feet per second, dividing by NmInFeet and
                            // multiplying by 3600 gives nautical miles per hour, rounded to a
                            // whole number; zero or negative speed gives 0.
                            position.Airspeed = Convert.ToUInt32(((loc.Speed > 0) ? (loc.Speed / Definitions.NmInFeet) : 0) * 60 * 60);

                            int free = GetFreeCreateRequestOffset();
                            if (free == -1) continue; // No more free slots, skip
                            
                            traffic.baseCreateRequest = DATA_REQUESTS.REQUEST_AI_BASE;
                            traffic.createRequestOffset = free;

                            // AsObjects chooses between a plain simulated object and a non-ATC AI
                            // aircraft with tail number MyAc; either way the traffic is queued in
                            // createAiFIFO with a timestamp.
                            if (profile.AsObjects)
                            {
                                if (Definitions.creationLog) profile.logIt("Object create: " + traffic.Title);

                                simconnect.AICreateSimulatedObject(traffic.Title, position, traffic.boundCreateRequest());
                            }
                            else
                            {
                                if (Definitions.creationLog) profile.logIt("AI acft create: " + traffic.Title);

                                simconnect.AICreateNonATCAircraft(traffic.Title, "MyAc", position, traffic.boundCreateRequest());
                            }

                            traffic.createTimestamp = DateTime.Now;
                            createAiFIFO.Add(traffic);
                            if (Definitions.creationLog)
                            {
                                // With creation logging on, the title is taken out of
                                // AlreadyLogged.
                                if (AlreadyLogged.Contains(plane.title))
                                {
                                    AlreadyLogged.Remove(plane.title);
                                }
                            }
                        }


                        if (candidate != null)
                        {
                            double bearing = GeoCalc.degreeBearing(userPosition, candidate.location);
                            // The nearest parked aircraft becomes the load target when it is
                            // within the combined half wingspans and within 60 degrees of the
                            // user's heading, either side of north.
                            if (candidateDist > 0 && candidateDist < (userPosition.Wingspan + candidate.location.Wingspan)
                                && Math.Abs(GeoCalc.GetAngleBetween(GeoCalc.RadiansToDegrees(userPosition.Heading), bearing)) < 60)
                            {
                                // posToLoad is set or cleared only on a change, and each change
                                // rebuilds the menu and toggles the look-at button. The
                                // candidate's doors are opened when it first becomes the target.
                                if (posToLoad == null)
                                {
                                    posToLoad = candidate;
                                    CreateSimMenu();
                                    if (!candidate.doorsOpen)
                                    {
                                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_EXIT_OPEN, DEFINITIONS.EXITSTRUCT, candidate.objectId, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                                        candidate.doorsOpen = true;
                                    }
                                    setLookAtButton(true);
                                }
                            }
                            else
                            {
                                if (posToLoad != null)
                                {
                                    posToLoad = null;
                                    CreateSimMenu();
                                    setLookAtButton(false);
                                }
                            }
                        }
                        else
                        {
                            // With no spawned aircraft, the target and the look-at button are
                            // cleared without rebuilding the menu.
                            posToLoad = null;
                            setLookAtButton(false);
                        }

                        break;

                    case DATA_REQUESTS.INITIALIZE_LOOP:
                        acPositionStruct userAc2 = (acPositionStruct)data.dwData[0];
                        bool setRate = false;
                        // With a reported rate of 0, setRate stays false. After the message, the
                        // code below still starts USER_DATA_LOOP with both rate fields at 1, but
                        // with the time machine checkbox unchecked and disabled.
                        if (userAc2.simulationRate == 0)
                        {
                            // Stopped first: the loop's next replies would otherwise open this
                            // message again and again inside its own modal loop.
                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALIZE_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                            TimedMessage forcedMessage = new TimedMessage("Time Machine has been disabled: SimConnect doesn't report the simulation rate!", 5);
                            forcedMessage.StartPosition = FormStartPosition.CenterParent;
                            forcedMessage.ShowDialog(this);
                            cbActivateTM.Checked = false;
                            cbActivateTM.Enabled = false;
                        }
                        else
                        {
                            // Each reply moves the rate one step toward 1 with SIM_RATE followed
                            // by MINUS or PLUS. Example: 4 steps to 2, then to 1. At exactly 1
                            // nothing is sent, and the loop hands over to the once-per-second
                            // USER_DATA_LOOP.
                            if (userAc2.simulationRate > 1)
                            {
                                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.SIM_RATE, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.MINUS, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                setRate = true;
                            }
                            if (userAc2.simulationRate < 1)
                            {
                                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.SIM_RATE, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PLUS, 1, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                setRate = true;
                            }
                        }

                        if (!setRate)
                        {
                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.INITIALIZE_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                            lastSimRate = 1;
                            newSimRate = 1;
                            simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.AC_POSITIONSTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, 0, 0, 0, 0);
                        }
                        // The reported rate is always recorded, so USER_DATA_LOOP's change check
                        // starts from it.
                        lastReportedSimRate = userAc2.simulationRate;
                        break;

                    case DATA_REQUESTS.REQUEST_TIME:
                        methodName = "REQUEST_TIME";
                        // While cbChangeTime is checked, the sim time is ignored and the pickers
                        // are left alone.
                        if (!cbChangeTime.Checked)
                        {
                            timeStruct iTime = (timeStruct)data.dwData[0];
                            simTime.time = iTime.time;
                            simTime.dayOfYear = iTime.dayOfYear;
                            simTime.year = iTime.year;
                            simTime.offset = iTime.offset;
                            simTime.localTime = iTime.localTime;
                            simTime.localDayOfYear = iTime.localDayOfYear;
                            simTime.localYear = iTime.localYear;

                            // Seconds since midnight become hours and minutes, local unless
                            // ZuluTime is set; e.g. 45296 seconds gives 12:34. The time picker is
                            // set only when it differs, and keeps its date.
                            int h = simTime.localTime / 60 / 60;
                            int min = (simTime.localTime - h * 60 * 60) / 60;
                            if (profile.ZuluTime)
                            {
                                h = simTime.time / 60 / 60;
                                min = (simTime.time - h * 60 * 60) / 60;
                            }
                            if (dtpTime.Value.TimeOfDay.Hours != h || dtpTime.Value.Minute != min)
                            {
                                TimeSpan t = new TimeSpan(h, min, 0);
                                dtpTime.Value = dtpTime.Value.Date + t;
                            }

                            if (dtpDate.Value.DayOfYear != simTime.localDayOfYear || dtpDate.Value.Year != simTime.localYear)
                            {
                                // The date picker is moved by the day difference, counting each
                                // year as 365 days. Example: sim day 10 of the next year against
                                // picker day 360 gives 10 - 360 + 365 = 15 days forward.
                                int diff = simTime.localDayOfYear - dtpDate.Value.DayOfYear;
                                diff = diff + (simTime.localYear - dtpDate.Value.Year) * 365;

                                TimeSpan d = new TimeSpan(diff, 0, 0, 0);
                                dtpDate.Value = dtpDate.Value.Date + d;
                            }
                        }

                        break;

                    case DATA_REQUESTS.REQUEST_EXIT_OPEN:
                        methodName = "REQUEST_EXIT_OPEN";
                        exitStruct exitsBeforeOpen = (exitStruct)data.dwData[0];
                        // Toggles each of exits 1 to 4 whose state reads 0, so only closed exits
                        // are opened; the event data is the exit number.
                        if (exitsBeforeOpen.exitOpen_0 == 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        if (exitsBeforeOpen.exitOpen_1 == 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 2, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        if (exitsBeforeOpen.exitOpen_2 == 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 3, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        if (exitsBeforeOpen.exitOpen_3 == 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 4, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        break;

                    case DATA_REQUESTS.REQUEST_EXIT_CLOSE:
                        methodName = "REQUEST_EXIT_CLOSE";
                        exitStruct exitsBeforeClose = (exitStruct)data.dwData[0];
                        // Mirrors the open case: only exits reading above 0 are toggled shut.
                        if (exitsBeforeClose.exitOpen_0 > 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        if (exitsBeforeClose.exitOpen_1 > 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 2, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        if (exitsBeforeClose.exitOpen_2 > 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 3, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        if (exitsBeforeClose.exitOpen_3 > 0)
                        {
                            simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.TOGGLE_AIRCRAFT_EXIT, 4, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                        }

                        break;

                    case DATA_REQUESTS.GE_ONE_SECOND_LOOP:
                        // Counts replies; every GeLiveInterval replies, the live KML is exported
                        // with AI, plan and current route. The first export also turns GE live on
                        // and, with GeAutoStart set and no googleearth process running, opens the
                        // loop file.
                        geCounter++;
                        if (geCounter >= profile.GeLiveInterval)
                        {
                            geCounter = 0;
                            myKmlHandler.KmlExportLive(userPosition, realAi, currentFlightPlan, currentLogEntry != null ? currentLogEntry.route : null);
                            if (!geLiveActive)
                            {
                                geLiveActive = true;
                                String filePath = myKmlHandler.KmlExportLiveLoop(userPosition);
                                if (profile.GeAutoStart && !profile.isProcessRunning("googleearth"))
                                {
                                    System.Diagnostics.Process.Start(filePath);
                                }
                            }
                        }

                        // GoogleEarth Follow MODE!
                        if (geLiveActive && profile.GeFollowMe)
                        {
                            // Follow mode opens a new loop file whenever the user has moved more
                            // than GeFollowAltitude/5 nautical miles since the last one. The view
                            // is placed that same distance ahead along the heading, or at the user
                            // when speed is 0. Example: GeFollowAltitude 10 means every 2 nm.
                            if (lastUserPosition == null)
                            {
                                lastUserPosition = userPosition.clone();
                                string filePath = myKmlHandler.KmlExportLiveLoop(lastUserPosition);
                                System.Diagnostics.Process.Start(filePath);
                            }
                            else
                            {
                                double distance = GeoCalc.distanceFeet(userPosition, lastUserPosition) / Definitions.NmInFeet;
                                if (distance > (profile.GeFollowAltitude/5))
                                {
                                    lastUserPosition = userPosition.clone();
                                    GeoLocation followPos = GeoCalc.FindPointAtDistanceFrom(userPosition, GeoCalc.RadiansToDegrees(userPosition.Heading), (profile.GeFollowAltitude / 5));
                                    if (userPosition.Speed == 0)
                                    {
                                        followPos = userPosition.clone();
                                    }
                                    string filePath = myKmlHandler.KmlExportLiveLoop(followPos);
                                    System.Diagnostics.Process.Start(filePath);
                                }
                            }
                        }

                        // RemoveExpired AIs
                        List<AiAircraft> expiredAi = new List<AiAircraft>();
                        // Only the first obsolete AI is removed per reply; the others go on later
                        // ticks. Collecting first keeps realAi from changing while it is
                        // enumerated.
                        foreach (AiAircraft iAi in realAi)
                        {
                            if (iAi.obsolete)
                            {
                                expiredAi.Add(iAi);
                                break; //will be continued with next loop
                            }
                        }
                        foreach (AiAircraft iAi in expiredAi)
                        {
                            realAi.Remove(iAi);
                        }

                        break;

                    default:
                        // Unknown request IDs are logged and otherwise ignored.
                        profile.logIt("Unknown request ID: " + data.dwRequestID);
                        break;
                }
                
            }
            catch (Exception ex)
            {
                // Any exception is logged with the case label, type, message and stack trace; one
                // whose stack trace mentions InteropServices.Marshal also closes the connection.
                profile.logIt("simconnect_OnRecvSimobjectData "+methodName+" EXCEPTION!");
                profile.logIt(ex.GetType().ToString());
                profile.logIt(ex.Message);
                profile.logIt(ex.StackTrace);
                if (ex.StackTrace.Contains("InteropServices.Marshal"))
                {
                    closeConnection();
                }
            }
        }
    }
}
