namespace WhereAreMyAircraft
{
    /// <summary>
    /// The cargo button: an IconButton with the same border behaviour.
    /// </summary>
    public class ResizeIconButton : IconButton
    {
    }
}
