// Stand-in for Jotunn (not on this machine): only the members OdinsReclaim calls,
// plus the admin flag that the host sets (SynchronizationManager.Instance.PlayerIsAdmin).
using System;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = level;
            EnforceSameVersion = versionStrictness;
        }
    }
}

namespace Jotunn.Configs
{
    /// The tag BindConfig puts on a setting; IsAdminOnly = true marks it synced from the server.
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// Binds a setting tagged with whether the server sets it (order is accepted and not used).
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = false, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            var tag = new ConfigurationManagerAttributes { IsAdminOnly = synced };
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, tag));
        }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// Whether the local player is an admin; the host sets it (true for a single-player host).
        public bool PlayerIsAdmin { get; set; }
    }
}
