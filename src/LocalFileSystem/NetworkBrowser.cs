// Lists the computers of the local network through NetServerEnum, for the Network folder (missing from the first commit; Windows only).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetworkBrowsing
{
    internal static class NetworkBrowser
    {
        private const int MAX_PREFERRED_LENGTH = -1;
        private const uint SV_TYPE_WORKSTATION = 0x1;
        private const uint SV_TYPE_SERVER = 0x2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVER_INFO_100
        {
            public int sv100_platform_id;
            public string sv100_name;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetServerEnum(string servername, int level, out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, uint servertype, string domain, IntPtr resume_handle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        public static string[] GetNetworkComputers()
        {
            List<string> computers = new List<string>();
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int read;
                int total;
                if (NetServerEnum(null, 100, out buffer, MAX_PREFERRED_LENGTH, out read, out total, SV_TYPE_WORKSTATION | SV_TYPE_SERVER, null, IntPtr.Zero) == 0)
                {
                    int size = Marshal.SizeOf(typeof(SERVER_INFO_100));
                    for (int i = 0; i < read; i++)
                    {
                        SERVER_INFO_100 info = (SERVER_INFO_100)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(SERVER_INFO_100));
                        computers.Add(info.sv100_name);
                    }
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    NetApiBufferFree(buffer);
                }
            }
            return computers.ToArray();
        }
    }
}
