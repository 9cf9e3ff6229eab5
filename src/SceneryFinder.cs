using System;
using System.IO;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Finds the simulator's store installation: its package folder under the local
    /// application data, whose LocalCache and LocalState folders hold the user's data. mySim
    /// stays null when the simulator is not installed.
    /// </summary>
    public class SceneryFinder
    {
        public class SimInstallation
        {
            public string LocalCache;
            public string AppId;
        }

        public SimInstallation mySim;

        public SceneryFinder()
        {
            DirectoryInfo packages = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"));
            if (!packages.Exists) return;
            foreach (DirectoryInfo package in packages.GetDirectories("Microsoft.FlightSimulator_*"))
            {
                mySim = new SimInstallation();
                mySim.LocalCache = Path.Combine(package.FullName, "LocalCache");
                mySim.AppId = package.Name + "!App";
                return;
            }
        }

        public string GetMsfsAppId()
        {
            return mySim != null ? mySim.AppId : null;
        }
    }
}
