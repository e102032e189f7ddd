/*
 * Example host: loads the ARP agent on the plain host of stubs/ and runs the commands typed on
 * standard input, printing each answer and every report the agent sends.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ArpAgents;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Arp;

namespace ExampleHost
{
    /// <summary>
    /// Given to the host when it is built; writes each report it receives to standard output.
    /// </summary>
    sealed class PrintingCallback : IAgentArpCallback
    {
        public void Arp_SendScanStart()
        {
            Console.WriteLine("report: scan start");
        }

        public void Arp_SendScanStop(AgentReturn result, AgentState state, int label, int total)
        {
            Console.WriteLine("report: scan stop result={0} state={1} label={2} total={3}", result, state, label, total);
        }

        /// <summary>
        /// The text may hold several lines, each ended by Environment.NewLine as the worker's log
        /// writes them; splitting on '\n' and trimming each line's end removes a trailing '\r', and
        /// RemoveEmptyEntries drops the empty piece after the last line end.
        /// </summary>
        public void SignalDebugOut(string text)
        {
            foreach (string line in text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Console.WriteLine("debug: " + line.TrimEnd());
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// Empty pieces are skipped, so "a,,b" gives two addresses and "" gives an empty list; a
        /// piece that is no address makes IPAddress.Parse throw, which Main reports as bad
        /// arguments.
        /// </summary>
        static List<IPAddress> ParseList(string text)
        {
            List<IPAddress> list = new List<IPAddress>();
            foreach (string part in text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                list.Add(IPAddress.Parse(part));
            }
            return list;
        }

        static SingleAdapterIPOptionsRange ParseRange(string[] a, out bool prefer)
        {
            SingleAdapterIPOptionsRange options = new SingleAdapterIPOptionsRange();
            options.AdapterIp = IPAddress.Parse(a[1]);
            options.Subnetmask = a.Length > 2 ? IPAddress.Parse(a[2]) : null;
            prefer = false;
            for (int i = 3; i < a.Length; i++)
            {
                if (a[i] == "prefer")
                    prefer = true;
                else if (a[i].StartsWith("blocked="))
                    options.BlockedIPs = ParseList(a[i].Substring(8)).ToArray();
                else if (i == 3)
                    options.FirstIp = IPAddress.Parse(a[i]);
                else if (i == 4)
                    options.LastIp = IPAddress.Parse(a[i]);
            }
            return options;
        }

        /// <summary>
        /// The prio is passed by ref so that a "prio" command sets the prio used by the scan
        /// commands of later lines. A missing word makes an index throw; Main catches that.
        /// </summary>
        static AgentReturn Run(string[] a, IAgentArp agent, ref AgentPrio prio)
        {
            bool prefer;
            switch (a[0])
            {
                case "init": return agent.Init();
                case "pause": return agent.Pause();
                case "resume": return agent.Resume();
                case "abort": return agent.Abort();
                case "cleanup": return agent.Cleanup();
                case "callbacks":
                    // Any word other than "on" switches callbacks off.
                    agent.SetEnableCallback(a[1] == "on" ? CallbackFlag.Enabled : CallbackFlag.Disabled);
                    return AgentReturn.OK;
                case "prio":
                    // Later scans use this prio whatever ChangePrio does with it; the command
                    // itself answers OK.
                    prio = new AgentPrio(int.Parse(a[1]));
                    agent.ChangePrio(prio);
                    return AgentReturn.OK;
                case "list":
                    SingleAdapterIPOptionsIPList list = new SingleAdapterIPOptionsIPList();
                    list.AdapterIp = IPAddress.Parse(a[1]);
                    list.Subnetmask = a.Length > 2 ? IPAddress.Parse(a[2]) : null;
                    list.AlgoInfoListIps = ParseList(a.Length > 3 ? string.Join(",", a, 3, a.Length - 3) : "");
                    return agent.ScanIPList(prio, list);
                case "range":
                    SingleAdapterIPOptionsRange range = ParseRange(a, out prefer);
                    return agent.ScanIPRange(prio, range, prefer);
                case "range4list":
                    SingleAdapterIPOptionsRange range4 = ParseRange(a, out prefer);
                    // The preferred list is read from a[5], so the first and last address must be
                    // given at indices 3 and 4. ParseRange ignores a[5] unless it is "prefer" or
                    // starts with "blocked=".
                    return agent.ScanIPRange4List(prio, range4, ParseList(a[5]), prefer);
                case "table":
                    foreach (ArpTableRow row in agent.GetArpTableList())
                        Console.WriteLine("{0,-16} {1,-18} if={2} type={3}", row.Address, row.Mac, row.InterfaceIndex, row.EntryType);
                    return AgentReturn.OK;
                case "footprint":
                    Footprint footprint = agent.GetFootprintTable(int.Parse(a[1]));
                    Console.WriteLine("footprint {0}: {1} entries", footprint.Label, footprint.Entries.Count);
                    foreach (IPMACEntry entry in footprint.Entries)
                        Console.WriteLine("{0,-16} {1}", entry.Address, entry.Mac);
                    return AgentReturn.OK;
                case "alive":
                    Console.WriteLine("alive: " + agent.GetAlive(true).State);
                    return AgentReturn.OK;
                case "state":
                    Console.WriteLine("state={0} prio={1} aborttimeout={2} session={3} short={4}",
                                      agent.GetState().State, agent.GetPrio().Prio, agent.GetAbortTimeout(),
                                      agent.GetSessionID(), agent.GetShortSessionID());
                    return AgentReturn.OK;
                default:
                    Console.WriteLine("unknown command: " + a[0]);
                    // FALSE is printed by Main like any other answer.
                    return AgentReturn.FALSE;
            }
        }

        /// <summary>
        /// Lines are read until end of input or "quit"; words are split on spaces and tabs, and
        /// blank lines are skipped.
        /// </summary>
        static void Main()
        {
            PlainAgentHost host = new PlainAgentHost(new PrintingCallback());
            IAgentArp agent = ArpAgentFactory.Create(host);
            // Stays null, and is passed as null to scans, until a "prio" command sets it.
            AgentPrio prio = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] a = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0)
                    continue;
                if (a[0] == "quit")
                    break;
                // This is read before Run, since after a granted scan the host already holds
                // Working.
                AgentState before = host.GetState().State;
                try
                {
                    AgentReturn hr = Run(a, agent, ref prio);
                    // The host records Working when it grants a scan from an idle state; a scan
                    // command that then fails leaves the host as it was.
                    bool scan = a[0] == "list" || a[0] == "range" || a[0] == "range4list";
                    // For example, a failing "range" run while the state is Completed puts
                    // Completed back.
                    bool idle = before != AgentState.Working && before != AgentState.Paused &&
                                before != AgentState.Pausing && before != AgentState.Stopping;
                    if (scan && idle && hr != AgentReturn.OK)
                        host.SetState(before);
                    Console.WriteLine("{0}: {1}", a[0], hr);
                }
                catch (Exception e)
                {
                    // After this message the loop goes on with the next line.
                    Console.WriteLine("{0}: bad arguments ({1})", a[0], e.Message);
                }
            }
        }
    }
}
