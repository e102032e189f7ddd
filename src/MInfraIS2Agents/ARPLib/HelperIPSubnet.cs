/*
 * Derives the network, broadcast and usable host bounds of an IPv4 subnet from an address and a
 * mask, and walks a configurable address range one host at a time. Addresses are turned into
 * 32-bit values whose first octet is most significant, so masking, OR-ing and incrementing work as
 * plain integer arithmetic before the values are converted back. The constructor computes every
 * subnet value once and sets the iteration window to HostMin..HostMax with the cursor on HostMin.
 * Callers may then narrow the window with the IterateSet methods and step with IterateNext, which
 * wraps to the lowest address.
 */
using System.Net;
using System;

namespace MInfraIS2Agents.ARPLib
{
    public sealed class HelperIPSubnet
    {
        /// <summary>
        /// Iteration cursor and inclusive window bounds, read by IterateNext, IterateStillInRange
        /// and IterateGetIpCount; the setters change them without any check against the subnet.
        /// </summary>
        protected IPAddress m_IterateCurrentIP;
        protected IPAddress m_IterateHighestIP;
        protected IPAddress m_IterateLowestIP;

        /// <summary>
        /// Subnet values fixed by the constructor; NextAddress and PreviousAddress also read
        /// m_Broadcast so they can skip the broadcast address.
        /// </summary>
        protected IPAddress m_SubnetMask;
        protected IPAddress m_IP;
        protected IPAddress m_Broadcast;
        protected IPAddress m_Network;
        protected int m_Prefix;
        protected IPAddress m_HostMin;
        protected IPAddress m_HostMax;


        public HelperIPSubnet(IPAddress ip, IPAddress subnetmask)
        {
            m_SubnetMask = subnetmask;
            m_IP = ip;
            UInt32 networkOrder = GetNetworkNetworkOrder(ip, subnetmask);
            int prefix = GetPrefix(subnetmask);
            UInt32 wildcard = GetWildcard(prefix);
            UInt32 broadcast = GetBroadcast(networkOrder, wildcard);

            m_Network = UIntNetworkOrder2IP(networkOrder);
            m_Prefix = prefix;
            m_Broadcast = UIntNetworkOrder2IP(broadcast);
            m_HostMin = NextAddress(this.NetworkAddress);
            m_HostMax = PreviousAddress(this.BroadcastAddress);

            this.m_IterateHighestIP = this.m_HostMax;
            this.m_IterateCurrentIP = this.m_HostMin;
            this.m_IterateLowestIP = this.m_HostMin;
        }

        #region getter
        internal IPAddress SubnetMaskAddress { get { return m_SubnetMask; } }
        internal IPAddress LocalAddress { get { return m_IP; } }
        internal IPAddress BroadcastAddress { get { return m_Broadcast; } }
        internal IPAddress NetworkAddress { get { return m_Network; } }
        internal int PrefixLength { get { return m_Prefix; } }
        public IPAddress HostMin { get { return m_HostMin; } }
        public IPAddress HostMax { get { return m_HostMax; } }
        #endregion


        #region private helperevaluators
        protected UInt32 GetBroadcast(UInt32 networkNetworkOrder, UInt32 wildcardNetworkOrder)
        {
            return networkNetworkOrder | wildcardNetworkOrder;
        }

        protected UInt32 GetWildcard(int prefix)
        {
            int i = 32 - prefix;
            // Two to the power of the host bit count, minus one, sets every host bit: prefix 24
            // gives 2^8 - 1 = 255.
            return (UInt32)Math.Pow(2, i) - 1;
        }

        protected UInt32 GetNetworkNetworkOrder(IPAddress ip, IPAddress sub)
        {
            UInt32 nip = ToNetworkOrderUInt(ip);
            UInt32 nsub = ToNetworkOrderUInt(sub);
            return nip & nsub;
        }

        protected int GetPrefix(IPAddress sub)
        {
            UInt32 i = ToNetworkOrderUInt(sub);
            // An all-zero mask would never reach a set bit in the loop below, so it is answered
            // here as prefix 0.
            if (i == 0) return 0;
            int prefix = 0;
            /* LSB first */
            while ((i & 1) != 1)
            {
                prefix++;
                /* Shift Address 1 Bit to the right */
                i >>= 1;
            }
            prefix = 32 - prefix;
            return prefix;
        }

