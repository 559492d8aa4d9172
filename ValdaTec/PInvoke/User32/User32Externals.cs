using System.Runtime.InteropServices;
using ValdaTec.PInvoke.User32.User32Types;

namespace ValdaTec.PInvoke.User32
{
    [ComVisible(false)]
    public static class User32Externals
    {
        private const string LibraryName = "user32.dll";

        [DllImport(LibraryName, CallingConvention = CallingConvention.StdCall, EntryPoint = "SendInput", SetLastError = true)]
        public static extern uint SendInput(int nInputs, [In, MarshalAs(UnmanagedType.LPArray)] INPUT[] pInputs, int cbSize);
    }
}
