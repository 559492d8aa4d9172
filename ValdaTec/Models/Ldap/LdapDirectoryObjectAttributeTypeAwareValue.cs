/*
 * Holds one LDAP attribute value tagged with a fixed kind, kept either as a typed object or as raw
 * bytes, and converts lazily between the two. A value built from bytes is decoded by GetValue on
 * first read, and a value built from an object is encoded to bytes by RawValueBytes on first read.
 * Each typed accessor first checks the kind, then caches its converted result behind the single
 * valueConverted flag, which SetValue clears along with the cached bytes.
 */
using System;
using System.Linq;
using System.Security.Principal;

namespace ValdaTec.Models.Ldap
{
	public class LdapDirectoryObjectAttributeTypeAwareValue : ILdapDirectoryObjectAttributeValue
	{
		private byte[] rawBytes;
		private object rawValue;
		/// <summary>
		/// One flag serves every As* accessor: ThrowIfKindMismatch lets only the accessors matching
		/// Kind run, and the two Guid accessors fill both of their fields in one conversion.
		/// </summary>
		private bool valueConverted;

		// converted values
		private byte[] valueAsByteArray;
		private DateTime valueAsDateTime;
		private bool valueAsBoolean;
		private int valueAsInt32;
		private long valueAsInt64;
		private string valueAsString;
		private Guid valueAsGuid;
		private string valueAsNativeGuid;
		private SecurityIdentifier valueAsSid;

		// private constructors to enforce factories
		private LdapDirectoryObjectAttributeTypeAwareValue(LdapAttributeValueKind kind, object value)
		{
			Kind = kind;
			rawValue = value;
			// An empty array marks the bytes as not yet encoded; RawValueBytes fills them from
			// rawValue on demand.
			rawBytes = new byte[] { };
			valueConverted = false;
		}

		private LdapDirectoryObjectAttributeTypeAwareValue(LdapAttributeValueKind kind, byte[] rawBytes)
		{
			Kind = kind;
			rawValue = null;
			// Copied, so later changes to the caller's array do not alter this value.
			this.rawBytes = rawBytes.ToArray();
			valueConverted = false;
		}
		public static LdapDirectoryObjectAttributeTypeAwareValue FromKindAndValue(LdapAttributeValueKind kind, object value)
		{
			return new LdapDirectoryObjectAttributeTypeAwareValue(kind, value);
		}

		public static LdapDirectoryObjectAttributeTypeAwareValue FromKindAndRawBytes(LdapAttributeValueKind kind, byte[] rawBytes)
		{
			return new LdapDirectoryObjectAttributeTypeAwareValue(kind, rawBytes);
		}

		public LdapAttributeValueKind Kind { get; }

		/// <summary>
		/// Converts a typed value to a raw LDAP value for Add and Search usage.
		/// </summary>
		public byte[] RawValueBytes
		{
			get
			{
				// Encodes only when no bytes are held and a value exists, and the result is cached
				// until SetValue clears it; a null value leaves the empty array.
				if (!rawBytes.Any() && rawValue != null)
				{
					rawBytes = BytesFromKindAndValue(Kind, rawValue);
				}

				return rawBytes;
			}
		}

		public bool IsTypeAware => true;

		public byte[] AsBytes()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.ByteArray);
			if (!valueConverted)
			{
				valueAsByteArray = (byte[])GetValue() ?? new byte[0];
				valueConverted = true;
			}

