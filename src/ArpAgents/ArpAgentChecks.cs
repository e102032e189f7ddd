/*
 * The parameter and priority checks that the scan commands run under the lock on the worker, the
 * switches for the worker's callbacks and alive reports, and the agent's error output.
 */
using System;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Arp;
using MInfraIS2Agents.ARPLib;

namespace ArpAgents
{
    sealed partial class ArpAgent
    {
        #region checks

        /// <summary>
        /// API_E_PARAMETER when the options, the adapter address or the mask are missing, when
        /// the adapter address is not one of this machine's, or when the range is reversed or
        /// leaves the adapter's subnet. A missing first or last address becomes the subnet's
        /// HostMin or HostMax. On OK the options and their blocked addresses are stored.
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        private AgentReturn CheckParameterAdapterIPOptionsRange(ref SingleAdapterIPOptionsRange options)
        {
            if (options == null || options.AdapterIp == null || options.Subnetmask == null)
            {
                return AgentReturn.API_E_PARAMETER;
            }
            if (!ArpScanWorker.IsLocalAddress(options.AdapterIp))
            {
                return AgentReturn.API_E_PARAMETER;
            }

            HelperIPSubnet subnet = new HelperIPSubnet(options.AdapterIp, options.Subnetmask);
            if (options.FirstIp == null)
            {
                options.FirstIp = subnet.HostMin;
            }
            if (options.LastIp == null)
            {
                options.LastIp = subnet.HostMax;
            }
            if (!subnet.IsInRange(options.FirstIp) ||
                !subnet.IsInRange(options.LastIp) ||
                HelperIPSubnet.CompareAddresses(options.FirstIp, options.LastIp) > 0)
            {
                return AgentReturn.API_E_PARAMETER;
            }

            this.adapterOptions = options;
            this.blockedIps = options.BlockedIPs;
            return AgentReturn.OK;
        }

        /// <summary>
        /// A missing prio is replaced by the host's current one; one the worker has no pace for
        /// gives API_E_PARAMETER. As the last check of every scan command, an OK also marks the
        /// agent as running a blocking scan.
        /// </summary>
        /// <param name="prio"></param>
        /// <returns></returns>
        private AgentReturn CheckPrio(ref AgentPrio prio)
        {
            if (prio == null)
            {
                prio = this.GetPrio().Prio;
            }
            if (ArpScanWorker.GetPace(prio) == null)
            {
                return AgentReturn.API_E_PARAMETER;
            }

            this.prio = prio;
            this.initialized = true;
            this.scanRunning = true;
            this.isBlocking = true;
            this.stopRequested = false;
            this.prioCompleted = false;
            return AgentReturn.OK;
        }

        #endregion

        #region worker switches

        private void EnableCallback()
        {
            worker.SetEnableCallback(CallbackFlag.Enabled);
        }

        private void EnableGetAlive()
        {
            worker.m_memberEnableGetAlive = true;
        }

        /// <summary>
        /// Writes the text to standard error.
        /// </summary>
        /// <param name="text"></param>
        internal static void PrintErrorMsg(string text)
        {
            Console.Error.WriteLine(Constants.AGENTNAME + ": " + text);
        }

        #endregion
    }
}
