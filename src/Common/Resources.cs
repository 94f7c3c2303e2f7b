namespace Torritix.Remediation.Agent.Plugin.SARegistration.Common
{
    /// <summary>
    /// Strings of the SA Registration plugin.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Description of the plugin given to the agent.
        /// </summary>
        internal const string SARegistrationPluginDescription = "Gets the registration id from SupportAssist, caches it with the product version and announces device registration.";

        /// <summary>
        /// Suffix of the plugin id that keys the cached install key.
        /// </summary>
        internal const string InstallKeyIdentifier = "_InstallKey";

        /// <summary>
        /// Suffix of the plugin id that keys the cached product version.
        /// </summary>
        internal const string ProductVersionIdentifier = "_ProductVersion";
    }
}
