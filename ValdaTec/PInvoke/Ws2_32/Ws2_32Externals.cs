using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke.Ws2_32
{
    [ComVisible(false)]
    public static class Ws2_32Externals
    {
        private const string LibraryName = "ws2_32.dll";

        /// <summary>
        /// Winsock version 2.2 (MAKEWORD(2, 2)).
        /// </summary>
        private const ushort WinsockVersion = 0x0202;

        /// <summary>
        /// Large enough for WSADATA on 32 and 64 bit.
        /// </summary>
        private const int WsaDataBufferSize = 512;

        [DllImport(LibraryName, CallingConvention = CallingConvention.StdCall, EntryPoint = "WSAStartup")]
        private static extern int WSAStartup(ushort wVersionRequested, [Out] byte[] lpWSAData);

        [DllImport(LibraryName, CallingConvention = CallingConvention.StdCall, EntryPoint = "WSACleanup")]
        public static extern int WSACleanup();

        /// <summary>
        /// Initiates use of Winsock 2.2 by the process. Returns zero on success, else a Windows Sockets error code.
        /// </summary>
        public static int WSAStartup()
        {
            return WSAStartup(WinsockVersion, new byte[WsaDataBufferSize]);
        }
    }
}
