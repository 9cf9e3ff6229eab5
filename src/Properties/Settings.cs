/*
 * Stores the main window's position between runs through the standard application settings.
 */
using System.Configuration;
using System.Drawing;

namespace WhereAreMyAircraft.Properties
{
    /// <summary>
    /// User settings kept between runs. Save() is inherited from ApplicationSettingsBase.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so its values can be read and written from
        /// any thread.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Before the first save, the "0, 0" default is read back as Point(0, 0).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0, 0")]
        public Point WindowLocation
        {
            get { return (Point)this["WindowLocation"]; }
            set { this["WindowLocation"] = value; }
        }
    }
}
