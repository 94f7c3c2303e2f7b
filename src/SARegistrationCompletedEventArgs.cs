using System;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

namespace Torritix.Remediation.Agent.Plugin.SARegistration
{
    /// <summary>
    /// Arguments of the SA registration complete event.
    /// </summary>
    public class SARegistrationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Registration Id (install key) obtained from SA.
        /// </summary>
        public string InstallationKey { get; set; }

        /// <summary>
        /// The RestAdapter instance used to communicate with the RESTful API.
        /// </summary>
        public IRestAdapter RestAdapter { get; set; }
    }
}
