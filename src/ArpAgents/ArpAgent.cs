/*
 * Exposes the ARP agent's commands to the host and routes them to one ArpScanWorker, which
 * receives this object as its agent interface, so the worker's state and priority reports pass
 * through here before reaching the host-side callbackAgent. Each scan command runs its start and
 * parameter checks under a lock on the worker, then returns at once while a background thread does
 * the scan. That thread signals start and stop when blocking mode and callbacks are enabled, and
 * moves the host state to Stopping and then Completed. SetState filters the worker's state changes
 * using the initialized, scanRunning, isBlocking and stopRequested flags.
 */
using System;
using System.Collections.Generic;
using Fendavel.MInfraIS2;
using MInfraIS2Agents;
using Fendavel.MInfraIS2.Arp;
using MInfraIS2Agents.ARPLib;
using System.Net;

namespace ArpAgents
{
    /// <summary>
    /// The main class of the system - the one that implements all the logic of
    /// the system
    /// </summary>
    sealed partial class ArpAgent : IAgentBaseMainProtected<IAgentArpCallback>, IAgentArp, IDisposable
    {
        #region members and c'tor

        /// <summary>
        /// The single scan worker; it also serves as the lock that makes the start checks of the
        /// scan commands run one at a time.
        /// </summary>
        ArpScanWorker worker;
        /// <summary>
        /// Stored options, blocked addresses and priority that SetState uses to re-initialize the
        /// worker; BlockedIPs is restored from blockedIps before each re-initialization, and a move
        /// to Uninitialized clears all three.
        /// </summary>
        SingleAdapterIPOptionsRange adapterOptions = null;
        AgentPrio prio = null;
        IPAddress[] blockedIps = null;

        /// <summary>
        /// isBlocking gates the start and stop reports, while scanRunning and initialized decide
        /// how SetState routes a change. stopRequested sends the next Initialized request to the
        /// host, and prioCompleted silences later priority results.
        /// </summary>
        bool isBlocking;
        bool initialized;
        bool stopRequested;
        bool scanRunning;
        bool prioCompleted;
        /// <summary>
        /// Host-side agent that receives the forwarded state, priority, error and capability calls;
        /// Dispose sets it to null.
        /// </summary>
        IAgentBaseMainProtected<IAgentArpCallback> callbackAgent;
        /// <summary>
        /// Volatile, so a GetCallbackInstance call on another thread sees the flag that Dispose
        /// sets without taking a lock.
        /// </summary>
        volatile bool disposed;
        /// <summary>
        /// The thread of the last scan command; Dispose aborts its scan and waits for it before it
        /// releases the worker and the host agent.
        /// </summary>
        System.Threading.Thread scanThread;

        internal ArpAgent(IAgentBaseMainProtected<IAgentArpCallback> i)
        {
            this.callbackAgent = i;
            // Passing this object rather than callbackAgent routes the worker's SetState,
            // SetPrioSuccess and SetPrioFailed calls through the filtering in this class.
            worker = new ArpScanWorker(this, Constants.AGENTNAME);
        }


        #endregion

        #region Implementation of IAgentArp