			return valueAsByteArray;
		}

		public DateTime AsDateTime()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.DateTime);
			if (!valueConverted)
			{
				// A null value yields default(DateTime) instead of failing the cast.
				valueAsDateTime = (DateTime?)GetValue() ?? default(DateTime);
				valueConverted = true;
			}

			return valueAsDateTime;
		}

		public bool AsBoolean()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.Boolean);
			if (!valueConverted)
			{
				valueAsBoolean = (bool?)GetValue() ?? default(bool);
				valueConverted = true;
			}

			return valueAsBoolean;
		}

		public int AsInt32()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.Int32);
			if (!valueConverted)
			{
				valueAsInt32 = (int?)GetValue() ?? default(int);
				valueConverted = true;
			}

			return valueAsInt32;
		}

		public long AsInt64()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.Int64);
			if (!valueConverted)
			{
				valueAsInt64 = (long?)GetValue() ?? default(long);
				valueConverted = true;
			}

			return valueAsInt64;
		}

		public string AsString()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.String);
			if (!valueConverted)
			{
				// Unlike the value-type accessors, a null value is returned as null here.
				valueAsString = (string)GetValue();
				valueConverted = true;
			}

			return valueAsString;
		}

		public Guid AsGuid()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.Guid);
			if (!valueConverted)
			{
				ConvertGuidValue();
			}

			return valueAsGuid;
		}

		public string AsNativeGuid()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.Guid);
			if (!valueConverted)
			{
				ConvertGuidValue();
			}

			return valueAsNativeGuid;
		}

		public SecurityIdentifier AsSid()
		{
			ThrowIfKindMismatch(LdapAttributeValueKind.Sid);
			if (!valueConverted)
			{
				valueAsSid = (SecurityIdentifier)GetValue();
				valueConverted = true;
			}

			return valueAsSid;
		}

		public object GetValue()
		{
			// Decodes only when no typed value exists yet; the result is cached in rawValue while
			// rawBytes are kept, so both forms stay available.
			if (rawValue == null && rawBytes.Any())
			{
				rawValue = LdapDirectoryObjectAttributeTypeUnawareValue.FromRawBytes(rawBytes).GetValueAs(Kind);
			}

			return rawValue;
		}

		public void SetValue(object newValue)
		{
			rawValue = newValue;
			// Clearing the bytes makes RawValueBytes re-encode the new value, and resetting the
			// flag makes the next accessor convert afresh.
			rawBytes = new byte[0];
			valueConverted = false;
		}

		public string ToFormattedString(string formatSpecifier = null)
		{
			var value = GetValue();
			if (value == null)
			{
				return null;
			}

			switch (Kind)
			{
				case LdapAttributeValueKind.DateTime:
					var valueAsDateTime = (DateTime)value;
					// The default "s" gives the sortable pattern yyyy-MM-ddTHH:mm:ss.
					return valueAsDateTime.ToString(formatSpecifier ?? "s");

				case LdapAttributeValueKind.Sid:
					return ((SecurityIdentifier)value).Value;

				case LdapAttributeValueKind.Guid:
					var valueAsGuid = (Guid)value;
					// The default "N" gives 32 hex digits with no hyphens.
					return valueAsGuid.ToString(formatSpecifier ?? "N");

				case LdapAttributeValueKind.ByteArray:
					return Utilities.ToHexString((byte[])value);

				default:
					return value.ToString();
			}
		}

		private void ConvertGuidValue()
		{
			valueAsGuid = (Guid?)GetValue() ?? Guid.Empty;

			// AD uses a slightly different byte ordering in GUID binary values than Guid type.
			// Conversion here avoids creating this version every time we call ToString("N")
			valueAsNativeGuid = Utilities.GetReformattedObjectGuid(valueAsGuid.ToString("N")).ToString("N");

			valueConverted = true;
		}

		/// <summary>
		/// For example, calling AsInt32 on a String value throws "Attempting to access a String
		/// value as Int32".
		/// </summary>
		private void ThrowIfKindMismatch(LdapAttributeValueKind accessingAs)
		{
			if (accessingAs != Kind)
			{
				throw new InvalidCastException($"Attempting to access a {Kind} value as {accessingAs}");
			}
		}

		private static byte[] BytesFromKindAndValue(LdapAttributeValueKind kind, object value)
		{
			if (value == null)
			{
				return new byte[] { };
			}

			switch (kind)
			{
				case LdapAttributeValueKind.String:
					return System.Text.Encoding.UTF8.GetBytes((string)value);

				case LdapAttributeValueKind.DateTime:
					// Written as UTF-8 text in the pattern yyyyMMddHHmmss.0Z, so whole seconds are
					// the finest part kept.
					return System.Text.Encoding.UTF8.GetBytes(((DateTime)value).ToString("yyyyMMddHHmmss.0Z"));

				case LdapAttributeValueKind.Boolean:
					// true becomes the bytes of "TRUE" and false those of "FALSE".
					return System.Text.Encoding.UTF8.GetBytes(value.ToString().ToUpperInvariant());

				case LdapAttributeValueKind.Int32:
				case LdapAttributeValueKind.Int64:
					// Numbers go out as decimal text, for example 42 becomes the two bytes of
					// "42".
					return System.Text.Encoding.UTF8.GetBytes(value.ToString());

				case LdapAttributeValueKind.Sid:
					byte[] sidBytes = new byte[((SecurityIdentifier)value).BinaryLength];
					((SecurityIdentifier)value).GetBinaryForm(sidBytes, 0);
					return sidBytes;

				case LdapAttributeValueKind.Guid:
					return ((Guid)value).ToByteArray();

				case LdapAttributeValueKind.ByteArray:
					// Copied so the caller and this value do not share one array.
					return ((byte[])value).ToArray();

				default:
					// Any other kind, such as Unknown, cannot be encoded and throws.
					throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unhandled attribute value kind.");
			}
		}
	}
}
