using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts;

namespace Torritix.Remediation.Agent.Plugin.SARegistration
{
    /// <summary>
    /// Represents the work unit to perform the SA Get Api call to fetch Registration ID.
    /// </summary>
    public sealed class GetTenantFromSAWorkUnit : BaseWorkUnit, IWorkUnit
    {
        #region Private Members

        /// <summary>
        /// String containing SupportAssist plugin ID to search for SA plugin
        /// </summary>
        private const string SAProxyPluginId = "{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}";

        /// <summary>
        /// Instance of the IAgent
        /// </summary>
        private readonly IAgent Agent;

        /// <summary>
        /// The cancellation token to cancel processing
        /// </summary>
        private readonly CancellationToken CancelProcessingToken;

        /// <summary>
        /// Synchronization object
        /// </summary>
        private readonly object syncProxyReadObject = new object();

        /// <summary>
        /// Delegate to perform post processing after getting Registration ID.
        /// </summary>
        private readonly PostProcessGetTanantDelegate PerformGetTanantPostProcessing;

        #endregion

        /// <summary>
        /// Delegate to perform post processing after getting Registration ID.
        /// </summary>
        /// <param name="tenantResult"></param>
        public delegate void PostProcessGetTanantDelegate(string tenantResult);

        /// <summary>
        /// Initializes an instance of the <see cref="GetTenantFromSAWorkUnit"/>.
        /// </summary>
        /// <param name="log">The ILog object used to log diagnostic information</param>
        /// <param name="agent">The agent instance.</param>
        /// <param name="cancelProcessingToken">Token to stop work unit from processing</param>
        /// <param name="processingDelegate">delegate to perform post processing</param>
        public GetTenantFromSAWorkUnit(ILog log, IAgent agent, CancellationToken cancelProcessingToken, PostProcessGetTanantDelegate processingDelegate)
            : base(nameof(GetTenantFromSAWorkUnit), log)
        {
            // The agent is required because processing looks up the SupportAssist plugin through
            // it; the post-processing delegate may be null and is then skipped.
            ValidationUtils.ThrowIfArgumentNull(agent, nameof(agent));
            this.Agent = agent;
            this.CancelProcessingToken = cancelProcessingToken;
            this.PerformGetTanantPostProcessing = processingDelegate;
        }

        /// <summary>
        /// Perform the processing (connect to SA and Get Registration Id) for this work unit
        /// </summary>
        /// <returns>True if processing was successful; false otherwise</returns>
        public bool PerformProcessing()
        {
            string res = string.Empty;
            try
            {
                // Blocks the work-unit thread on the async fetch; the fetch turns every failure
                // into an empty string, so only cancellation or faults outside its try reach the
                // catches below.
                res = FetchSARegistrationIDAsync().GetAwaiter().GetResult();
                // A stop while SupportAssist answered hands no result on.
                CancelProcessingToken.ThrowIfCancellationRequested();
                // An empty or whitespace id means SupportAssist could not supply one; returning
                // false skips post-processing so the cached id is left untouched.
                if (string.IsNullOrWhiteSpace(res))
                {
                    return false;
                }
            }
            catch (OperationCanceledException e) when (e.CancellationToken == CancelProcessingToken)
            {
                // Task was cancelled
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)}: Cancelling...");
                // Rethrown only when the cancellation came from this unit's own token, so a plugin
                // stop ends processing instead of being turned into an abort.
                throw;
            }
            catch (Exception e)
            {
                Log.Warning($"[{InstanceName}] {nameof(PerformProcessing)} - Exception fetching SA Registration Id. Retry will not be performed.");
                Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - {e.Message}");
                Log.Trace(e.ToString());
                // Any other failure aborts the work unit rather than returning false, and no retry
                // is queued from here.
                throw new AbortWorkUnitException("Unexpected exception", e);
            }
           
            // Runs only after a non-blank id was obtained, so the delegate never sees an empty
            // value from this path.
            PerformGetTanantPostProcessing?.Invoke(res);
            return true;
        }

        /// <summary>
        /// Gets the Registration ID processing from the SA device.
        /// </summary>
        private async Task<string> FetchSARegistrationIDAsync()
        {
            // Looked up again on every run rather than held, so a SupportAssist plugin that loads
            // late or is replaced is still found.
            IFrameworkPlugin saClientPlugin = Agent.FindPluginByGuid(new Guid(SAProxyPluginId));

            IClientProxyApi saClientApi = saClientPlugin as IClientProxyApi;

            // Covers both a missing plugin and a plugin that does not expose the proxy API.
            if (saClientApi == null)
            {
                Log.Error($"{nameof(FetchSARegistrationIDAsync)}: Unable to load SupportAssist Client Api.");
                return string.Empty;
            }

            try
            {
                // The plugin must report its condition before it is asked for the id; without that
                // interface no call is made.
                if (saClientApi is IFrameworkPluginConditionNotification pluginConditionNotification)
                {
                    PluginCondition condition = await pluginConditionNotification.CurrentConditionAsync();
                    switch (condition)
                    {
                        // Any condition other than error or running, such as starting or stopped,
                        // yields an empty id.
                        default:
                            Log.Error($"{nameof(FetchSARegistrationIDAsync)}: SA Plugin is in a non-running condition: {condition}.");
                            return string.Empty;

                        case PluginErrorCondition error:
                            // May not necessarily be a true exception, but a situation where SupportAssist is not state to respond to a request
                            Log.Error($"{nameof(FetchSARegistrationIDAsync)}: SA Plugin is in an error condition.");
                            return string.Empty;

                        case PluginRunningCondition _:
                            Log.Info($"{nameof(FetchSARegistrationIDAsync)}: SA Plugin is in a running condition and obtaining Registration ID value from SupportAssist.");
                            string registrationId = await saClientApi.GetTenantIdAsync();
                            // An empty id is reported the same as a failure so the caller treats
                            // it as no result; whitespace is filtered later by the caller.
                            if (!string.IsNullOrEmpty(registrationId))
                            {
                                Log.Trace($"{nameof(FetchSARegistrationIDAsync)}: SA GetTenantIdAsync returned {registrationId}.");
                                return registrationId;
                            }
                            Log.Error($"{nameof(FetchSARegistrationIDAsync)}: SA GetTenantIdAsync returned an invalid value.");
                            return string.Empty;
                    }
                }
                else
                {
                    Log.Error($"{nameof(FetchSARegistrationIDAsync)}: Failed to cast {saClientApi.GetType().FullName} to {nameof(IFrameworkPluginConditionNotification)}");
                    return string.Empty;
                }

            }
            catch (Exception ex)
            {
                // Swallowed here so a proxy failure becomes an empty result and PerformProcessing
                // returns false instead of aborting.
                Log.Error($"{nameof(FetchSARegistrationIDAsync)}: Exception: " + ex.Message);
                Log.Trace($"{nameof(FetchSARegistrationIDAsync)}: StackTrace: " + ex.StackTrace);
                return string.Empty;
            }
        }
    }
}
