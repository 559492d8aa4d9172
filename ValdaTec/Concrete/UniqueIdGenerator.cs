/*
 * NewId returns a Guid as 32 hex digits with no hyphens; NewShortId takes the ShortGuid value and
 * replaces each '-' with '+'.
 */
namespace ValdaTec.Concrete
{
    using System;

    using CSharpVitamins;

    using ValdaTec.Abstract;

    public class UniqueIdGenerator: IUniqueIdGenerator
    {
        /// <inheritdoc />
        public string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <inheritdoc />
        public string NewShortId()
        {
            return ShortGuid.NewGuid().Value.Replace('-', '+');
        }
    }
}
