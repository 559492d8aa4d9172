using System;
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;
using Org.BouncyCastle.Asn1;

namespace ValdaTec.Concrete.Ldap
{
  public class LdapSearchStatsAsn1Parser : ILdapSearchStatsAsn1Parser
  {
    private readonly ILoggerService logger;
    
    public LdapSearchStatsAsn1Parser(ILoggerService logger)
    {
      this.logger = logger;
    }
    
    /// <summary>
    /// Never throws. Bad input is logged, and any entries parsed before the bad one are still
    /// returned, so the result can be partial or empty.
    /// </summary>
    public IReadOnlyList<LdapSearchStatsProperty> Parse(byte[] asn1Bytes)
    {
      var retVal = new List<LdapSearchStatsProperty>();
      
      try
      {
        var sequence = (Asn1Sequence)Asn1Object.FromByteArray(asn1Bytes);
        for (int i = 0; i < sequence.Count; i++)
        {
          var innerSequence = (Asn1Sequence)sequence[i];
          
          // Attributes of the format:
          //   SEQUENCE  <- innerSequence (sequence[i])
          //     OCTET STRING   <- innerSequence[0]
          //     optional tag   <- innerSequence[1] (defines what the value type is, or isn't)
          //     OCTET STRING   <- innerSequence[1][0] defines the actual value (if the type is defined)
          
          // extract the parameter name
          var name = System.Text.Encoding.UTF8.GetString(((Asn1OctetString)innerSequence[0]).GetOctets());
          
          // extract the parameter value object
          var taggedObject = (DerTaggedObject)innerSequence[1];
          // An invalid cast here or on either index aborts all remaining entries, not just this
          // one.
          var derOctets = (DerOctetString)taggedObject.GetObject();
          
          object value = null;
          
          switch (taggedObject.TagNo)
          {
            case 0:  // type is a UINT32
              var rawBytes = derOctets.GetOctets();
              // Only 1-, 2- and 4-byte values are widened to uint. Any other length leaves value
              // null.
              switch (rawBytes.Length)
              {
                case 1:
                  uint ui8 = rawBytes[0];
                  value = ui8;
                  break;
                case 2:
                  uint ui16 = BitConverter.ToUInt16(rawBytes, 0);
                  value = ui16;
                  break;
                case 4:
                  value = BitConverter.ToUInt32(rawBytes, 0);
                  break;
              }
              break;
            case 1: // type is a string
              value = System.Text.Encoding.UTF8.GetString(((Asn1OctetString)derOctets).GetOctets());
              break;
            default:
              // type is not defined
              break;
          }
          
          // The third argument is true for every tag 0 entry, even when value stayed null.
          var prop = new LdapSearchStatsProperty(name, value, taggedObject.TagNo == 0);
          retVal.Add(prop);
        }
      }
      catch (Exception exc)
      {
        logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.General, "Failed to parse search stats from LDAP server control: " + exc.Message);
      }
      
      return retVal;
    }
  }
}