        /// <summary>
        /// Custom command to scan an explicit list of
        /// IP - Addresses for hits in the arp table.
        /// For detail information see documentation.
        /// </summary>
        /// <param name="prio"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public AgentReturn ScanIPList(AgentPrio prio, SingleAdapterIPOptionsIPList options)
        {
            AgentReturn hr = AgentReturn.FALSE;
            // The lock makes the checks of concurrent scan commands run one at a time; it is
            // released before the thread starts, so it does not cover the scan itself.
            lock (worker)
            {
                // Any result other than OK, such as the host refusing a start, is returned
                // unchanged and no thread is created.
                hr = this.callbackAgent.CheckStartXXX();
                if (hr != AgentReturn.OK)
                {
                    return hr;
                }

                // These run before the option checks, so they take effect even when the call then
                // returns API_E_PARAMETER.
                this.EnableGetAlive();
                this.EnableCallback();
                // The address list, the adapter address and the mask are all required; if any one
                // is missing the call returns API_E_PARAMETER and no scan starts.
                if (options == null)
                {
                    return AgentReturn.API_E_PARAMETER;
                }
                if (options.AlgoInfoListIps == null ||
                    options.AlgoInfoListIps.Count == 0)
                {
                    return AgentReturn.API_E_PARAMETER;
                }

                if (options.AdapterIp == null)
                {
                    return AgentReturn.API_E_PARAMETER;
                }
                if (options.Subnetmask == null)
                {
                    return AgentReturn.API_E_PARAMETER;
                }

                // CheckPrio may replace prio through the ref parameter, and the thread below
                // captures whatever value it leaves.
                hr = this.CheckPrio(ref prio);
            }

            #region start the thread
            // For this command, the CheckPrio result is first examined here, outside the lock.
            if (hr != AgentReturn.OK)
            {
                return hr;
            }

            /** we do threads here, not to block the other plugins. **/
            System.Threading.Thread workerThread = new System.Threading.Thread(
                                                      delegate()
                                                      {
                                                          #region init
                                                          // The start signal is sent only in blocking mode
                                                          // with callbacks enabled; otherwise this thread
                                                          // sends neither the start nor the stop signal.
                                                          if (isBlocking && worker.m_memberEnableCallback)
                                                          {
                                                              IAgentArpCallback cb = this.callbackAgent.GetCallbackInstance();
                                                              cb.Arp_SendScanStart();
                                                          }
                                                          #endregion

                                                          #region main actions
                                                          // The scan runs synchronously on this thread, and
                                                          // the steps below run only after it returns.
                                                          worker.DoScanWorkIPList(prio, options);
                                                          #endregion

                                                          #region finish ok
                                                          // Host state goes to Stopping before the stop report
                                                          // and to Completed after it, so the host sees
                                                          // Stopping while the final result is reported. These
                                                          // calls go to callbackAgent directly, bypassing the
                                                          // SetState filter.
                                                          this.callbackAgent.SetState(AgentState.Stopping);

                                                          if (isBlocking && worker.m_memberEnableCallback)
                                                          {
                                                              IAgentArpCallback cb = this.callbackAgent.GetCallbackInstance();
                                                              // The stop report carries the worker's global result
                                                              // converted to the host's type, the worker's state,
                                                              // the progress label and the total count.
                                                              cb.Arp_SendScanStop(worker.m_agentReturnGlobal.ToFendavelAgentReturn(),
                                                                                  worker.WorkerStatusProp,
                                                                                  worker.GetProgressLabelIPList(),
                                                                                  worker.GetTotalCount());
                                                          }

                                                          this.callbackAgent.SetState(AgentState.Completed);
                                                          #endregion

                                                       });
            /* Important to set this.
             * The system would otherwise wait until
             * thread has ended. */
            workerThread.Name = "ARP-Worker IP-list";
            workerThread.IsBackground = true;
            scanThread = workerThread;
            workerThread.Start();
            // OK here only means that the thread started; the scan's own result arrives through
            // the stop report.
            return AgentReturn.OK;
            #endregion
        }

