/*
 * STAND-IN for the host program that loads agents: a plain host that keeps what the agent sets and
 * answers the agent's Check* calls from its state.
 */
using System;

namespace Fendavel.MInfraIS2
{
    public sealed class PlainAgentHost : IAgentBaseMainProtected<IAgentArpCallback>
    {
        private readonly object m_lock = new object();
        private readonly IAgentArpCallback m_callback;
        private readonly string m_sessionId = Guid.NewGuid().ToString();
        private AgentState m_state = AgentState.Uninitialized;
        private AgentPrio m_prio = new AgentPrio(2);
        private int m_abortTimeout;

        public PlainAgentHost(IAgentArpCallback callback)
        {
            m_callback = callback;
        }

        public CapabilitiesFlags Capabilities { get; private set; }
        public int LastError { get; private set; }
        /// <summary>True when the agent's last priority answer was SetPrioFailed.</summary>
        public bool PrioFailed { get; private set; }

        public bool SetState(AgentState newState)
        {
            lock (m_lock) { m_state = newState; }
            return true;
        }

        public void SetLastError(int error) { LastError = error; }
        public void SetCapabilities(CapabilitiesFlags flags) { Capabilities = flags; }
        public void SetAbortTimeout(int milliseconds) { m_abortTimeout = milliseconds; }

        public void SetPrioSuccess(AgentPrio newPrio)
        {
            m_prio = newPrio;
            PrioFailed = false;
        }

        public void SetPrioFailed() { PrioFailed = true; }

        private static bool Idle(AgentState s)
        {
            return s != AgentState.Working && s != AgentState.Pausing &&
                   s != AgentState.Paused && s != AgentState.Stopping;
        }

        /// <summary>Grants when the state is allowed, then records granted if given.</summary>
        private AgentReturn Check(Predicate<AgentState> allowed, AgentState? granted)
        {
            lock (m_lock)
            {
                if (!allowed(m_state))
                {
                    return AgentReturn.FALSE;
                }
                if (granted.HasValue)
                {
                    m_state = granted.Value;
                }
                return AgentReturn.OK;
            }
        }

        public AgentReturn CheckStartXXX() { return Check(Idle, AgentState.Working); }
        public AgentReturn CheckInit() { return Check(Idle, null); }
        public AgentReturn CheckCleanup() { return Check(Idle, null); }
        public AgentReturn CheckPause() { return Check(s => s == AgentState.Working, null); }
        public AgentReturn CheckResume() { return Check(s => s == AgentState.Paused, AgentState.Working); }
        public AgentReturn CheckAbort() { return Check(s => s == AgentState.Working || s == AgentState.Paused, null); }

        public IAgentArpCallback GetCallbackInstance() { return m_callback; }
        public StateChange GetState() { return new StateChange(m_state); }
        public PrioChange GetPrio() { return new PrioChange(m_prio); }
        public int GetAbortTimeout() { return m_abortTimeout; }
        public string GetSessionID() { return m_sessionId; }
        public string GetShortSessionID() { return m_sessionId.Substring(0, 8); }
    }
}
