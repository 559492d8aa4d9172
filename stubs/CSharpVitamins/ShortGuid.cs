// Stand-in for the CSharpVitamins ShortGuid package (not served by NuGet): a Guid written as
// 22 characters of URL-safe Base64. Only the members the project calls.
using System;

namespace CSharpVitamins
{
    public struct ShortGuid
    {
        private ShortGuid(Guid guid)
        {
            Value = Convert.ToBase64String(guid.ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);
        }

        public string Value { get; }

        public static ShortGuid NewGuid() => new ShortGuid(Guid.NewGuid());
    }
}
