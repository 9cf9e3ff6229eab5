namespace WhereAreMyAircraft
{
    /// <summary>
    /// The simulator a connection was opened to, as told by its name and version.
    /// </summary>
    public enum SIMULATOR
    {
        P3D_V1,
        P3D_V2,
        P3D_V3,
        P3D_V4,
        P3D_V5,
        MSFS,
        FSX_SE,
        FSX
    }
}
