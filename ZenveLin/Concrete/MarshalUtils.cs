/*
 * Reads consecutive structures from unmanaged memory into managed arrays, optionally converting
 * each element, and writes bool arrays back as 32-bit integers.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class MarshalUtils : IMarshalUtils
    {
        /// <summary>
        /// Element i is read at ptr + i * Marshal.SizeOf(T); for int with count 3 that gives
        /// offsets 0, 4 and 8. A count of 0 returns an empty array without reading ptr.
        /// </summary>
        public T[] PtrToArray<T>(IntPtr ptr, uint count) {

            var array = new T[count];

            for (int i = 0; i < count; i++) {
                IntPtr addr = IntPtr.Add(ptr, i * Marshal.SizeOf(typeof(T)));
                array[i] = (T)Marshal.PtrToStructure(addr, typeof(T));
            }

            return array;
        }

        public TTo[] PtrToArrayWithConversion<TFrom, TTo>(IntPtr ptr, uint count, Func<TFrom, TTo> convertFunc) {
            return PtrToArray<TFrom>(ptr, count)
                .Select(convertFunc)
                .ToArray();
        }

        public bool[] PtrToBoolArray(IntPtr ptr, uint count) {
            // Each element is read as a 32-bit int, and any non-zero value becomes true.
            return PtrToArrayWithConversion<int, bool>(ptr, count, x => x != 0);
        }

        public Guid[] PtrToGuidArray(IntPtr ptr, uint count) {
            return PtrToArrayWithConversion<GuidStruct, Guid>(ptr, count, x => x.ToGuid());
        }

        /// <summary>
        /// Writes 1 or 0 as a 32-bit int per item, so ptr must have room for items.Length ints.
        /// </summary>
        public void WriteBoolArray(IntPtr ptr, bool[] items) {
            for(int i = 0; i < items.Length; i++) {
                Marshal.WriteInt32(ptr, i * Marshal.SizeOf(typeof(int)), items[i] ? 1 : 0);
            }
        }
    }
}
