/*
 * Declares the interop pieces for reading and editing the Windows ARP table through the IP Helper
 * API: a row layout that matches the native ARP entry, plus imports that fetch the whole table and
 * delete one entry. Both imports return results as system error codes mapped onto a shared enum.
 */
using System;
using System.Runtime.InteropServices;

namespace ArpAgents
{
    enum ScanMode
    {
        Disabled = 0,
        Enabled = 1,
    }

    static partial class IpHlpNative
    {
        /// <summary>
        /// Sequential layout keeps the fields in native order; the hardware address is marshalled
        /// inline as a fixed array of MAXLEN_PHYSADDR bytes, of which PhysicalAddressLength are
        /// valid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IpNetRow
        {
            [MarshalAs(UnmanagedType.U4)]
            internal int InterfaceIndex;
            [MarshalAs(UnmanagedType.U4)]
            internal int PhysicalAddressLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAXLEN_PHYSADDR)]
            internal byte[] PhysicalAddress;
            [MarshalAs(UnmanagedType.U4)]
            internal int IpAddress;
            [MarshalAs(UnmanagedType.U4)]
            internal int EntryType;
        };

        /// <summary>
        /// pdwSize is passed by reference so that the API can report the buffer size the table
        /// needs; bOrder asks for the rows in sorted order.
        /// </summary>
        [DllImport("IpHlpApi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern Fendavel.MSystemHlp.OS.SystemErrorCodes GetIpNetTable(
           IntPtr pIpNetTable,
          [MarshalAs(UnmanagedType.U4)] ref int pdwSize,
          bool bOrder);

        [DllImport("IpHlpApi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern Fendavel.MSystemHlp.OS.SystemErrorCodes DeleteIpNetEntry(
           [In] ref IpNetRow pArpEntry);

        const int MAXLEN_PHYSADDR = 8;
        const int ERROR_CODE = 2;

    }
}
