using ValdaTec;
using System;
using System.Text;

namespace ValdaTec.Models.Ldap
{
	/// <summary>
	/// Represents a raw relative distinguished name (RDN).
	/// </summary>
	/// <see href="https://msdn.microsoft.com/en-us/library/aa366101.aspx">MS Learn Escape Characters in DNs (escaping with backslashes)</see> 
	/// <see href="https://msdn.microsoft.com/en-us/library/cc807167.aspx">MS Learn Identifying Anomalous DN Attribute Values</see>
	/// <see href="https://msdn.microsoft.com/en-us/library/cc223304.aspx">[MS-ADTS] 3.1 Attribute Syntaxes and Encodings - Directory String</see>
	public class RelativeDistinguishedName
	{
		private string nameType;
		private string value;
		private string renderedText;
		private string renderedDisplayText;

		/// <param name="isEscaped">True if this already an escaped relative distinguished name.</param>
		private RelativeDistinguishedName(bool isEscaped)
		{
			this.IsEscaped = isEscaped;
		}

		/// <param name="isEscaped">True if this already an escaped relative distinguished name.</param>
		/// <param name="rdn">Original string representing a relative distinguished name (RDN).</param>
		private RelativeDistinguishedName(string rdn, bool isEscaped)
			: this(isEscaped)
		{
			this.InitData(rdn);
		}

		/// <param name="isEscaped">True if this already an escaped relative distinguished name.</param>
		/// <param name="type">The name type of the RDN.  Examples: C, O, OU, CN, UID, SN, T, DC, L, UrnOid, E, I, ST</param>
		/// <param name="value">The values of the RDN. If more than one, they should be separated and quoted.</param>
		private RelativeDistinguishedName(string type, string value, bool isEscaped)
			: this(isEscaped)
		{
			this.InitData(type, value);
		}

		/// <param name="rdn">Original string representing a relative distinguished name (RDN).</param>
		public static RelativeDistinguishedName Create(string rdn)
		{
			return new RelativeDistinguishedName(rdn, false);
		}

		/// <param name="type">The name type of the RDN.  Examples: C, O, OU, CN, UID, SN, T, DC, L, UrnOid, E, I, ST</param>
		/// <param name="value">The values of the RDN. If more than one, they should be separated and qouted.</param>
		public static RelativeDistinguishedName Create(string type, string value)
		{
			return new RelativeDistinguishedName(type, value, false);
		}

		/// <param name="rdn">Already escaped string representing a relative distinguished name (RDN).</param>
		public static RelativeDistinguishedName CreateEscaped(string rdn)
		{
			return new RelativeDistinguishedName(rdn, true);
		}

		/// <param name="type">The name type of the RDN (already escaped). Examples: C, O, OU, CN, UID, SN, T, DC, L,
		/// UrnOid, E, I, ST</param>
		/// <param name="value">The values of the RDN (already escaped). If more than one, they should be separated and
		/// qouted.</param>
		public static RelativeDistinguishedName CreateEscaped(string type, string value)
		{
			return new RelativeDistinguishedName(type, value, true);
		}

		/// <summary>
		/// Gets a boolean value indicating whether the relative distinguished name contained in this RelativeDistinguishedName is escaped.
		/// </summary>
		public bool IsEscaped { get; }

		/// <summary>
		/// Gets the boolean value indicating whether the <see cref="NameType"/> for this RDN object has a value of DC.
		/// </summary>
		public bool IsDomainComponent => string.Equals(this.NameType, "DC");

		/// <summary>
		/// Gets the name type of the relative distinguished name value.
		/// </summary>
		/// <remarks>Conversion to upper ensures uniqueness of use and comparison.</remarks>
		public string NameType
		{
			get => this.nameType;
			set
			{
				this.nameType = value.ToUpper();
				this.renderedText = null;
				this.renderedDisplayText = null;
			}
		}

		/// <summary>
		/// Gets the RDN value.
		/// </summary>
		public string Value
		{
			get => this.value;
			private set
			{
				this.value = value;
				this.renderedText = null;
				this.renderedDisplayText = null;
			}
		}

		public override string ToString()
		{
			if (string.IsNullOrWhiteSpace(this.renderedText))
			{
				string rdn = string.IsNullOrWhiteSpace(this.NameType) ?
					this.Value :
					this.NameType + "=" + this.Value;
				this.renderedText = this.IsEscaped ? rdn : EscapeRelativeDistinguishedName(rdn);
			}

			return this.renderedText;
		}

		public string ToDisplayString()
		{
			if (string.IsNullOrWhiteSpace(this.renderedDisplayText))
			{
				this.renderedDisplayText = UnEscapeRelativeDistinguishedNameForDisplayOnly(this.ToString())
					.Replace(this.NameType + "=", string.Empty);
			}

			return this.renderedDisplayText;
		}

		private void InitData(string rdn)
		{
			if (string.Equals(rdn, "rootDSE"))
			{
				this.NameType = string.Empty;
				this.Value = rdn;
			}
			else
			{
				this.InitData(GetRdnNameType(EnsureRdnHasNameType(rdn, "CN")), EnsureRdnDoesNotHaveNameType(rdn));
			}
		}

		private void InitData(string newNameType, string newNameValue)
		{
			this.NameType = newNameType;
			this.Value = newNameValue;
		}

		private static string GetRdnNameType(string name)
		{
			if (name != null)
			{
				string rdn = name.Replace(" ", string.Empty);
				int equalsIndex = rdn.IndexOf('=');
				if ((equalsIndex > 0)
					&& (equalsIndex < (rdn.Length - 1))
					&& LdapStringUtils.HasNameType(rdn))
				{
					return rdn.Substring(0, equalsIndex);
				}
			}

			return string.Empty;
		}

