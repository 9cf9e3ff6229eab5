using System.Collections.Generic;

namespace WhereAreMyAircraft.Database
{
    /// <summary>
    /// Everything kept in the JSON position file: saved aircraft, scenes, the default vehicle,
    /// the gates in use and the weights of objects by title.
    /// </summary>
    public class PositionDatabase
    {
        public List<AircraftPosition> positions = new List<AircraftPosition>();
        public List<Scene> scenes = new List<Scene>();
        public AircraftPosition defaultVehicle;
        public GateInformation departureGate;
        public GateInformation arrivalGate;
        public List<string> defaultTitles = new List<string>();
        public Dictionary<string, double> simoWeights = new Dictionary<string, double>();
    }
}
