using System.Collections.Generic;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// A named group of scenery objects; the title starts with the airport's ICAO where the
    /// objects are static traffic or stand at gates.
    /// </summary>
    public class Scene
    {
        public string guid;
        public string title;
        public bool active;
        public bool staticTraffic;
        public bool randomized;
        public List<ObjectPosition> scenery = new List<ObjectPosition>();
    }
}
