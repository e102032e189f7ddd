/*
 * The scan passes of the ARP scan worker. Each scan command opens a job with a new footprint label;
 * a pass sends its prio and Working, then probes its addresses one by one: the ARP entry of the
 * address is deleted, one echo request makes the system resolve it, and a complete entry in the
 * ARP table afterwards is a hit. Between probes the pass pauses as the prio's pace says and obeys
 * the pause and abort requests. It ends with its state set, without a report, to Completed,
 * Stopped or Error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Arp;
using MInfraIS2Agents.ARPLib;

namespace ArpAgents
{
    sealed partial class ArpScanWorker
    {
        #region members

        /// <summary>
        /// The pace of each prio level, from the lowest (0) to the highest.
        /// </summary>
        private static readonly ScanSettings[] s_paces = new ScanSettings[]
        {
            new ScanSettings(2000, 1500, 1),
            new ScanSettings(1000, 700, 1),
            new ScanSettings(400, 250, 1),
            new ScanSettings(100, 50, 1),
            new ScanSettings(0, 0, 1)
        };
        /// <summary>
        /// How long one echo request waits for its answer.
        /// </summary>
        private const int PING_TIMEOUT = 300;

        internal volatile bool m_memberEnableCallback;
        internal volatile bool m_memberEnableGetAlive;
        /// <summary>
        /// The worst result of the current scan command.
        /// </summary>
        internal volatile ScanErrorStatus m_agentReturnGlobal;
        private volatile ScanSettings m_pace;
        private volatile bool m_abortRequested;
        private volatile bool m_pauseRequested;
        /// <summary>
        /// The label of the last scan command and the hits of every label.
        /// </summary>
        private int m_label;
        private Dictionary<int, List<ArpScanJob>> m_footprints = new Dictionary<int, List<ArpScanJob>>();

        #endregion

        #region scan commands

        /// <summary>
        /// Probes the listed addresses in their order.
        /// </summary>
        internal void DoScanWorkIPList(AgentPrio prio, SingleAdapterIPOptionsIPList options)
        {
            BeginJob();
            RunPass(prio, options.AdapterIp, options.Subnetmask, options.AlgoInfoListIps, null, true);
        }

        /// <summary>
        /// First pass of a range scan with preferred addresses: probes those that lie in the range
        /// and returns them, so that the range pass leaves them out.
        /// </summary>
        internal List<IPAddress> DoScanWorkIPList(AgentPrio prio, SingleAdapterIPOptionsRange options, List<IPAddress> preferred, bool preferArpTableEntries)
        {
            BeginJob();
            List<IPAddress> range = GetRangeAddresses(options, null);
            List<IPAddress> inRange = new List<IPAddress>();
            foreach (IPAddress address in preferred ?? new List<IPAddress>())
            {
                if (range.Contains(address) && !inRange.Contains(address))
                {
                    inRange.Add(address);
                }
            }
            RunPass(prio, options.AdapterIp, options.Subnetmask,
                    OrderAddresses(inRange, preferArpTableEntries), options.BlockedIPs, false);
            return inRange;
        }

        /// <summary>
        /// Walks the whole range.
        /// </summary>
        internal void DoScanWork(AgentPrio prio, SingleAdapterIPOptionsRange options, bool preferArpTableEntries)
        {
            BeginJob();
            DoScanWork(prio, options, null, preferArpTableEntries);
        }

        /// <summary>
        /// Walks the range without the given addresses, as the last pass of the current job.
        /// </summary>
        internal void DoScanWork(AgentPrio prio, SingleAdapterIPOptionsRange options, List<IPAddress> leaveOut, bool preferArpTableEntries)
        {
            RunPass(prio, options.AdapterIp, options.Subnetmask,
                    OrderAddresses(GetRangeAddresses(options, leaveOut), preferArpTableEntries),
                    options.BlockedIPs, true);
        }

        internal int GetProgressLabelIPList()
        {
            return m_label;
        }

        /// <summary>
        /// How many addresses the last scan command probed.
        /// </summary>
        internal int GetTotalCount()
        {
            lock (m_lockThis)
            {
                return m_allArpEntries == null ? 0 : m_allArpEntries.Count;
            }
        }

        /// <summary>
        /// The hits of the scan command with this label; an unknown label gives an empty footprint.
        /// </summary>
        internal Footprint GetFootprintTable(int label)
        {
            List<IPMACEntry> entries = new List<IPMACEntry>();
            lock (m_lockThis)
            {
                List<ArpScanJob> hits;
                if (m_footprints.TryGetValue(label, out hits))
                {
                    foreach (ArpScanJob job in hits)
                    {
                        entries.Add(job.Result);
                    }
                }
            }
            return new Footprint(label, entries);
        }

        /// <summary>
        /// The pace of a prio; null when the worker has none for it.
        /// </summary>
        internal static ScanSettings GetPace(AgentPrio prio)
        {
            if (prio == null || prio.Level < 0 || prio.Level >= s_paces.Length)
            {
                return null;
            }
            return s_paces[prio.Level];
        }

        internal static bool IsLocalAddress(IPAddress address)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation info in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.Equals(address))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region passes and probes

        /// <summary>
        /// Opens a scan command: a new footprint label, empty entry lists and a clean result.
        /// </summary>
        private void BeginJob()
        {
            lock (m_lockThis)
            {
                m_label++;
                m_allArpEntries = new List<ArpScanJob>();
                m_affectedArpEntries = new List<ArpScanJob>();
                m_footprints[m_label] = m_affectedArpEntries;
                m_agentReturnGlobal = ScanErrorStatus.None;
            }
        }

        /// <summary>
        /// The addresses from the first to the last address of the range, without leaveOut.
        /// </summary>
        private static List<IPAddress> GetRangeAddresses(SingleAdapterIPOptionsRange options, List<IPAddress> leaveOut)
        {
            HelperIPSubnet range = new HelperIPSubnet(options.AdapterIp, options.Subnetmask);
            range.IterateSetLowestIP(options.FirstIp);
            range.IterateSetHighestIP(options.LastIp);
            range.IterateSetStartIP(options.FirstIp);
            int count = range.IterateGetIpCount();

            List<IPAddress> addresses = new List<IPAddress>();
            IPAddress address = range.IterateCurrent();
            for (int i = 0; i < count; i++)
            {
                if (leaveOut == null || !leaveOut.Contains(address))
                {
                    addresses.Add(address);
                }
                address = range.IterateNext();
            }
            return addresses;
        }

        /// <summary>
        /// With preferArpTableEntries the addresses that the ARP table already holds come first.
        /// </summary>
        private static List<IPAddress> OrderAddresses(List<IPAddress> addresses, bool preferArpTableEntries)
        {
            if (!preferArpTableEntries)
            {
                return addresses;
            }
            List<IPAddress> known = new List<IPAddress>();
            foreach (ArpTableRow row in IpHlpNative.GetArpTableList())
            {
                if (row.EntryType != 2)
                {
                    known.Add(row.Address);
                }
            }
            List<IPAddress> ordered = addresses.FindAll(known.Contains);
            ordered.AddRange(addresses.FindAll(delegate(IPAddress a) { return !known.Contains(a); }));
            return ordered;
        }

        /// <summary>
        /// Probes the addresses that lie in the adapter's subnet and are not blocked. The last
        /// pass of a job also drops the job's pause and abort requests.
        /// </summary>
        private void RunPass(AgentPrio prio, IPAddress adapterIp, IPAddress subnetmask, List<IPAddress> addresses, IPAddress[] blocked, bool lastPass)
        {
            m_pace = GetPace(prio);
            if (m_ifAgentBase != null)
            {
                m_ifAgentBase.SetPrioSuccess(prio);
            }
            SetAgentState(AgentState.Working, true);

            if (!IsLocalAddress(adapterIp))
            {
                m_agentReturnGlobal = ScanErrorStatus.Fatal;
                Log("error: " + adapterIp + " is no address of this machine");
            }
            else
            {
                HelperIPSubnet subnet = new HelperIPSubnet(adapterIp, subnetmask);
                foreach (IPAddress address in addresses)
                {
                    if (!WaitWhilePaused())
                    {
                        break;
                    }
                    if (subnet.IsInRange(address) &&
                        (blocked == null || Array.IndexOf(blocked, address) < 0))
                    {
                        Probe(address);
                    }
                }
            }

            if (m_agentReturnGlobal == ScanErrorStatus.Fatal)
            {
                SetAgentState(AgentState.Error, false);
            }
            else
            {
                SetAgentState(m_abortRequested ? AgentState.Stopped : AgentState.Completed, false);
            }
            if (lastPass)
            {
                m_abortRequested = false;
                m_pauseRequested = false;
            }
        }

        /// <summary>
        /// Waits while a pause is requested; false when the pass is to end.
        /// </summary>
        private bool WaitWhilePaused()
        {
            while (m_pauseRequested && !m_abortRequested)
            {
                DoneEvent.WaitOne();
            }
            return !m_abortRequested;
        }

        private void Probe(IPAddress address)
        {
            ArpScanJob job = new ArpScanJob(address, null);
            try
            {
                if (m_writeToArpTableIn)
                {
                    IpHlpNative.DeleteArpEntry(address);
                }
                using (Ping ping = new Ping())
                {
                    ping.Send(address, PING_TIMEOUT);
                }
                foreach (ArpTableRow row in IpHlpNative.GetArpTableList())
                {
                    if (row.Address.Equals(address) && row.EntryType == 3 &&
                        row.Mac.GetAddressBytes().Length > 0)
                    {
                        job = new ArpScanJob(address, new IPMACEntry(address, row.Mac));
                    }
                }
            }
            catch (Exception e)
            {
                if (m_agentReturnGlobal == ScanErrorStatus.None)
                {
                    m_agentReturnGlobal = ScanErrorStatus.Recoverable;
                }
                Log("error: probe of " + address + " failed: " + e.Message);
            }

            lock (m_lockThis)
            {
                m_allArpEntries.Add(job);
                if (job.Result != null)
                {
                    m_affectedArpEntries.Add(job);
                }
            }
            if (job.Result != null)
            {
                Log("hit " + address + " " + job.Result.Mac);
            }
            ScanSettings pace = m_pace;
            Thread.Sleep(job.Result != null ? pace.SleepAfterHit : pace.SleepAfterMiss);
        }

        #endregion
    }
}
