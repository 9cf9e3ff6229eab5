namespace WhereAreMyAircraft.Helpers
{
    /// <summary>
    /// One key going down or up, as a virtual-key code (System.Windows.Forms.Keys values).
    /// </summary>
    public class KeyArgs
    {
        public KeyboardMessages type;
        public uint key;

        public KeyArgs(KeyboardMessages type, uint key)
        {
            this.type = type;
            this.key = key;
        }
    }
}