        /// <summary>
        /// Custom command to scan an IP address range using user
        /// spefified preferred IP addresses.
        /// For detail information see documentation.
        /// </summary>
        /// <param name="prio"></param>
        /// <param name="options"></param>
        /// <param name="preferredAddresses"></param>
        /// <param name="PreferArpTableEntries"></param>
        /// <returns></returns>
        public AgentReturn ScanIPRange4List(AgentPrio prio, SingleAdapterIPOptionsRange options, List<IPAddress> preferredAddresses, bool PreferArpTableEntries)
        {
            AgentReturn hr = AgentReturn.FALSE;
            lock (worker)
            {
                #region Check compliance and start the agent
                hr = this.callbackAgent.CheckStartXXX();
                if (hr != AgentReturn.OK)
                {
                    return hr;
                }

                // CheckParameterAdapterIPOptionsRange may replace options through ref; this check
                // and CheckPrio each end the call on a non-OK result before any thread starts.
                hr = this.CheckParameterAdapterIPOptionsRange(ref options);
                if (hr != AgentReturn.OK)
                {
                    return hr;
                }
                hr = this.CheckPrio(ref prio);
                if (hr != AgentReturn.OK)
                {
                    return hr;
                }
                #endregion
            }

            #region start the thread
            if (hr != AgentReturn.OK)
            {
                return hr;
            }

            /** we do threads here, not to block the other plugins. **/
            System.Threading.Thread workerThread = new System.Threading.Thread(
                                                      delegate()
                                                      {
                                                          #region init
                                                          if (isBlocking && worker.m_memberEnableCallback)
                                                          {
                                                              IAgentArpCallback cb = this.callbackAgent.GetCallbackInstance();
                                                              cb.Arp_SendScanStart();
                                                          }
                                                          #endregion

                                                          #region main actions

                                                          // The preferred addresses are scanned first as a
                                                          // list, and the list that pass returns goes to the
                                                          // range scan, so both passes run back to back on one
                                                          // thread with the same prio and options.
                                                          List<IPAddress> reducedPreferredList = worker.DoScanWorkIPList(prio, options, preferredAddresses, PreferArpTableEntries);
                                                          worker.DoScanWork(prio, options, reducedPreferredList, PreferArpTableEntries);

                                                          #endregion

                                                          #region last actions
                                                          this.callbackAgent.SetState(AgentState.Stopping);
                                                          if (isBlocking && worker.m_memberEnableCallback)
                                                          {
                                                              IAgentArpCallback cb = this.callbackAgent.GetCallbackInstance();
                                                              cb.Arp_SendScanStop(worker.m_agentReturnGlobal.ToFendavelAgentReturn(),
                                                                                  worker.WorkerStatusProp,
                                                                                  worker.GetProgressLabelIPList(),
                                                                                  worker.GetTotalCount());
                                                          }

                                                          this.callbackAgent.SetState(AgentState.Completed);
                                                          
                                                          #endregion

                                                      });
            /* Important to set this.
             * The system would otherwise wait until
             * thread has ended. */
            workerThread.Name = "ARP-Worker IP-Range + List";
            workerThread.IsBackground = true;
            scanThread = workerThread;
            workerThread.Start();
            return AgentReturn.OK;
            #endregion
        }
        /// <summary>
        /// Custom command to scan an IP range.
        /// For detail information see documentation.
        /// </summary>
        /// <param name="prio"></param>
        /// <param name="options"></param>
        /// <param name="prefereArpTableEntries"></param>
        /// <returns></returns>
        public AgentReturn ScanIPRange(AgentPrio prio, SingleAdapterIPOptionsRange options, bool prefereArpTableEntries)
        {
            AgentReturn hr = AgentReturn.FALSE;
            lock (worker)
            {
                hr = this.callbackAgent.CheckStartXXX();
                if (hr != AgentReturn.OK)
                {
                    return hr;
                }

                hr = this.CheckParameterAdapterIPOptionsRange(ref options);
                if (hr != AgentReturn.OK)
                {
                    return hr;
                }
                hr = this.CheckPrio(ref prio);
                if (hr != AgentReturn.OK)
                {
                    return hr;
                }
            }

            #region start the thread
            if (hr != AgentReturn.OK)
            {
                return hr;
            }

            /** we do threads here, not to block the other plugins. **/
            System.Threading.Thread workerThread = new System.Threading.Thread(
                                                      delegate()
                                                      {
                                                          #region init
                                                          if (isBlocking && worker.m_memberEnableCallback)
                                                          {
                                                              IAgentArpCallback cb = this.callbackAgent.GetCallbackInstance();
                                                              cb.Arp_SendScanStart();
                                                          }
                                                          #endregion

                                                          #region main actions
                                                          // A single range pass; prefereArpTableEntries is
                                                          // passed to the worker unchanged.
                                                          worker.DoScanWork(prio, options, prefereArpTableEntries);
                                                          #endregion                      

                                                          #region last actions
                                                          // Same ending as the other scan commands: Stopping,
                                                          // an optional stop report, then Completed.
                                                          this.callbackAgent.SetState(AgentState.Stopping);
                                                          if (isBlocking && worker.m_memberEnableCallback)
                                                          {
                                                              IAgentArpCallback cb = this.callbackAgent.GetCallbackInstance();
                                                              cb.Arp_SendScanStop(worker.m_agentReturnGlobal.ToFendavelAgentReturn(),
                                                                                  worker.WorkerStatusProp,
                                                                                  worker.GetProgressLabelIPList(),
                                                                                  worker.GetTotalCount());
                                                          }

                                                          this.callbackAgent.SetState(AgentState.Completed);
                                                          
                                                        #endregion                              
                                                      });
            /* Important to set this.
             * The system would otherwise wait until
             * thread has ended. */
            workerThread.Name = "ARP-Worker IP-Range";
            workerThread.IsBackground = true;
            scanThread = workerThread;
            workerThread.Start();
            return AgentReturn.OK;
            #endregion
        }

