/*
 * Turns the worker's global scan result into the host's answer type.
 */
using Fendavel.MInfraIS2;
using ArpAgents;

namespace MInfraIS2Agents
{
    internal static class AgentReturnExtensions
    {
        /// <summary>
        /// None gives OK, Recoverable FALSE and Fatal API_E_FAILED.
        /// </summary>
        internal static AgentReturn ToFendavelAgentReturn(this ScanErrorStatus status)
        {
            switch (status)
            {
                case ScanErrorStatus.None:
                    return AgentReturn.OK;
                case ScanErrorStatus.Recoverable:
                    return AgentReturn.FALSE;
                default:
                    return AgentReturn.API_E_FAILED;
            }
        }
    }
}
