/*
 * One address of a scan pass and its outcome, as kept in the worker's entry lists.
 */
using System.Net;
using Fendavel.MInfraIS2.Arp;

namespace ArpAgents
{
    internal sealed class ArpScanJob
    {
        internal ArpScanJob(IPAddress address, IPMACEntry result)
        {
            this.Address = address;
            this.Result = result;
        }

        internal IPAddress Address { get; private set; }
        /// <summary>
        /// The address and MAC of a hit; null when the address did not answer.
        /// </summary>
        internal IPMACEntry Result { get; private set; }
    }
}
