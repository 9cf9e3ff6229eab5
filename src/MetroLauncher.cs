using System.Diagnostics;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Starts an installed store app by its application user model id.
    /// </summary>
    public static class MetroLauncher
    {
        public static void LaunchApp(string appId, string arguments)
        {
            Process.Start("explorer.exe", "shell:AppsFolder\\" + appId + (arguments != null ? " " + arguments : ""));
        }
    }
}
