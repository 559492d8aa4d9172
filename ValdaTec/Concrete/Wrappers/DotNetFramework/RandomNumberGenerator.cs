using System;
using System.Security.Cryptography;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// Uniform random integers from the system's cryptographic generator (so instances created at the same moment
    /// do not share a sequence, as time-seeded <see cref="Random"/> instances would).
    /// </summary>
    public class RandomNumberGenerator : IRandomNumberGenerator
    {
        private static readonly System.Security.Cryptography.RandomNumberGenerator Source = new RNGCryptoServiceProvider();

        /// <summary>
        /// A number in [<paramref name="minValue"/>, <paramref name="maxValue"/>), like <see cref="Random.Next(int, int)"/>.
        /// </summary>
        public int Next(int minValue, int maxValue)
        {
            if (minValue > maxValue) throw new ArgumentOutOfRangeException(nameof(minValue), "minValue must not be greater than maxValue.");
            if (minValue == maxValue) return minValue;

            var range = (uint)((long)maxValue - minValue);
            var limit = uint.MaxValue - (uint.MaxValue % range);
            var buffer = new byte[4];
            uint value;
            do
            {
                lock (Source)
                {
                    Source.GetBytes(buffer);
                }

                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);

            return (int)(minValue + (long)(value % range));
        }
    }
}
