/*
 * Holds the ARP scan worker's shared state and its setup and teardown. The constructor records the
 * agent interface it reports through, sets both ARP-table write flags, marks itself Uninitialized,
 * and then announces its capabilities and an abort timeout to that agent. Dispose unhooks and
 * disposes the log timer, closes the completion event, and drops the entry lists and the agent
 * reference. After that, DoneEvent recreates the event on demand.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;
using Fendavel.MInfraIS2;
using MInfraIS2Agents;
using MInfraIS2Agents.Cb;
using MInfraIS2Agents.ARPLib;
using Fendavel.MInfraIS2.Arp;

namespace ArpAgents
{
    /// <summary>
    /// The main class of the system - the one that implements all the logic of
    /// the system. 
    /// </summary>
    sealed partial class ArpScanWorker : IDisposable
    {
        #region members and c'tor
        /// <summary>
        /// Volatile, so a replacement made by DoneEvent or the null set by Dispose is seen on
        /// every thread.
        /// </summary>
        private volatile AutoResetEvent m_doneEvent = new AutoResetEvent(false);
        private List<ArpScanJob>        m_affectedArpEntries;
        private List<ArpScanJob>        m_allArpEntries;
        /* the interface of the main agent */
        private IAgentBaseMainProtected<IAgentArpCallback> m_ifAgentBase;

        /// <summary>
        /// Handed to the agent as the abort timeout; ArpAgent.SetAbortTimeout treats its value
        /// as milliseconds, so 30000 means 30 seconds.
        /// </summary>
        private int              m_abortTimeout = 30000;
        private System.Object    m_lockThis = new System.Object();
        private bool             m_writeToArpTableOut;
        private bool             m_writeToArpTableIn;
        private System.Timers.Timer m_timerLog;
        private string           m_AgentName;
        private string logString;
        private volatile bool m_disposed;
        private AgentState m_memberAgentState;


        internal ArpScanWorker(IAgentBaseMainProtected<IAgentArpCallback> i, string sName)
        {
            this.logString = string.Empty;
            this.m_AgentName = sName;
            this.m_ifAgentBase = i;
            this.m_writeToArpTableIn = true;
            this.m_writeToArpTableOut = true;

            SetAgentState(AgentState.Uninitialized, true);
            /* SetCapabilities to:
             * Logging - StatusDisplay - and CleanupOnAbort. */
            if (this.m_ifAgentBase != null)
            {
                // The agent interface here is ArpAgent, whose SetCapabilities and SetAbortTimeout
                // forward to the host; both calls are skipped when no interface was given.
                this.m_ifAgentBase.SetCapabilities(
                     CapabilitiesFlags.CleanupOnAbort |
                     CapabilitiesFlags.Logging |
                     CapabilitiesFlags.StatusDisplay);
            }

            if (this.m_ifAgentBase != null)
            {
                this.m_ifAgentBase.SetAbortTimeout(m_abortTimeout);
            }
        }

        /// <summary>
        /// Gets an autoresetevent
        /// </summary>
        private AutoResetEvent DoneEvent
        {
            get
            {
                // Dispose sets the event to null, so a read after that yields a fresh unsignalled
                // event rather than null.
                if (m_doneEvent == null)
                {
                    m_doneEvent = new AutoResetEvent(false);
                }
                return m_doneEvent;
            }
        }

        internal AgentState WorkerStatusProp
        {
            get { return m_memberAgentState; }
            set { m_memberAgentState = value; }
        }

        #endregion

        #region Internal methods for management and control

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before
        /// the <see cref="ArpScanWorker"/> is reclaimed by garbage collection.
        /// </summary>
        public void Dispose()
        {
            m_disposed = true;
            if (m_timerLog != null)
            {
                // Removing the subscription before disposal detaches the worker's handler from the
                // timer.
                m_timerLog.Elapsed -= new System.Timers.ElapsedEventHandler(OnTimerLogElapsed);
                m_timerLog.Dispose();
            }
            m_timerLog = null;

            if (m_doneEvent != null)
            {
                m_doneEvent.Close();
            }

            m_doneEvent = null;
            m_affectedArpEntries = null;
            m_allArpEntries = null;
            m_ifAgentBase = null;
        }
        #endregion

        private delegate void ResultCallback(IPMACEntry args);
        private delegate bool StateQuery(AgentState state);
    }
}
