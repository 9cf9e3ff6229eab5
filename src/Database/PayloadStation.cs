using System.Collections.Generic;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// A payload station of the user aircraft; stationId is 1-based as in the simulator's
    /// variables, its key in MainDialog.payloadStations is stationId - 1.
    /// </summary>
    public class PayloadStation
    {
        public uint stationId;
        public string stationName;
        public double currentStationWeight;
        public double defaultStationWeight;
        public List<InventoryItem> attachedItems = new List<InventoryItem>();

        public void AddItem(InventoryItem ii)
        {
            attachedItems.Add(ii);
            ii.payloadStationIndex = stationId - 1;
            currentStationWeight += ii.weight;
        }

        public void RemoveItem(InventoryItem ii)
        {
            if (attachedItems.Remove(ii))
            {
                currentStationWeight -= ii.weight;
            }
        }
    }
}
