namespace WhereAreMyAircraft
{
    /// <summary>
    /// LIVE is the last place an aircraft was left, PERSIST a position kept on purpose.
    /// </summary>
    public enum DATABASE_POSITION_TYPE
    {
        LIVE,
        PERSIST
    }
}
