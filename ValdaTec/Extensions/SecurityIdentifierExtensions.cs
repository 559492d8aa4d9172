using System;
using System.Security.Principal;

namespace ValdaTec.Extensions
{
    public static class SecurityIdentifierExtensions
    {
        /// <summary>
        /// Gets the relative identifier (RID) of <paramref name="sid" />: its last sub-authority, e.g. 512 for
        /// S-1-5-21-x-y-z-512. Returns 0 for a SID without sub-authorities.
        /// </summary>
        public static int ExtractRid(this SecurityIdentifier sid)
        {
            if (sid == null) throw new ArgumentNullException(nameof(sid));

            byte[] binary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binary, 0);

            // binary form: revision (1 byte), sub-authority count (1 byte), identifier authority (6 bytes),
            // then each sub-authority as a little-endian 32-bit value
            int subAuthorityCount = binary[1];
            if (subAuthorityCount == 0)
            {
                return 0;
            }

            return BitConverter.ToInt32(binary, 8 + (subAuthorityCount - 1) * 4);
        }
    }
}