        /// <summary>
        /// Compares the integer forms, so both bounds are inclusive and the order follows the first
        /// octet.
        /// </summary>
        protected bool IterateStillInRange(IPAddress ip)
        {
            UInt32 currentOrder = ToNetworkOrderUInt(ip);
            UInt32 highestOrder = ToNetworkOrderUInt(this.m_IterateHighestIP);
            UInt32 lowestOrder = ToNetworkOrderUInt(this.m_IterateLowestIP);

            if (currentOrder <= highestOrder &&
                currentOrder >= lowestOrder)
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Returns the next IP-Address.
        /// Starts again at the lowest IP-Address when the range is left.
        /// </summary>
        /// <returns></returns>
        internal IPAddress IterateNext()
        {
            // From the highest address the next value falls outside the window, and the cursor
            // wraps to the lowest. Iteration never ends by itself, so callers must count or stop
            // on their own.
            IPAddress next = NextAddress(m_IterateCurrentIP);
            if (!IterateStillInRange(next))
            {
                next = this.m_IterateLowestIP;
            }
            m_IterateCurrentIP = next;
            return next;
        }

        internal IPAddress IterateCurrent()
        {
            return this.m_IterateCurrentIP;
        }

        internal void IterateReset()
        {
            m_IterateCurrentIP = m_IterateLowestIP;
        }

        public void IterateSetStartIP(IPAddress ip)
        {
            this.m_IterateCurrentIP = ip;
        }

        public void IterateSetLowestIP(IPAddress ip)
        {
            this.m_IterateLowestIP = ip;
        }

        public void IterateSetHighestIP(IPAddress ip)
        {
            this.m_IterateHighestIP = ip;
        }

        /// <summary>
        /// Counts the window by resetting to the lowest address and stepping until IterateNext
        /// wraps back to it; the start value 1 counts the lowest address itself. With the default
        /// /24 window .1 to .254 this returns 254.
        /// </summary>
        public int IterateGetIpCount()
        {
            int counter = 1;
            // The cursor is saved and restored, so counting leaves the caller's position
            // unchanged.
            IPAddress backup = IPAddress.Parse(this.m_IterateCurrentIP.ToString());
            IterateReset();
            while (true)
            {
                IPAddress tmp = IterateNext();
                if (tmp.Equals(m_IterateLowestIP))
                {
                    break;
                }
                counter++;
            }
            this.m_IterateCurrentIP = backup;
            return counter;
        }

        #region IP>network order>IP conversions
        internal IPAddress NextAddress(IPAddress i)
        {
            UInt32 ipNetworkOrder = ToNetworkOrderUInt(i);
            ipNetworkOrder++;
            IPAddress ip = UIntNetworkOrder2IP(ipNetworkOrder);

            /* Increment till the last 8 Bits are not zero */
            if (ip.GetAddressBytes()[3] == 0 ||
                ip.Equals(this.m_Broadcast))
            {
                ip = NextAddress(ip);
            }
            return ip;
        }

        internal IPAddress PreviousAddress(IPAddress i)
        {
            UInt32 ipNetworkOrder = ToNetworkOrderUInt(i);
            ipNetworkOrder--;
            IPAddress ip = UIntNetworkOrder2IP(ipNetworkOrder);

            /* Decrement till the last 8 Bits are not zero */
            if (ip.GetAddressBytes()[3] == 0 ||
                ip.Equals(this.m_Broadcast))
            {
                ip = PreviousAddress(ip);
            }
            return ip;
        }

        /// <summary>
        /// Tests the iteration window, not the subnet, so narrowing the window with the IterateSet
        /// methods narrows this test too.
        /// </summary>
        internal bool IsInRange(IPAddress i)
        {
            return this.IterateStillInRange(i);
        }

        /// <summary>
        /// IPAddress to uint conversion method.
        /// On little endian systems the first octet ends up
        /// as the most significant byte.
        /// Example:
        /// 192.168.50.20 => 3232248340
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        internal static UInt32 ToNetworkOrderUInt(IPAddress i)
        {
            // ToLittleEndianInt puts the first octet lowest; on a little-endian machine
            // HostToNetworkOrder swaps the bytes so that the first octet becomes most significant,
            // making integer order match address order.
            return (UInt32)IPAddress.HostToNetworkOrder(ToLittleEndianInt(i));
        }

        /// <summary>
        /// Converts an IPAddress to an int value.
        /// ip[3] is put into the most significant byte and ip[0]
        /// into the least significant byte of the return value.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        internal static int ToLittleEndianInt(IPAddress i)
        {
            Byte[] tmp = i.GetAddressBytes();
            UInt32 adrReversed = ((UInt32)tmp[3] << 24);
            adrReversed = adrReversed + ((UInt32)tmp[2] << 16);
            adrReversed = adrReversed + ((UInt32)tmp[1] << 8);
            adrReversed = adrReversed + tmp[0];
            return (int)adrReversed;
        }

        /// <summary>
        /// Converts a network order uint back to an IP Address.
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        protected static IPAddress UIntNetworkOrder2IP(UInt32 ip)
        {
            // Reverses ToNetworkOrderUInt: the swap restores the byte layout that the
            // IPAddress(long) constructor reads, with the first octet in the low byte.
            UInt32 ipHostOrder = (UInt32)IPAddress.NetworkToHostOrder((int)ip);
            return new IPAddress(ipHostOrder);
        }
        #endregion

        /// <summary>
        /// Compares two IP Addresses to be higher or lower or equal.
        /// Returns 0 if they are equal, 1 if i is higher, else -1
        /// </summary>
        /// <param name="i"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        internal static int CompareAddresses(IPAddress i, IPAddress a)
        {
            UInt32 urI = ToNetworkOrderUInt(i);
            UInt32 urA = ToNetworkOrderUInt(a);
            int ret = 0;
            if (urI < urA)
                ret = -1;
            if (urI > urA)
                ret = 1;
            if (urI == urA)
                ret = 0;
            return ret;
        }
    }
}
