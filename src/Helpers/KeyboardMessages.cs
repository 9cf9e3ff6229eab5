namespace WhereAreMyAircraft.Helpers
{
    /// <summary>
    /// Window messages of the keyboard as the key filter reports them.
    /// </summary>
    public enum KeyboardMessages
    {
        WM_KEYDOWN = 0x0100,
        WM_KEYUP = 0x0101
    }
}
