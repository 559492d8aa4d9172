using System;

namespace ValdaTec.PInvoke.User32.User32Types
{
    [Flags]
    public enum MOUSEEVENTF : uint
    {
        MOVE = 0x0001,
        VIRTUALDESK = 0x4000
    }
}
