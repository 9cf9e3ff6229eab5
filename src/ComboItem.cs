namespace WhereAreMyAircraft
{
    /// <summary>
    /// A combo box entry: the guid of a saved position and the text shown for it.
    /// </summary>
    public class ComboItem
    {
        public string guid;
        public string title;

        public ComboItem(string guid, string title)
        {
            this.guid = guid;
            this.title = title;
        }

        public override string ToString()
        {
            return title;
        }
    }
}
