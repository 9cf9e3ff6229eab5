using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft
{
    public partial class MainDialog : Form
    {
        private void CheckUserAccountName()
        {
            // We need to find out the User's Documents path before we need the profile database, hence this check to see if the User's Account Name has changed.
            string s = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string oldUserPath = "";
            bool changed = false;
            // Check all Aircraft for oldUserPath path
            if (profile.database != null && profile.database.positions != null)
            {
                foreach (AircraftPosition pos in profile.database.positions)
                {
                    string rp = pos.flightFile;
                    if (rp == null)
                    {
                        continue;
                    }
                    // The old Documents path is the part before the "WhereAreMyAircraft" folder:
                    // "C:\Users\A\Documents\WhereAreMyAircraft\f.flt" gives
                    // "C:\Users\A\Documents", with x - 1 dropping the separator. A result below 1
                    // means the folder name is missing or at the very start, so there is no parent
                    // path.
                    int x = rp.IndexOf("WhereAreMyAircraft");
                    if (x < 1)
                    {
                        continue;
                    }
                    oldUserPath = rp.Substring(0, x - 1);
                    // Check to see if they are in fact different
                    if (!s.ToUpper().Equals(oldUserPath.ToUpper()))
                    {
                        changed = true;
                        break;
                    }
                }
            }
            // The logbook is searched only when no flight file points at a different Documents
            // path.
            if (!changed || s.ToUpper().Equals(oldUserPath.ToUpper()))
            {
                // If we did not find a wrong rec path in the flights, check the Logbook
                string st = profile.logBook.GetWrongRecordingPath(s);
                if (st != null)
                {
                    oldUserPath = st;
                    changed = true;
                }
            }

            if (!changed || s.ToUpper().Equals(oldUserPath.ToUpper()))
            {
                // If we did not find a wrong screenshot path in the flights, check the Logbook
                string st = profile.logBook.GetWrongScreenShotPath(s);
                if (st != null)
                {
                    oldUserPath = st;
                    changed = true;
                }
            }

            // Re-checked because a logbook lookup can return a path equal to the current one.
            if (changed)
            {
                // If the users account name has changed: Start MigrateAccount utility
                if (!s.ToUpper().Equals(oldUserPath.ToUpper()))
                {
                    MigrateAccount mat = new MigrateAccount(oldUserPath);
                    mat.StartPosition = FormStartPosition.CenterParent;
                    mat.ShowDialog(this);
                }
            }
        }

        internal void DebugSceneryScanner()
        {
            // This function is only here for debug purposes and/or power users.
            // It is useful to analyse your scenery regions and poi files.
            SceneryScanner s = new SceneryScanner();
            s.StartPosition = FormStartPosition.CenterParent;
            s.Show();
        }

        private void pbMoveOwnAc_Click(object sender, EventArgs e)
        {
            minimizeTimeout = 0;
            shutdownTimeout = -1;

            if (movementControlsActive)
            {
                StopAircraftMoveControl();
            }
            else
            {
                StartAircraftMoveControl();
            }
        }

        private void UpdateMovementCB()
        {
            if (movementControlsActive)
            {
                pbMoveOwnAc.Image = Properties.Resources.WAMA_on;
            }
            else
            {
                pbMoveOwnAc.Image = Properties.Resources.WAMA_off;
            }
        }

        private void FreezeUser()
        {
            // The flag keeps the three freeze events from being sent twice. FreezeUser passes 1
            // and UnFreezeUser passes 0.
            if (!userFrozen)
            {
                userFrozen = true;
                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.FREEZE_ATTITUDE_TOGGLE, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.FREEZE_ALTITUDE_TOGGLE, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
        }

        private void UnFreezeUser()
        {
            if (userFrozen)
            {
                userFrozen = false;
                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.FREEZE_ATTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.FREEZE_ALTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
        }

        private void ibCargo_Click(object sender, EventArgs e)
        {
            // Some people are clicking here while the Object Freeze Progress bar is still active, so we need to ignore that as well.
            if (myInventoryEditor == null && simconnect != null && userPosition != null && (userPosition.Latitude != 0 || userPosition.Longitude != 0))
            {
                minimizeTimer.Stop();
                myInventoryEditor = new InventoryEditor();
                myInventoryEditor.StartPosition = FormStartPosition.CenterParent;
                myInventoryEditor.FormClosed += MyInventoryEditor_FormClosed;
                myInventoryEditor.Show();
            }
        }

        void MyInventoryEditor_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Clearing the reference lets the cargo button open a new editor.
            myInventoryEditor = null;
        }

        public void LoadPayloadItem(PayloadStation pls, ObjectPosition opos)
        {
            InventoryItem ii = new InventoryItem();
            ii.PopulateFromObject(opos);
            ii.weight = profile.GetSimoWeight(ii.simObjectTitle);
            pls.AddItem(ii);
            // If this object is in the database, remove it from there
            profile.RemoveStaticObjectFromDataBase(opos.guid);
            // If the object is visible near the user, remove it from there
            DeleteStaticObject(opos.guid);
            // If it was in the cargo-view for some place, remove it from there
            if (cargoToLoad.ContainsKey(opos.guid)) cargoToLoad.Remove(opos.guid);
            // Called last, so the station total already includes the new item before it is sent to
            // the simulator.
            UpdateWeight();
        }

        // Direction is in degrees
        public void UnLoadPayloadItem(PayloadStation pls, InventoryItem ite, double directionDegrees, double distanceFeet)
        {
            // Removed and weighed first, so the simulator weight drops even if placing the object
            // fails later.
            pls.RemoveItem(ite); // unload object from the fuselage
            UpdateWeight();

            Scene sc = null;
            // if there is a scene in a 10nm distance put the item there, else add a new scene
            foreach (Scene sc1 in profile.database.scenes)
            {
                foreach (ObjectPosition sc11 in sc1.scenery)
                {
                    double d = GeoCalc.distanceFeet(userPosition, sc11.GetLoc());
                    if (d < 10 * Definitions.NmInFeet)
                    {
                        sc = sc1;
                        break;
                    }
                }
                if (sc != null)
                {
                    break;
                }
            }
            if (sc == null) // Create a new scene for the unloaded item
            {
                sc = profile.GetSceneByTitle("Unloaded Objects");
                if (sc == null)
                {
                    sc = profile.AddSceneToDataBase("Unloaded Objects");
                }
            }
            // The aircraft heading is in radians and is turned into degrees, so directionDegrees
            // is relative to the aircraft's nose. The distance is given in feet but is passed on
            // in nautical miles.
            GeoLocation loc2 = GeoCalc.FindPointAtDistanceFrom(userPosition, GeoCalc.Normalize(GeoCalc.RadiansToDegrees(userPosition.Heading) + directionDegrees), distanceFeet / Definitions.NmInFeet);

            loc2.Title = ite.simObjectTitle;
            loc2.Pitch = ite.pitch;
            loc2.Bank = ite.bank;
            loc2.Heading = userPosition.Heading;
            ObjectPosition objp = profile.AddSceneryToDataBase(sc.guid, loc2);
            unloadedItemGuid = objp.guid;
        }

        public void UpdateWeight()
        {
            // Update the Weight and Balance Table
            foreach (uint id in payloadStations.Keys)
            {
                for (uint i = 0; i < payloadWeights.vars.Length; i++)
                {
                    if (payloadWeights.vars[i].id == id)
                    {
                        payloadWeights.vars[i].weight = payloadStations[id].currentStationWeight;
                    }
                }
                if (payloadStations[id].attachedItems != null)
                {
                    // Stores each carried item's weight under its title, the same key
                    // LoadPayloadItem reads back through GetSimoWeight.
                    foreach (InventoryItem ii in payloadStations[id].attachedItems) profile.AddSimoWeight(ii.simObjectTitle, ii.weight);
                }
            }
            // Pushes the whole tagged table to the user aircraft, so payloadWeights must already hold every
            // station's weight.
            simconnect.SetDataOnSimObject(DEFINITIONS.PAYLOAD_WEIGHT_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.TAGGED, payloadWeights);
        }

        public void ResetWeight()
        {
            // Update the Default Weight and Balance Table
            foreach (uint id in payloadStations.Keys)
            {
                for (uint i = 0; i < payloadWeights.vars.Length; i++)
                {
                    if (payloadWeights.vars[i].id == id)
                    {
                        // Only the simulator's weights are reset here. Per-title item weights are
                        // left untouched.
                        payloadWeights.vars[i].weight = payloadStations[id].defaultStationWeight;
                    }
                }
            }
            simconnect.SetDataOnSimObject(DEFINITIONS.PAYLOAD_WEIGHT_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.TAGGED, payloadWeights);
        }

        public void StartJumpingObject(ObjectPosition opos)
        {
            // Only one object jumps at a time, so any earlier one is stopped first.
            if (jumpingObjectId != 0)
            {
                StopJumpingObject();
            }

            StaticObject sObj;
            // Objects that are not in staticObjects are ignored, and jumpingObjectId stays 0.
            if (staticObjects.TryGetValue(opos.guid, out sObj)) // Entry will only exist when Distance is low...
            {
                jumpingObjectId = sObj.objectId;
                if (!sObj.isFrozen)
                {
                    sObj.isFrozen = true;
                    simconnect.TransmitClientEvent(sObj.objectId, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                    simconnect.TransmitClientEvent(sObj.objectId, EVENTS.FREEZE_ATTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                    simconnect.TransmitClientEvent(sObj.objectId, EVENTS.FREEZE_ALTITUDE_TOGGLE, 0, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                }
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.PREPARE_JUMP_TIMER, DEFINITIONS.OBJECT_ALT_DATA, sObj.objectId, SIMCONNECT_PERIOD.ONCE, 0, 0, 0, 0);
            }

        }
        public void StopJumpingObject()
        {
            // No more data requests
            if (jumpingObjectId != 0)
            {
                // SIMCONNECT_PERIOD.NEVER ends the repeating altitude requests for the jumping
                // object.
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.JUMP_TIMER_LOOP, DEFINITIONS.OBJECT_ALT_DATA, jumpingObjectId, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                foreach (StaticObject so in staticObjects.Values)
                {
                    if (so.objectId == jumpingObjectId)
                    {
                        RecycleStaticModel(so.guid);
                        break;
                    }
                }
            }

            // Zero means no object is jumping. It is cleared even when nothing was jumping.
            jumpingObjectId = 0;
        }

        /// <summary>
        /// Clamps to ±16383, then returns the 32-bit two's complement for negatives: -1 gives
        /// 4294967295 and -16383 gives 4294950913. The 1L keeps the sum in long so uint.MaxValue +
        /// 1 does not wrap.
        /// </summary>
        private uint EncodeInt(int val)
        {
            // int range in MSFS is -16383 to 16383
            if (val > 16383) val = 16383;
            if (val < -16383) val = -16383;

            // If negative, get two's complement bin.
            if (val < 0)
            {
                return Convert.ToUInt32((uint.MaxValue + 1L + val));
            }
            // If positive, direct conversion to bin.
            else
            {
                return Convert.ToUInt32(val);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
