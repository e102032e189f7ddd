/*
 * STAND-IN for the host framework's Fendavel.MInfraIS2 namespace, which is not part of this
 * project. It holds only the types and members that the agent calls or implements.
 */
using System;
using System.Collections.Generic;
using Fendavel.MInfraIS2.Arp;

namespace Fendavel.MInfraIS2
{
    /// <summary>Answer of an agent command.</summary>
    public enum AgentReturn
    {
        OK = 0,
        FALSE = 1,
        API_E_PARAMETER = 2,
        /// <summary>The scan failed.</summary>
        API_E_FAILED = 3
    }

    /// <summary>Stages of an agent; the numbers are those of the worker's stages.</summary>
    public enum AgentState
    {
        Uninitialized = 0,
        Initialized = 1,
        Working = 2,
        Stopping = 3,
        Stopped = 4,
        Pausing = 5,
        Paused = 6,
        Error = 7,
        Completed = 8
    }

    [Flags]
    public enum CapabilitiesFlags
    {
        CleanupOnAbort = 1,
        Logging = 2,
        StatusDisplay = 4
    }

    public enum CallbackFlag
    {
        Disabled = 0,
        Enabled = 1
    }

    /// <summary>A priority level: 0 is the lowest.</summary>
    public sealed class AgentPrio
    {
        public AgentPrio(int level) { Level = level; }
        public int Level { get; private set; }
        public override string ToString() { return Level.ToString(); }
    }

    public sealed class StateChange
    {
        public StateChange(AgentState state) { State = state; }
        public AgentState State { get; private set; }
    }

    public sealed class PrioChange
    {
        public PrioChange(AgentPrio prio) { Prio = prio; }
        public AgentPrio Prio { get; private set; }
    }

    /// <summary>The addresses that answered during the scan command with this label.</summary>
    public sealed class Footprint
    {
        public Footprint(int label, List<IPMACEntry> entries)
        {
            Label = label;
            Entries = entries;
        }
        public int Label { get; private set; }
        public List<IPMACEntry> Entries { get; private set; }
    }

    /// <summary>The reports an ARP agent sends to its host.</summary>
    public interface IAgentArpCallback
    {
        void Arp_SendScanStart();
        void Arp_SendScanStop(AgentReturn result, AgentState state, int label, int total);
        void SignalDebugOut(string text);
    }

    /// <summary>What the host offers an agent; T is the agent's callback type.</summary>
    public interface IAgentBaseMainProtected<T>
    {
        bool SetState(AgentState newState);
        void SetLastError(int error);
        void SetCapabilities(CapabilitiesFlags flags);
        void SetAbortTimeout(int milliseconds);
        void SetPrioSuccess(AgentPrio newPrio);
        void SetPrioFailed();
        AgentReturn CheckInit();
        AgentReturn CheckCleanup();
        AgentReturn CheckPause();
        AgentReturn CheckResume();
        AgentReturn CheckAbort();
        AgentReturn CheckStartXXX();
        T GetCallbackInstance();
        StateChange GetState();
        PrioChange GetPrio();
        int GetAbortTimeout();
        string GetSessionID();
        string GetShortSessionID();
    }
}
