namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// A scenery object carried as cargo in a payload station (0-based index).
    /// </summary>
    public class InventoryItem
    {
        public string guid;
        public string simObjectTitle;
        public double weight;
        public double pitch;
        public double bank;
        public uint payloadStationIndex;

        public void PopulateFromObject(ObjectPosition o)
        {
            guid = o.guid;
            simObjectTitle = o.title;
            pitch = o.pitch;
            bank = o.bank;
        }
    }
}
