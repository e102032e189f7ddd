/*
 * Callback handler for the ARP agent; its only override forwards debug text to the base class's
 * debug event.
 */
using Fendavel.MInfraIS2;
using MInfraIS2Agents;
using MInfraIS2Agents.Cb;

namespace ArpAgents
{
    sealed class ArpCallbackHandler :
          AgentBaseCallbackHandler<IAgentArpCallback>
    {
        #region Implementation of IAgentArpCallback

        #region Interface for outside world
        public override void SignalDebugOut(string str)
        {
            base.OnDebugEvent(str);
        }
        #endregion

        #endregion
    }
}
