/*
 * STAND-IN for the host framework's Fendavel.MInfraIS2.Arp namespace, which is not part of this
 * project: the ARP agent's command interface and the data it takes and gives.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Fendavel.MInfraIS2.Arp
{
    public interface IAgentArp
    {
        AgentReturn ScanIPList(AgentPrio prio, SingleAdapterIPOptionsIPList options);
        AgentReturn ScanIPRange(AgentPrio prio, SingleAdapterIPOptionsRange options, bool prefereArpTableEntries);
        AgentReturn ScanIPRange4List(AgentPrio prio, SingleAdapterIPOptionsRange options, List<IPAddress> preferredAddresses, bool PreferArpTableEntries);
        ArpTableRow[] GetArpTableList();
        void SetEnableCallback(CallbackFlag flag);
        AgentReturn Init();
        AgentReturn Abort();
        AgentReturn Pause();
        AgentReturn Resume();
        AgentReturn Cleanup();
        void ChangePrio(AgentPrio prio);
        Footprint GetFootprintTable(int label);
        StateChange GetState();
        PrioChange GetPrio();
        StateChange GetAlive(bool WithCallback);
        int GetAbortTimeout();
        string GetSessionID();
        string GetShortSessionID();
    }

    public class SingleAdapterIPOptionsIPList
    {
        public IPAddress AdapterIp { get; set; }
        public IPAddress Subnetmask { get; set; }
        public List<IPAddress> AlgoInfoListIps { get; set; }
    }

    public class SingleAdapterIPOptionsRange
    {
        public IPAddress AdapterIp { get; set; }
        public IPAddress Subnetmask { get; set; }
        public IPAddress FirstIp { get; set; }
        public IPAddress LastIp { get; set; }
        public IPAddress[] BlockedIPs { get; set; }
    }

    public sealed class IPMACEntry
    {
        public IPMACEntry(IPAddress address, PhysicalAddress mac)
        {
            Address = address;
            Mac = mac;
        }
        public IPAddress Address { get; private set; }
        public PhysicalAddress Mac { get; private set; }
    }

    public sealed class ArpTableRow
    {
        public ArpTableRow(int interfaceIndex, IPAddress address, PhysicalAddress mac, int entryType)
        {
            InterfaceIndex = interfaceIndex;
            Address = address;
            Mac = mac;
            EntryType = entryType;
        }
        public int InterfaceIndex { get; private set; }
        public IPAddress Address { get; private set; }
        public PhysicalAddress Mac { get; private set; }
        /// <summary>2 incomplete, 3 complete, 4 permanent.</summary>
        public int EntryType { get; private set; }
    }
}