		private static string EnsureRdnHasNameType(string name, string type)
		{
			string nameType = GetRdnNameType(name);
			return string.IsNullOrWhiteSpace(nameType) ? type + "=" + name : name;
		}

		private static string EnsureRdnDoesNotHaveNameType(string name)
		{
			if (name == null)
			{
				return string.Empty;
			}

			int equalsIndex = name.IndexOf('=');
			bool hasNameType = (equalsIndex > 0) && (equalsIndex < (name.Length - 1));
			return hasNameType ? name.Substring(equalsIndex + 1) : name;
		}

		/// <remarks>[MS-ADTS] 3.1.1.3.1.10 Naming Constraints</remarks>
		private static string EscapeRelativeDistinguishedName(string rdn)
		{
			if (!DoesRelativeDistinguishedNameNeedEscape(rdn))
			{
				return rdn ?? string.Empty;
			}

			string nameType = GetRdnNameType(rdn);
			string value = EnsureRdnDoesNotHaveNameType(rdn);

			StringBuilder escapedValue = new StringBuilder();
			for (int i = 0; i < value.Length; i++)
			{
				if (IsSpecialChar(value[i]))
				{
					escapedValue.Append('\\');
					escapedValue.Append(value[i]);
				}
				else if (IsControlChar(value[i]))
				{
					escapedValue.AppendFormat("\\{0:X2}", (int)value[i]);
				}
				else
				{
					escapedValue.Append(value[i]);
				}
			}

			value = escapedValue.ToString();

			// Correct whitespace placement (needs another "\" on either leading or trailing space)
			// https://msdn.microsoft.com/en-us/library/aa366101.aspx
			if (value[0] == ' ')
			{
				value = value.Insert(0, "\\");
			}

			if ((value[value.Length - 1] == ' ') &&
				(value.Length == 1 || !(value[value.Length - 2] == '\\')))
			{
				value = value.Insert(value.Length - 1, "\\");
			}

			if (!string.IsNullOrWhiteSpace(nameType))
			{
				return nameType + "=" + value;
			}

			return value;
		}

		private static bool DoesRelativeDistinguishedNameNeedEscape(string rdn)
		{
			string value = EnsureRdnDoesNotHaveNameType(rdn);
			if (value.Length == 0)
			{
				return false;
			}

			if (value[0] == ' ')
			{
				return true;
			}

			// Trailing whitespace can have a leading backslash (e.g. CN=\ )
			int endValueIndex = value.Length;
			if (value[value.Length - 1] == ' ')
			{
				if (value.Length == 1 || value[value.Length - 2] != '\\')
				{
					return true;
				}

				endValueIndex -= 3;
			}

			for (int i = 0; i < value.Length; ++i)
			{
				if (i == 0)
				{
					// Check first character which could be a space
					if ((value[i] == '\\') &&
						(value.Length == 1 || (!CharNeedsEscaping(value[i + 1])
											&& !(value[i + 1] == ' '))))
					{
						return true;
					}
				}
				else
				{
					if (CharNeedsEscaping(value[i]) && value[i - 1] != '\\')
					{
						bool hasValidLeadingEscape = (value[i] == '\\' && i < value.Length - 1) && (
							CharNeedsEscaping(value[i + 1])
							|| (Utilities.IsHexDigit(value[i + 1]) && value.Length > i + 2 && Utilities.IsHexDigit(value[i + 2]))
							|| (value[i + 1] == ' ' && i >= endValueIndex));
						if (!hasValidLeadingEscape)
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		private static bool IsSpecialChar(char c)
		{
			return c == ',' || c == '=' || c == '+' || c == '<' || c == '>' || c == '#' || c == ';'
				|| c == '\\' || c == '\"';
		}

		private static bool IsControlChar(char c)
		{
			return c < 32;
		}

		private static bool CharNeedsEscaping(char c)
		{
			return IsSpecialChar(c) || IsControlChar(c);
		}
		
		/// <remarks>Other delimiters such as ',' or '+' would conflict with escape information.</remarks>
		public static string UnEscapeRelativeDistinguishedNameForDisplayOnly(string rdn)
		{
			string nameType = GetRdnNameType(rdn);
			string value = EnsureRdnDoesNotHaveNameType(rdn);

			StringBuilder unescapedValue = new StringBuilder();
			for (int i = 0; i < value.Length;)
			{
				if (value[i] == '\\')
				{
					++i;
					if (Utilities.IsHexDigit(value[i]) && i < value.Length)
					{
						char c1 = value[i];

						++i;
						char c2 = value[i];

						byte b = byte.Parse($"{c1}{c2}", System.Globalization.NumberStyles.AllowHexSpecifier);
						if (b >= 32)
						{
							unescapedValue.Append(Convert.ToChar(b));
						}
						else
						{
							// Add it back if it's not a valid ASCII character
							unescapedValue.Append('\\');
							unescapedValue.Append(c1);
							unescapedValue.Append(c2);
						}

						++i;
					}
					else
					{
						// There's no hex character following the "\", so just add the value to the building array
						unescapedValue.Append(value[i]);
						++i;
					}
				}
				else
				{
					unescapedValue.Append(value[i]);
					++i;
				}
			}

			value = unescapedValue.ToString();
			if (value.Length >= 2)
			{
				if (value[0] == '\\' && value[1] == ' ')
				{
					value = value.Remove(0, 1);
				}

				if (value[value.Length - 2] == '\\' && value[value.Length - 1] == ' ')
				{
					value = value.Remove(value.Length - 2, 1);
				}
			}

			if (!string.IsNullOrWhiteSpace(nameType))
			{
				return nameType + "=" + value;
			}

			return value;
		}
	}
}
