/*
 * Keeps three user-scoped strings between runs: the Mars address, its port and the export folder.
 * ApplicationSettingsBase loads them per user and writes them only when Save is called.
 */
using System.Configuration;

namespace PathRecorder.Properties
{
    /// <summary>
    /// The user's last Mars address and export folder, kept between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One synchronized instance serves the whole app, so reads and writes from other threads
        /// are serialized. Each value starts as an empty string.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserIP
        {
            get { return (string)this["UserIP"]; }
            set { this["UserIP"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserPort
        {
            get { return (string)this["UserPort"]; }
            set { this["UserPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserExportPath
        {
            get { return (string)this["UserExportPath"]; }
            set { this["UserExportPath"] = value; }
        }
    }
}
