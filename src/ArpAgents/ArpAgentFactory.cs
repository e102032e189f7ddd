/*
 * The entry a host calls to load the ARP agent.
 */
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Arp;

namespace ArpAgents
{
    public static class ArpAgentFactory
    {
        /// <summary>
        /// Creates the agent on the host's interface.
        /// </summary>
        public static IAgentArp Create(IAgentBaseMainProtected<IAgentArpCallback> host)
        {
            return new ArpAgent(host);
        }
    }
}
