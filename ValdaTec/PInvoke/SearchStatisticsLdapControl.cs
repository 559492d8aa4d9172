using System.Collections.Generic;

namespace ValdaTec.PInvoke
{
    /// <summary>
    /// LDAP_SERVER_GET_STATS_OID: asks the server to return statistics about the search in a response control.
    /// The value is BER-encoded as SEQUENCE { flags INTEGER } (SO_NORMAL = 0, SO_STATS = 1, SO_ONLY_OPTIMIZE = 2,
    /// SO_EXTENDED_FMT = 4).
    /// </summary>
    public class SearchStatisticsLdapControl : LdapControl
    {
        public const string ControlOid = "1.2.840.113556.1.4.970";

        public SearchStatisticsLdapControl(uint flags)
            : base(ControlOid, false)
        {
            Flags = flags;
        }

        public uint Flags { get; }

        public override byte[] GetValue()
        {
            // INTEGER: minimal big-endian two's complement representation
            List<byte> integerBytes = new List<byte>();
            ulong remaining = Flags;
            do
            {
                integerBytes.Insert(0, (byte)(remaining & 0xFF));
                remaining >>= 8;
            }
            while (remaining != 0);

            if ((integerBytes[0] & 0x80) != 0)
            {
                integerBytes.Insert(0, 0x00);
            }

            List<byte> encoded = new List<byte> { 0x30, (byte)(integerBytes.Count + 2), 0x02, (byte)integerBytes.Count };
            encoded.AddRange(integerBytes);
            return encoded.ToArray();
        }
    }
}
