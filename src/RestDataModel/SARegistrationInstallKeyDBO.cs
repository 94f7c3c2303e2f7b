using SQLite;

namespace Torritix.Remediation.Agent.Plugin.SARegistration.RestDataModel
{
    /// <summary>
    /// Class to save installation key in database.
    /// </summary>
    public class SARegistrationInstallKeyDBO
    {
        /// <summary>
        /// Plugin identifier.
        /// </summary>
        [PrimaryKey]
        public string PluginIdentifier { get; set; }

        /// <summary>
        /// Registration Id 
        /// </summary>
        public string SAInstallKey { get; set; }

    }
}
