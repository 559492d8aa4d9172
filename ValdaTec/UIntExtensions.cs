/*
 * Reinterprets a uint's bits as an int, so 4294967295 becomes -1.
 */
using System;
using System.Text;

namespace ValdaTec
{
    public static class UIntExtensions
    {
        public static int ToInt32(this uint value)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }
    }
}
