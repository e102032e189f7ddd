/*
 * The lifecycle commands of the ARP scan worker and its log. Each command asks the host through
 * the agent interface first and answers its refusal unchanged. The log gathers a line for each
 * hit, state change and error; its timer hands the text to the worker's ArpCallbackHandler, whose
 * debug event passes it on to the host callback while callbacks are on.
 */
using System;
using System.Collections.Generic;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Arp;

namespace ArpAgents
{
    sealed partial class ArpScanWorker
    {
        #region members

        /// <summary>
        /// Milliseconds between two hand-overs of the log.
        /// </summary>
        private const int LOG_INTERVAL = 250;
        private ArpCallbackHandler m_callbackHandler;

        #endregion

        #region state and requests

        /// <summary>
        /// Keeps the state and, when report is set, passes it to the agent interface.
        /// </summary>
        internal void SetAgentState(AgentState state, bool report)
        {
            this.WorkerStatusProp = state;
            Log("state " + state);
            if (report && m_ifAgentBase != null)
            {
                m_ifAgentBase.SetState(state);
            }
        }

        internal AgentReturn Init()
        {
            AgentReturn hr = m_ifAgentBase.CheckInit();
            if (hr != AgentReturn.OK)
            {
                return hr;
            }
            ClearPass();
            StartLog();
            SetAgentState(AgentState.Initialized, true);
            return AgentReturn.OK;
        }

        /// <summary>
        /// Makes the worker ready again with the agent's stored options and prio; true when the
        /// options are there and the prio has a pace.
        /// </summary>
        internal bool Init(AgentPrio prio, SingleAdapterIPOptionsRange options, bool blocking)
        {
            ClearPass();
            m_pace = GetPace(prio);
            if (options == null || m_pace == null)
            {
                return false;
            }
            StartLog();
            SetAgentState(AgentState.Initialized, true);
            return true;
        }

        internal AgentReturn Abort()
        {
            AgentReturn hr = m_ifAgentBase.CheckAbort();
            if (hr != AgentReturn.OK)
            {
                return hr;
            }
            m_abortRequested = true;
            Log("abort requested");
            DoneEvent.Set();
            return AgentReturn.OK;
        }

        internal AgentReturn Pause()
        {
            AgentReturn hr = m_ifAgentBase.CheckPause();
            if (hr != AgentReturn.OK)
            {
                return hr;
            }
            m_pauseRequested = true;
            SetAgentState(AgentState.Paused, true);
            return AgentReturn.OK;
        }

        internal AgentReturn Resume()
        {
            AgentReturn hr = m_ifAgentBase.CheckResume();
            if (hr != AgentReturn.OK)
            {
                return hr;
            }
            m_pauseRequested = false;
            SetAgentState(AgentState.Working, true);
            DoneEvent.Set();
            return AgentReturn.OK;
        }

        /// <summary>
        /// Drops the footprints and entry lists and stops the log.
        /// </summary>
        internal AgentReturn Cleanup()
        {
            AgentReturn hr = m_ifAgentBase.CheckCleanup();
            if (hr != AgentReturn.OK)
            {
                return hr;
            }
            ClearPass();
            lock (m_lockThis)
            {
                m_footprints.Clear();
            }
            if (m_timerLog != null)
            {
                m_timerLog.Stop();
            }
            SetAgentState(AgentState.Uninitialized, true);
            return AgentReturn.OK;
        }

        /// <summary>
        /// A prio with a pace takes effect on the following probes of a running or paused pass.
        /// </summary>
        internal void SetPrio(AgentPrio prio)
        {
            ScanSettings pace = GetPace(prio);
            AgentState state = WorkerStatusProp;
            if (pace != null && (state == AgentState.Working || state == AgentState.Paused))
            {
                m_pace = pace;
                Log("prio " + prio);
                m_ifAgentBase.SetPrioSuccess(prio);
            }
            else
            {
                m_ifAgentBase.SetPrioFailed();
            }
        }

        /// <summary>
        /// The worker's state, Error once disposed. WithCallback switches alive reports and
        /// callbacks on; while alive reports are on, the state is also reported.
        /// </summary>
        internal StateChange GetAlive(bool withCallback)
        {
            if (m_disposed)
            {
                return new StateChange(AgentState.Error);
            }
            AgentState state = WorkerStatusProp;
            if (withCallback)
            {
                m_memberEnableGetAlive = true;
                m_memberEnableCallback = true;
            }
            if (m_memberEnableGetAlive && m_ifAgentBase != null)
            {
                m_ifAgentBase.SetState(state);
            }
            return new StateChange(state);
        }

        internal void SetEnableCallback(CallbackFlag flag)
        {
            m_memberEnableCallback = (flag == CallbackFlag.Enabled);
        }

        /// <summary>
        /// Empties the entry lists and drops the requests and the result of the last pass.
        /// </summary>
        private void ClearPass()
        {
            lock (m_lockThis)
            {
                m_allArpEntries = new List<ArpScanJob>();
                m_affectedArpEntries = new List<ArpScanJob>();
            }
            m_abortRequested = false;
            m_pauseRequested = false;
            m_agentReturnGlobal = ScanErrorStatus.None;
        }

        #endregion

        #region log

        private void Log(string line)
        {
            lock (m_lockThis)
            {
                logString += DateTime.Now.ToString("HH:mm:ss.fff") + " " + m_AgentName + " " + line + Environment.NewLine;
            }
        }

        private void StartLog()
        {
            if (m_timerLog == null)
            {
                m_callbackHandler = new ArpCallbackHandler();
                m_callbackHandler.DebugEvent += new MInfraIS2Agents.Cb.DebugEventHandler(OnDebugOut);
                m_timerLog = new System.Timers.Timer(LOG_INTERVAL);
                m_timerLog.Elapsed += new System.Timers.ElapsedEventHandler(OnTimerLogElapsed);
            }
            m_timerLog.Start();
        }

        /// <summary>
        /// Hands the gathered log to the callback handler and clears it.
        /// </summary>
        private void OnTimerLogElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string text;
            lock (m_lockThis)
            {
                text = logString;
                logString = string.Empty;
            }
            if (text.Length > 0 && m_callbackHandler != null)
            {
                m_callbackHandler.SignalDebugOut(text);
            }
        }

        private void OnDebugOut(string text)
        {
            IAgentBaseMainProtected<IAgentArpCallback> agent = m_ifAgentBase;
            if (m_memberEnableCallback && agent != null)
            {
                IAgentArpCallback cb = agent.GetCallbackInstance();
                if (cb != null)
                {
                    cb.SignalDebugOut(text);
                }
            }
        }

        #endregion
    }
}
