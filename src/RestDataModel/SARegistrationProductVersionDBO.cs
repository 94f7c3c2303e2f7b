using SQLite;

namespace Torritix.Remediation.Agent.Plugin.SARegistration.RestDataModel
{
    /// <summary>
    /// Class to save product version in database.
    /// </summary>
    public class SARegistrationProductVersionDBO
    {
        /// <summary>
        /// Plugin identifier.
        /// </summary>
        [PrimaryKey]
        public string PluginIdentifier { get; set; }

        /// <summary>
        /// Product Version 
        /// </summary>
        public string CurrentProductVersion { get; set; }

    }
}
