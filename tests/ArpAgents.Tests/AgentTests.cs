/*
 * Tests of the ARP agent through its start, on the plain host of stubs/. They run inside the test
 * network of tests/testnet.sh: this machine is 10.231.0.1/24, the peer answers as .2 and .3.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using ArpAgents;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Arp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArpAgents.Tests
{
    /// <summary>
    /// Records the agent's reports for the asserts: Stopped lets a test block until
    /// Arp_SendScanStop has run, and Debug collects each SignalDebugOut text in arrival order.
    /// </summary>
    sealed class RecordingCallback : IAgentArpCallback
    {
        public int Starts;
        public AgentReturn StopResult;
        public AgentState StopState;
        public int StopLabel, StopTotal;
        public string Debug = "";
        public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

        public void Arp_SendScanStart() { Starts++; }

        public void Arp_SendScanStop(AgentReturn result, AgentState state, int label, int total)
        {
            StopResult = result;
            StopState = state;
            StopLabel = label;
            StopTotal = total;
            Stopped.Set();
        }

        /// <summary>
        /// Appends under the instance's lock, the same lock the debug test takes when it clears
        /// Debug, so a clear never lands in the middle of an append.
        /// </summary>
        public void SignalDebugOut(string text) { lock (this) Debug += text; }
    }

    public class AgentTests
    {
        static readonly IPAddress Adapter = IPAddress.Parse("10.231.0.1");
        static readonly IPAddress Mask = IPAddress.Parse("255.255.255.0");
        /// <summary>
        /// The pause, abort and priority tests run at Slow (level 0, which AgentPrio's comment
        /// calls the lowest) so that a first hit can be caught before the next probe; the list and
        /// range tests run at Fast.
        /// </summary>
        static readonly AgentPrio Fast = new AgentPrio(4), Slow = new AgentPrio(0);

        /// <summary>
        /// xUnit builds a new AgentTests for each test, so each test has its own callback, host and
        /// agent, and the tests read that agent's first scan under label 1.
        /// </summary>
        readonly RecordingCallback cb = new RecordingCallback();
        readonly PlainAgentHost host;
        readonly IAgentArp agent;

        public AgentTests()
        {
            host = new PlainAgentHost(cb);
            agent = ArpAgentFactory.Create(host);
        }

        static IPAddress Ip(int last) { return IPAddress.Parse("10.231.0." + last); }

        static SingleAdapterIPOptionsRange Range(int first, int last, params int[] blocked)
        {
            SingleAdapterIPOptionsRange options = new SingleAdapterIPOptionsRange();
            options.AdapterIp = Adapter;
            options.Subnetmask = Mask;
            options.FirstIp = Ip(first);
            options.LastIp = Ip(last);
            options.BlockedIPs = Array.ConvertAll(blocked, Ip);
            return options;
        }

        static SingleAdapterIPOptionsIPList List(IPAddress adapter, params int[] addresses)
        {
            SingleAdapterIPOptionsIPList options = new SingleAdapterIPOptionsIPList();
            options.AdapterIp = adapter;
            options.Subnetmask = Mask;
            options.AlgoInfoListIps = new List<IPAddress>(Array.ConvertAll(addresses, Ip));
            return options;
        }

        void WaitStop()
        {
            // Fails the test when no stop report arrives within 20 s; the short sleep after it
            // leaves time before the asserts read the agent's state and footprints.
            Assert.True(cb.Stopped.Wait(20000), "no stop report");
            Thread.Sleep(100);
        }

        List<string> Hits(int label)
        {
            // Lists the answering addresses of one scan label as strings, in the order the
            // footprint holds them, which the ordered Equal asserts compare against.
            return agent.GetFootprintTable(label).Entries.ConvertAll(e => e.Address.ToString());
        }

        void WaitHits(int count)
        {
            // Polls label 1 up to 100 times at 50 ms, about 5 s, then asserts the exact count, so
            // it also fails when more hits than expected have arrived.
            for (int i = 0; i < 100 && Hits(1).Count < count; i++)
                Thread.Sleep(50);
            Assert.Equal(count, Hits(1).Count);
        }

        AgentState State { get { return agent.GetState().State; } }

        [Fact]
        public void GetArpTableListShowsResolvedNeighbour()
        {
            // The ping gets .2 resolved before the table is read; its reply is not checked. Then 3
            // is the complete type named on ArpTableRow.EntryType, and 6 bytes is an Ethernet MAC.
            new Ping().Send(Ip(2), 1000);
            ArpTableRow row = Array.Find(agent.GetArpTableList(), r => r.Address.Equals(Ip(2)));
            Assert.NotNull(row);
            Assert.Equal(3, row.EntryType);
            Assert.Equal(6, row.Mac.GetAddressBytes().Length);
        }

        [Fact]
        public void ScanIPListFindsTheNeighboursThatAnswer()
        {
            // .9 is listed but no one answers it, so the total of 3 counts every listed address
            // while only .2 and .3 become hits.
            Assert.Equal(AgentReturn.OK, agent.ScanIPList(Fast, List(Adapter, 2, 3, 9)));
            WaitStop();
            Assert.Equal(1, cb.Starts);
            Assert.Equal(AgentReturn.OK, cb.StopResult);
            Assert.Equal(AgentState.Completed, cb.StopState);
            Assert.Equal(3, cb.StopTotal);
            Footprint footprint = agent.GetFootprintTable(cb.StopLabel);
            Assert.Equal(new[] { "10.231.0.2", "10.231.0.3" }, Hits(cb.StopLabel));
            // Both hits carry the same MAC because one peer answers for .2 and .3.
            Assert.Equal(footprint.Entries[0].Mac, footprint.Entries[1].Mac);
            Assert.Equal(AgentState.Completed, State);
        }

        [Fact]
        public void ScanIPRangeSkipsBlockedAddresses()
        {
            // Range 1 to 10 with .3 blocked gives 10 less 1, the total of 9; .1 is this machine's
            // own address and .3 is blocked, so .2 is the only hit expected.
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Fast, Range(1, 10, 3), false));
            WaitStop();
            Assert.Equal(new[] { "10.231.0.2" }, Hits(cb.StopLabel));
            Assert.Equal(9, cb.StopTotal);
        }

        [Fact]
        public void ScanIPRange4ListProbesPreferredAddressesFirst()
        {
            List<IPAddress> preferred = new List<IPAddress> { Ip(3), Ip(99) };
            // .3 is expected ahead of .2 because preferred addresses go first; .99 lies outside 1
            // to 5, and the total of 5 is the range alone, so it is not counted.
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange4List(Fast, Range(1, 5), preferred, false));
            WaitStop();
            Assert.Equal(new[] { "10.231.0.3", "10.231.0.2" }, Hits(cb.StopLabel));
            Assert.Equal(5, cb.StopTotal);
        }

        [Fact]
        public void ScanWithForeignAdapterInListEndsFatal()
        {
            // The command itself is accepted and the failure only shows in the stop report:
            // API_E_FAILED is what ToFendavelAgentReturn gives for any status other than None and
            // Recoverable. A foreign adapter in a range scan is instead refused at once in the
            // next test.
            Assert.Equal(AgentReturn.OK, agent.ScanIPList(Fast, List(IPAddress.Parse("10.231.0.77"), 2)));
            WaitStop();
            Assert.Equal(AgentReturn.API_E_FAILED, cb.StopResult);
            Assert.Equal(AgentState.Error, cb.StopState);
            Assert.Empty(Hits(cb.StopLabel));
        }

        [Fact]
        public void BadParametersAreRefusedWithoutScan()
        {
            SingleAdapterIPOptionsIPList noMask = List(Adapter, 2);
            noMask.Subnetmask = null;
            SingleAdapterIPOptionsRange foreign = Range(1, 5);
            foreign.AdapterIp = IPAddress.Parse("10.231.0.77");
            SingleAdapterIPOptionsRange outside = Range(1, 5);
            outside.LastIp = IPAddress.Parse("10.231.1.5");

            // Each call is wrong in one way: an empty address list, a missing mask, an adapter
            // that is not this machine, a last address outside the adapter's /24, a first address
            // after the last, and priority level 9, above Fast's 4.
            Func<AgentReturn>[] scans =
            {
                () => agent.ScanIPList(Fast, List(Adapter)),
                () => agent.ScanIPList(Fast, noMask),
                () => agent.ScanIPRange(Fast, foreign, false),
                () => agent.ScanIPRange(Fast, outside, false),
                () => agent.ScanIPRange4List(Fast, Range(5, 1), new List<IPAddress>(), false),
                () => agent.ScanIPRange(new AgentPrio(9), Range(1, 5), false)
            };
            foreach (Func<AgentReturn> scan in scans)
            {
                // Without the reset, the host would still be Working after the first call, so
                // CheckStartXXX would answer FALSE and later calls would fail the assert for
                // another reason.
                Assert.Equal(AgentReturn.API_E_PARAMETER, scan());
                // The host granted the start; its caller sets it back, as the example host does.
                host.SetState(AgentState.Uninitialized);
            }
            // The wait gives a wrongly started scan time to report, so zero starts and no stop
            // report show that none ran.
            Thread.Sleep(300);
            Assert.Equal(0, cb.Starts);
            Assert.False(cb.Stopped.IsSet);
        }

        [Fact]
        public void MissingRangeBoundsBecomeTheSubnetHosts()
        {
            SingleAdapterIPOptionsRange options = Range(1, 1);
            options.FirstIp = null;
            options.LastIp = null;
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Fast, options, false));
            // The abort spares the test a scan of 254 addresses; the bounds are then read back
            // from the caller's own options object.
            Assert.Equal(AgentReturn.OK, agent.Abort());
            WaitStop();
            Assert.Equal(IPAddress.Parse("10.231.0.1"), options.FirstIp);
            Assert.Equal(IPAddress.Parse("10.231.0.254"), options.LastIp);
        }

        [Fact]
        public void InitMakesTheAgentInitialized()
        {
            // PlainAgentHost.CheckInit records no state, so the Initialized read back is not set
            // by that check.
            Assert.Equal(AgentReturn.OK, agent.Init());
            Assert.Equal(AgentState.Initialized, State);
        }

        [Fact]
        public void PauseHoldsTheProbesUntilResume()
        {
            // Range 2 to 3 at Slow: after the first hit, the pause has to come before .3 is
            // probed.
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Slow, Range(2, 3), false));
            WaitHits(1);
            Assert.Equal(AgentReturn.OK, agent.Pause());
            Assert.Equal(AgentState.Paused, State);
            // The 2.5 s is taken as longer than the slow gap between probes, so a second hit
            // during it would mean the pause did not hold the scan.
            Thread.Sleep(2500);
            Assert.Single(Hits(1));
            Assert.Equal(AgentReturn.OK, agent.Resume());
            WaitStop();
            Assert.Equal(2, Hits(1).Count);
        }

        [Fact]
        public void ChangePrioSpeedsUpTheRunningScan()
        {
            // Nine addresses at Slow; after the first hit, only a switch to Fast is expected to
            // bring the stop report within 8 s.
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Slow, Range(2, 10), false));
            WaitHits(1);
            agent.ChangePrio(Fast);
            Assert.True(cb.Stopped.Wait(8000), "the scan did not speed up");
        }

        [Fact]
        public void AbortEndsTheScanStopped()
        {
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Slow, Range(2, 10), false));
            WaitHits(1);
            // Expects the report state Stopped and .2 as the only hit, since the slow scan is
            // aborted before .3 answers.
            Assert.Equal(AgentReturn.OK, agent.Abort());
            WaitStop();
            Assert.Equal(AgentState.Stopped, cb.StopState);
            Assert.Equal(new[] { "10.231.0.2" }, Hits(1));
        }

        [Fact]
        public void CleanupDropsTheFootprints()
        {
            Assert.Equal(AgentReturn.OK, agent.ScanIPList(Fast, List(Adapter, 2)));
            WaitStop();
            Assert.Equal(AgentReturn.OK, agent.Cleanup());
            Assert.Equal(AgentState.Uninitialized, State);
            Assert.Empty(Hits(cb.StopLabel));
        }

        [Fact]
        public void AliveAnswersTheWorkerState()
        {
            // Before Init, the fresh agent reports Uninitialized; after Dispose it is expected to
            // answer Error without a callback.
            Assert.Equal(AgentState.Uninitialized, agent.GetAlive(true).State);
            Assert.Equal(AgentReturn.OK, agent.Init());
            Assert.Equal(AgentState.Initialized, agent.GetAlive(true).State);
            ((IDisposable)agent).Dispose();
            Assert.Equal(AgentState.Error, agent.GetAlive(false).State);
        }

        [Fact]
        public void DisposeEndsTheRunningScanFirst()
        {
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Slow, Range(2, 10), false));
            WaitHits(1);
            ((IDisposable)agent).Dispose();
            // Stopped is read without waiting, so the stop report must have been sent before
            // Dispose returned.
            Assert.True(cb.Stopped.IsSet);
            Assert.Equal(AgentState.Completed, host.GetState().State);
        }

        [Fact]
        public void DebugTextFollowsTheCallbackSwitch()
        {
            // Callbacks are off before Init; the 600 ms wait gives any debug text from Init time
            // to arrive, and none may.
            agent.SetEnableCallback(CallbackFlag.Disabled);
            Assert.Equal(AgentReturn.OK, agent.Init());
            Thread.Sleep(600);
            Assert.Equal("", cb.Debug);
            agent.SetEnableCallback(CallbackFlag.Enabled);
            Assert.Equal(AgentReturn.OK, agent.ScanIPList(Fast, List(Adapter, 2)));
            WaitStop();
            Assert.True(SpinWait.SpinUntil(() => cb.Debug.Contains("hit 10.231.0.2"), 5000), cb.Debug);

            // Switched off during a scan: neither the stop report nor debug text arrives.
            cb.Stopped.Reset();
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Slow, Range(2, 10), false));
            // The new scan carries the label after the finished one's; waiting for its first hit
            // puts the switch-off in the middle of the scan.
            Assert.True(SpinWait.SpinUntil(() => Hits(cb.StopLabel + 1).Count == 1, 5000));
            agent.SetEnableCallback(CallbackFlag.Disabled);
            Thread.Sleep(300);
            // Cleared under the callback's lock after 300 ms, so text sent before the switch-off
            // does not count.
            lock (cb) cb.Debug = "";
            Assert.Equal(AgentReturn.OK, agent.Abort());
            // The state is polled because no stop report will come to wait on.
            Assert.True(SpinWait.SpinUntil(() => State == AgentState.Completed, 5000));
            Thread.Sleep(600);
            Assert.False(cb.Stopped.IsSet);
            Assert.Equal("", cb.Debug);
        }

        [Fact]
        public void HostRefusesCommandsOutOfTurn()
        {
            // A refused Init clears the agent's initialized flag, which would keep the scan's
            // Working report from switching callbacks on.
            agent.SetEnableCallback(CallbackFlag.Enabled);
            // From the host's Uninitialized state, Pause needs Working, Resume needs Paused and
            // Abort needs Working or Paused, so the host refuses all three.
            Assert.Equal(AgentReturn.FALSE, agent.Pause());
            Assert.Equal(AgentReturn.FALSE, agent.Resume());
            Assert.Equal(AgentReturn.FALSE, agent.Abort());
            // CheckStartXXX grants from Uninitialized and moves the host to Working, which is not
            // idle: another scan, Init and Cleanup are refused, Resume still lacks Paused, and
            // only Abort is granted.
            Assert.Equal(AgentReturn.OK, agent.ScanIPRange(Slow, Range(2, 10), false));
            Assert.Equal(AgentReturn.FALSE, agent.ScanIPList(Fast, List(Adapter, 2)));
            Assert.Equal(AgentReturn.FALSE, agent.Resume());
            Assert.Equal(AgentReturn.FALSE, agent.Init());
            Assert.Equal(AgentReturn.FALSE, agent.Cleanup());
            Assert.Equal(AgentReturn.OK, agent.Abort());
            WaitStop();
        }
    }
}
