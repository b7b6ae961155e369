// Lists the shares of a network computer through NetShareEnum, for the Network folder (missing from the first commit; Windows only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ShareModel
{
    internal class NetworkShare
    {
        public enum Type
        {
            Disk = 0
        }

        private readonly string server;
        private readonly string name;
        private readonly uint shareType;

        public NetworkShare(string server, string name, uint shareType)
        {
            this.server = server;
            this.name = name;
            this.shareType = shareType;
        }

        public Type GetShareType()
        {
            return (Type)(shareType & 0xFF);
        }

        public DirectoryInfo GetRoot()
        {
            return new DirectoryInfo("\\\\" + server.TrimStart('\\') + "\\" + name);
        }
    }
}

namespace NetworkShares
{
    internal static class ShareEnumerator
    {
        private const int MAX_PREFERRED_LENGTH = -1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string servername, int level, out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, IntPtr resume_handle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        public static IEnumerable<ShareModel.NetworkShare> GetShares(string server)
        {
            List<ShareModel.NetworkShare> shares = new List<ShareModel.NetworkShare>();
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int read;
                int total;
                if (NetShareEnum(server, 1, out buffer, MAX_PREFERRED_LENGTH, out read, out total, IntPtr.Zero) == 0)
                {
                    int size = Marshal.SizeOf(typeof(SHARE_INFO_1));
                    for (int i = 0; i < read; i++)
                    {
                        SHARE_INFO_1 info = (SHARE_INFO_1)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(SHARE_INFO_1));
                        shares.Add(new ShareModel.NetworkShare(server, info.shi1_netname, info.shi1_type));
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
            return shares;
        }
    }
}
