/*
 * Reads the ARP table into ArpTableRow objects and removes single entries, over the IP Helper
 * imports declared in IpHlpNativeImports.cs.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Fendavel.MInfraIS2.Arp;
using Fendavel.MSystemHlp.OS;

namespace ArpAgents
{
    static partial class IpHlpNative
    {
        /// <summary>
        /// Asks GetIpNetTable for the size it needs, then reads the rows. No data gives an empty
        /// array; another failure is logged and gives an empty array too.
        /// </summary>
        internal static ArpTableRow[] GetArpTableList()
        {
            int size = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                SystemErrorCodes hr;
                while ((hr = GetIpNetTable(buffer, ref size, true)) == SystemErrorCodes.ERROR_INSUFFICIENT_BUFFER)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal(size);
                }
                if (hr != SystemErrorCodes.ERROR_SUCCESS)
                {
                    if (hr != SystemErrorCodes.ERROR_NO_DATA)
                    {
                        ArpAgent.PrintErrorMsg("GetIpNetTable failed: " + hr);
                    }
                    return new ArpTableRow[0];
                }

                int count = Marshal.ReadInt32(buffer);
                int rowSize = Marshal.SizeOf(typeof(IpNetRow));
                ArpTableRow[] rows = new ArpTableRow[count];
                for (int i = 0; i < count; i++)
                {
                    IpNetRow row = (IpNetRow)Marshal.PtrToStructure(
                        new IntPtr(buffer.ToInt64() + sizeof(int) + i * rowSize), typeof(IpNetRow));
                    byte[] mac = new byte[Math.Min(row.PhysicalAddressLength, MAXLEN_PHYSADDR)];
                    Array.Copy(row.PhysicalAddress, mac, mac.Length);
                    rows[i] = new ArpTableRow(row.InterfaceIndex,
                                              new IPAddress(BitConverter.GetBytes(row.IpAddress)),
                                              new PhysicalAddress(mac),
                                              row.EntryType);
                }
                return rows;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Deletes the ARP entries of the address on every interface that has one; no entry is no
        /// error.
        /// </summary>
        internal static SystemErrorCodes DeleteArpEntry(IPAddress address)
        {
            foreach (ArpTableRow entry in GetArpTableList())
            {
                if (!entry.Address.Equals(address))
                {
                    continue;
                }
                IpNetRow row = new IpNetRow();
                row.InterfaceIndex = entry.InterfaceIndex;
                row.PhysicalAddress = new byte[MAXLEN_PHYSADDR];
                row.IpAddress = BitConverter.ToInt32(address.GetAddressBytes(), 0);
                SystemErrorCodes hr = DeleteIpNetEntry(ref row);
                if (hr != SystemErrorCodes.ERROR_SUCCESS && hr != SystemErrorCodes.ERROR_NOT_FOUND)
                {
                    return hr;
                }
            }
            return SystemErrorCodes.ERROR_SUCCESS;
        }
    }
}
