/*
 * Exposes the application-scoped SecurityPolicy string from configuration through one shared,
 * synchronized settings instance. HostSecurity.DefaultPermissions reads it to choose a permission
 * level.
 */
using System.Configuration;

namespace Virtuoso.Hosting.Security
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "settings are composed of other components.")]
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings _default =
            ((Settings)(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public Settings()
        {
        }

        public static Settings Default
        {
            get
            {
                return _default;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("Default")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string SecurityPolicy
        {
            get
            {
                // When configuration sets nothing, this yields "Default", which DefaultPermissions
                // handles like any other unrecognized value.
                return ((string)(this["SecurityPolicy"]));
            }
        }
    }
}
