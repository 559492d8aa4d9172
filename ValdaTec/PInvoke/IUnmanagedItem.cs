using System;

namespace ValdaTec.PInvoke
{
    /// <summary>
    /// An item held in unmanaged memory, released by <see cref="IDisposable.Dispose" />.
    /// </summary>
    public interface IUnmanagedItem : IDisposable
    {
        /// <summary>
        /// The address of the item in unmanaged memory.
        /// </summary>
        IntPtr ItemPointer { get; }
    }
}
