/*
 * Holds the raw bytes of one LDAP attribute value whose schema type is unknown and converts them
 * on request. Text is read as UTF-8; dates, booleans and integers are parsed from that text, while
 * GUIDs and SIDs are built from the bytes. Each conversion stores its result in a field and sets a
 * flag so later calls skip the work. GetValue, SetValue and ToFormattedString always throw.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace ValdaTec.Models.Ldap
{
	public class LdapDirectoryObjectAttributeTypeUnawareValue : ILdapDirectoryObjectAttributeValue
	{
		private readonly byte[] rawData;

		/// <summary>
		/// One flag shared by every typed conversion: once any As method sets it, each of them
		/// returns its own field without parsing. AsString has its own flag.
		/// </summary>
		private bool valueConverted;
		private bool stringConverted;

		private DateTime valueAsDateTime;
		private bool valueAsBoolean;
		private int valueAsInt32;
		private long valueAsInt64;
		private string valueAsString;
		private Guid valueAsGuid;
		private string valueAsNativeGuid;
		private SecurityIdentifier valueAsSid;

		/// <summary>
		/// ToArray copies the array, so later changes to the caller's array do not reach this
		/// value.
		/// </summary>
		private LdapDirectoryObjectAttributeTypeUnawareValue(byte[] rawData) =>
			this.rawData = rawData.ToArray();

		public static LdapDirectoryObjectAttributeTypeUnawareValue FromRawBytes(byte[] rawValue) =>
			new LdapDirectoryObjectAttributeTypeUnawareValue(rawValue);

		public LdapAttributeValueKind Kind =>
			LdapAttributeValueKind.Unknown;

		public byte[] RawValueBytes =>
			rawData;

		public bool IsTypeAware =>
			false;

		public byte[] AsBytes() =>
			RawValueBytes;

		public DateTime AsDateTime()
		{
			if (!valueConverted)
			{
				// Upper-casing lets a lowercase trailing 'z' also select the generalized-time
				// branch.
				string stringValue = AsString().ToUpper();

				if (stringValue.EndsWith("Z"))
				{
					// Fourteen digits from year to second, then a '.0' or ',0' fraction and Z; the
					// styles give a DateTime of kind Utc.
					string generalizedStringFormat1 = "yyyyMMddHHmmss.0Z";
					string generalizedStringFormat2 = "yyyyMMddHHmmss,0Z";
					if (DateTime.TryParseExact(stringValue, new[] { generalizedStringFormat1, generalizedStringFormat2 },
						CultureInfo.InvariantCulture,
						DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime generalizedStringDateTime))
					{
						valueAsDateTime = generalizedStringDateTime;
						valueConverted  = true;

						return generalizedStringDateTime;
					}

					throw new Exception("Value '" + stringValue + "' is not recognized as a generalized string datetime.");
				}
				else if (long.TryParse(stringValue, out long longValue))
				{
					// long.MaxValue maps straight to DateTime.MaxValue, and this branch stores
					// nothing.
					if (longValue == long.MaxValue)
					{
						return DateTime.MaxValue.ToUniversalTime();
					}

					try
					{
						// Counts 100-nanosecond ticks from the file-time epoch in UTC; for example
						// 864000000000 is one day after it. Out-of-range values throw and are
						// rethrown as ArithmeticException.
						var longDateTime = DateTime.FromFileTimeUtc(longValue);

						valueAsDateTime = longDateTime;
						valueConverted  = true;

						return longDateTime;
					}
					catch (Exception ex)
					{
						throw new ArithmeticException($"Attempted to create a DateTime from a UTC FileTime of {longValue} which is out of range. Details: {ex.Message}", ex);
					}
				}
				throw new Exception("Value '" + stringValue + "' is not recognized as a long datetime.");
			}
			return valueAsDateTime;
		}

		public bool AsBoolean()
		{
			if (!valueConverted)
			{
				// Empty raw data gives null text, replaced by an empty string that fails to parse
				// and throws.
				string stringValue = AsStringInternal() ?? string.Empty;
				if (bool.TryParse(stringValue, out bool boolValue))
				{
					valueAsBoolean = boolValue;
					valueConverted = true;

					return boolValue;
				}
				throw new Exception("Value '" + stringValue + "' is not recognized as a boolean.");
			}
			return valueAsBoolean;
		}

		public int AsInt32()
		{
			if (!valueConverted)
			{
				string stringValue = AsStringInternal() ?? string.Empty;
				if (int.TryParse(stringValue, out int int32Value))
				{
					valueAsInt32 = int32Value;
					valueConverted = true;

					return int32Value;
				}
				throw new Exception("Value '" + stringValue + "' is not recognized as a 32bit signed integer.");
			}
			return valueAsInt32;
		}

		public long AsInt64()
		{
			if (!valueConverted)
			{
				string stringValue = AsStringInternal() ?? string.Empty;
				if (long.TryParse(stringValue, out long int64Value))
				{
					valueAsInt64   = int64Value;
					valueConverted = true;

					return int64Value;
				}
				throw new Exception("Value '" + stringValue + "' is not recognized as a 64bit signed integer.");
			}
			return valueAsInt64;
		}

		/// <summary>
		/// Empty raw data gives null, which is cached like any other result.
		/// </summary>
		public string AsString()
		{
			if (!stringConverted)
			{
				valueAsString   = AsStringInternal();
				stringConverted = true;
			}
			return valueAsString;
		}

		public Guid AsGuid()
		{
			if (!valueConverted)
			{
				// new Guid(byte[]) needs exactly 16 bytes; any other length throws with the bytes
				// in hex.
				if (rawData.Length == 16)
				{
					ConvertGuidValue();
					return valueAsGuid;
				}

				ThrowInvalidGuidBytes();
			}
			return valueAsGuid;
		}

		public string AsNativeGuid()
		{
			if (!valueConverted)
			{
				if (rawData.Length == 16)
				{
					ConvertGuidValue();
					return valueAsNativeGuid;
				}

				ThrowInvalidGuidBytes();
			}
			return valueAsNativeGuid;
		}

		public SecurityIdentifier AsSid()
		{
			if (!valueConverted)
			{
				// Longer arrays are rejected without an attempt; shorter ones are parsed from
				// offset 0, and any SecurityIdentifier failure is wrapped with the hex bytes.
				if (rawData.Length <= 28)
				{
					try
					{
						valueAsSid     = new SecurityIdentifier(rawData, 0);
						valueConverted = true;

						return valueAsSid;
					}
					catch (Exception ex)
					{
						throw new Exception($"{rawData.Length} bytes of '{Utilities.ToHexString(rawData)}' is not recognized as a sid. Details: {ex.Message}", ex);
					}
				}
				else
				{
					throw new Exception($"{rawData.Length} bytes of '{Utilities.ToHexString(rawData)}' is not recognized as a sid.");
				}
			}
			return valueAsSid;
		}

		/// <summary>
		/// Dispatches to the matching As method; Unknown throws ArgumentOutOfRangeException.
		/// </summary>
		public object GetValueAs(LdapAttributeValueKind asKind)
		{
			switch (asKind)
			{
				case LdapAttributeValueKind.String:
					return AsString();
				case LdapAttributeValueKind.DateTime:
					return AsDateTime();
				case LdapAttributeValueKind.Int32:
					return AsInt32();
				case LdapAttributeValueKind.Int64:
					return AsInt64();
				case LdapAttributeValueKind.Boolean:
					return AsBoolean();
				case LdapAttributeValueKind.Sid:
					return AsSid();
				case LdapAttributeValueKind.Guid:
					return AsGuid();
				case LdapAttributeValueKind.ByteArray:
					return AsBytes();
			}
			throw new ArgumentOutOfRangeException(nameof(asKind), asKind, "Unhandled attribute value kind.");
		}

		public ILdapDirectoryObjectAttributeValue AsTypeAwareValue(
			LdapAttributeValueKind asKind) =>
			LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndRawBytes(asKind, RawValueBytes);

		public object GetValue()
		{
			throw new InvalidOperationException($"{GetType().Name}.GetValue is not a supported operation because the class lacks attribute type information.");
		}

		public void SetValue(object newValue)
		{
			throw new InvalidOperationException($"{GetType().Name}.SetValue is not a supported operation because the class lacks attribute type information.");
		}

		public string ToFormattedString(string formatSpecifier = null)
		{
			throw new InvalidOperationException($"{GetType().Name}.ToFormattedString is not a supported operation because the class lacks attribute type information.");
		}

		private string AsStringInternal() =>
			rawData.Any() ? Encoding.UTF8.GetString(rawData) : null;

		/// <summary>
		/// Fills both GUID forms in one pass, so AsGuid and AsNativeGuid read the same stored
		/// values.
		/// </summary>
		private void ConvertGuidValue()
		{
			valueAsGuid       = new Guid(rawData);
			valueAsNativeGuid = Utilities.GetReformattedObjectGuid(valueAsGuid.ToString("N")).ToString("N");
			valueConverted    = true;
		}

		private void ThrowInvalidGuidBytes()
		{
			throw new Exception($"{rawData.Length} bytes of '{Utilities.ToHexString(rawData)}' is not recognized as a guid.");
		}
	}
}
