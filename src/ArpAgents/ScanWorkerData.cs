/*
 * Defines two data carriers for the scan worker. One is event arguments that pair a worker stage
 * with an error severity and optional result entries; the other is a settings object holding the
 * pauses after a hit and after a miss, plus a thread count.
 */
using System;
using MInfraIS2Agents.ARPLib;
using Fendavel.MInfraIS2.Arp;
using Fendavel.MInfraIS2;

namespace ArpAgents
{
    internal sealed class WorkerStatusEventArgs : EventArgs
    {
        internal WorkerStatusEventArgs(WorkerStatus ws, ScanErrorStatus wes)
        {
            this.WorkerErrorStatus = wes;
            this.WorkerStatus = ws;
        }

        internal WorkerStatus WorkerStatus { get; set; }
        internal ScanErrorStatus WorkerErrorStatus { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null until assigned, and ToString leaves
        /// it out.
        /// </summary>
        internal Fendavel.MInfraIS2.Arp.IPMACEntry[] Results { get; set; }

        /// <summary>
        /// A function for debugging purposes
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "WorkerStatus: " + this.WorkerStatus.ToString() +
                   " WorkerErrorStatus: " + this.WorkerErrorStatus;
        }
    }

    internal sealed class ScanSettings
    {
        internal ScanSettings(int hit, int miss, int threadCount)
        {
            this.SleepAfterHit = hit;
            this.SleepAfterMiss = miss;
            this.ThreadCount = threadCount;
        }

        /// <summary>
        /// Leaves all three settings at zero until the properties are set.
        /// </summary>
        internal ScanSettings()
        {
        }

        internal int SleepAfterHit { get; set; }
        internal int SleepAfterMiss { get; set; }
        internal int ThreadCount { get; set; }
    }
}
