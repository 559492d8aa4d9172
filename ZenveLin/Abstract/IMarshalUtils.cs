/*
 * Reads counted blocks of unmanaged memory into managed arrays, converting elements as needed, and
 * writes bool arrays back as integers.
 */
using System;

namespace ZenveLin.Abstract
{
    public interface IMarshalUtils
    {
        T[] PtrToArray<T>(IntPtr ptr, uint count);

        TTo[] PtrToArrayWithConversion<TFrom, TTo>(IntPtr ptr, uint count, Func<TFrom, TTo> convertFunc);

        bool[] PtrToBoolArray(IntPtr ptr, uint count);

        Guid[] PtrToGuidArray(IntPtr ptr, uint count);

        void WriteBoolArray(IntPtr ptr, bool[] items);
    }
}