        public void SetEnableCallback(CallbackFlag flag)
        {
            worker.SetEnableCallback(flag);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public ArpTableRow[] GetArpTableList()
        {
            /** beacause we do not have to take care of NoArpTableData
            * errors - this is the scan in itself - we do not have to
            * take care about the access to the arp table here
            * in a state safed mode.
            */
            return IpHlpNative.GetArpTableList();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn Init()
        {
            // initialized is cleared before the worker re-initializes, so until it is set again
            // ChangePrio ignores requests and SetState forwards every change straight to the host.
            this.initialized = false;
            return worker.Init();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn Abort()
        {
            // Abort, Pause and Resume go straight to the worker, without the lock that the scan
            // commands take on it.
            return worker.Abort();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn Pause()
        {
            return worker.Pause();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn Resume()
        {
            return worker.Resume();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn Cleanup()
        {
            return worker.Cleanup();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="prio"></param>
        public void ChangePrio(AgentPrio prio)
        {
            // A priority change takes effect only while the agent is initialized and a scan runs;
            // otherwise the request is dropped and nothing reports it.
            if (this.initialized == true)
            {
                if (this.scanRunning)
                {
                    worker.SetPrio(prio);
                }
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="label"></param>
        /// <returns></returns>
        public Footprint GetFootprintTable(int label)
        {
            return worker.GetFootprintTable(label);
        }
        /// <summary>
        /// This function returns 7 on failure.
        /// </summary>
        /// <returns></returns>
        public StateChange GetState()
        {
            // State is read from the host-side agent, not from the worker.
            return this.callbackAgent.GetState();
        }
        /// <summary>
        /// This function returns 7 on failure.
        /// </summary>
        /// <returns></returns>
        public PrioChange GetPrio()
        {
            return this.callbackAgent.GetPrio();
        }
        public void EnableTracing()
        {
            return;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetAbortTimeout()
        {
            return this.callbackAgent.GetAbortTimeout();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetSessionID()
        {
            return this.callbackAgent.GetSessionID();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetShortSessionID()
        {
            return this.callbackAgent.GetShortSessionID();
        }
        /// <summary>
        /// This function returns 7 on failure.
        /// </summary>
        /// <returns></returns>
        public StateChange GetAlive(bool WithCallback)
        {
            // Unlike GetState, alive status comes from the worker rather than from the host-side
            // agent.
            return worker.GetAlive(WithCallback);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newState"></param>
        /// <returns></returns>
        public bool SetState(AgentState newState)
        {
            // Filters state changes, most of which come from the worker. While the agent is
            // initialized and idle, some changes are absorbed or turned into a worker
            // re-initialization; while a scan runs, only Working is absorbed; before
            // initialization every change goes straight to the host.
            if (this.initialized)
            {
                if (!this.scanRunning)
                {
                    if (AgentState.Initialized == newState)
                    {
                        // After a Stopped request, Initialized is passed to the host instead of
                        // restarting the worker.
                        if (this.stopRequested)
                        {
                            return this.callbackAgent.SetState(newState);
                        }
                        else if (this.isBlocking)
                        {
                            /* restore options */
                            this.adapterOptions.BlockedIPs = this.blockedIps;
                            // In blocking mode the flags are cleared and the worker is
                            // re-initialized in blocking mode; initialized is left false, so later
                            // changes go straight to the host, and the host is not told about
                            // Initialized here.
                            this.scanRunning = false;
                            this.isBlocking = false;
                            this.initialized = false;
                            /* reinit again */
                            this.worker.Init(prio, adapterOptions, true);
                        }
                        else
                        {
                            // In non-blocking mode scanRunning is set, so later changes take the
                            // running branch, and the worker is re-initialized with the stored
                            // options.
                            this.adapterOptions.BlockedIPs = this.blockedIps;
                            this.scanRunning = true;
                            this.worker.Init(prio, adapterOptions, false);
                        }
                        return true;
                    }
                    else if (newState == AgentState.Uninitialized)
                    {
                        // A move to Uninitialized drops the stored options, blocked addresses and
                        // priority before the change is forwarded.
                        this.adapterOptions = null;
                        this.blockedIps = null;
                        this.prio = null;
                        return this.callbackAgent.SetState(newState);
                    }
                    else if (AgentState.Stopping == newState)
                    {
                        return this.callbackAgent.SetState(newState);
                    }
                    else if (AgentState.Working == newState)
                    {
                        return this.callbackAgent.SetState(newState);
                    }
                    else if (AgentState.Stopped == newState)
                    {
                        // Stopped is not forwarded; it only sets stopRequested, so the next
                        // Initialized goes to the host.
                        this.stopRequested = true;
                        return true;
                    }
                    else
                    {
                        // Any other state is accepted without being forwarded.
                        return true;
                    }
                }
                else
                {
                    // While a scan runs, Working is absorbed: callbacks are enabled and
                    // prioCompleted is set, which from then on suppresses SetPrioSuccess and
                    // SetPrioFailed. All other states are forwarded.
                    if (AgentState.Working == newState)
                    {
                        this.EnableCallback();
                        this.prioCompleted = true;
                        return true;
                    }
                    return this.callbackAgent.SetState(newState);
                }
            }
            else
            {
                return this.callbackAgent.SetState(newState);
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="Error"></param>
        public void SetLastError(int Error)
        {
            this.callbackAgent.SetLastError(Error);
            return;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="i"></param>
        public void SetCapabilities(CapabilitiesFlags i)
        {
            this.callbackAgent.SetCapabilities(i);
            return;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="iMillisec"></param>
        public void SetAbortTimeout(int iMillisec)
        {
            this.callbackAgent.SetAbortTimeout(iMillisec);
            return;
        }
        /// <summary>
        /// This function is called in DoScanWorkIPList to set the requested prio
        /// to the correct prio.
        /// </summary>
        /// <param name="newPrio"></param>
        public void SetPrioSuccess(AgentPrio newPrio)
        {
            // Once a Working change during a scan has set prioCompleted, priority results are no
            // longer passed to the host.
            if (this.prioCompleted == true)
            {
                return;
            }

            this.callbackAgent.SetPrioSuccess(newPrio);
            return;
        }
        /// <summary>
        /// This function is called in DoScanWorkIPList to set the requested prio
        /// to the correct prio.
        /// </summary>
        public void SetPrioFailed()
        {
            // Suppressed under the same condition as SetPrioSuccess.
            if (this.prioCompleted == true)
            {
                return;
            }
            this.callbackAgent.SetPrioFailed();
            return;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn CheckInit()
        {
            return this.callbackAgent.CheckInit();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn CheckCleanup()
        {
            return this.callbackAgent.CheckCleanup();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn CheckPause()
        {
            return this.callbackAgent.CheckPause();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn CheckResume()
        {
            return this.callbackAgent.CheckResume();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn CheckAbort()
        {
            return this.callbackAgent.CheckAbort();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public AgentReturn CheckStartXXX()
        {
            return this.callbackAgent.CheckStartXXX();
        }

        public IAgentArpCallback GetCallbackInstance()
        {
            // After Dispose this logs and returns null instead of calling callbackAgent, which
            // Dispose sets to null; the field is read once, so a Dispose on another thread can't
            // null it between the check and the call. Callers must handle the null.
            IAgentBaseMainProtected<IAgentArpCallback> agent = this.callbackAgent;
            if (this.disposed || agent == null)
            {
                PrintErrorMsg("GetCallbackInstance called on a disposed agent.");
                return null;
            }
            return agent.GetCallbackInstance();
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            // The flag is set first, so a later GetCallbackInstance returns null. A running scan
            // is aborted and its thread ends, with its stop reports, before the worker and the
            // references below are released.
            this.disposed = true;
            if (scanThread != null && scanThread.IsAlive)
            {
                worker.Abort();
                scanThread.Join();
            }

            if (worker != null)
            {
                // Disposing the worker releases its log timer and its wait event.
                worker.Dispose();
            }
            adapterOptions = null;
            blockedIps = null;
            callbackAgent = null;
        }
        #endregion
    }
}
