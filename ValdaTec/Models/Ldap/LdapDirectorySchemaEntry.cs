/*
 * Describes one directory schema attribute and derives its LdapAttributeValueKind from the stored
 * OM syntax, attribute syntax and range bounds. ValueKind computes this mapping once on first read
 * and caches it in a nullable field.
 */
using System.Collections.Generic;

namespace ValdaTec.Models.Ldap
{
	public class LdapDirectorySchemaEntry
	{
		private LdapAttributeValueKind? valueKind;

		public LdapDirectorySchemaEntry(
			string name,
			string ldapAttributeName,
			long omSyntax,
			string attributeSyntax,
			int? rangeLower,
			int? rangeUpper)
		{
			Name = name;
			LdapAttributeName = ldapAttributeName;
			OmSyntax = omSyntax;
			AttributeSyntax = attributeSyntax;
			RangeLower = rangeLower;
			RangeUpper = rangeUpper;
		}

		public string Name { get; }

		public string LdapAttributeName { get; }

		public long OmSyntax { get; }

		public string AttributeSyntax { get; }

		public int? RangeLower { get; }

		public int? RangeUpper { get; }

		public LdapAttributeValueKind ValueKind
		{
			get
			{
				if (!valueKind.HasValue)
				{
					valueKind = MapAttributeValueKind();
				}

				return valueKind.Value;
			}
		}

		/// <summary>
		/// Compares OM Syntax and Attribute Syntax values to determine the value kind.
		/// </summary>
		/// <returns>LdapAttributeValueKind, or Unknown for unhandled syntax values.</returns>
		private LdapAttributeValueKind MapAttributeValueKind()
		{
			// Any OmSyntax not matched below leaves the result as Unknown.
			var kind = LdapAttributeValueKind.Unknown;

			// 6.14.2 Directory Schema Constraints
			// (https://msdn.microsoft.com/en-us/library/dn598556.aspx)
			switch (OmSyntax)
			{
				case 1: // (Boolean)
					kind = LdapAttributeValueKind.Boolean;
					break;

				case 2: // (Integer)
				case 10: // (Enumerated)
					kind = LdapAttributeValueKind.Int32;
					break;

				case 6:
				case 18:
				case 19:
				case 20:
				case 22:
				case 27:
				case 64:
				case 66:
					kind = LdapAttributeValueKind.String;
					break;

				case 23:
				case 24:
					kind = LdapAttributeValueKind.DateTime;
					break;

				case 65:
					kind = LdapAttributeValueKind.Int64;
					break;

				// For these OM syntax codes the kind depends on AttributeSyntax, and an unmatched
				// string falls back to ByteArray.
				case 4:
				case 127:
					switch (AttributeSyntax)
					{
						case "2.5.5.1":
						case "2.5.5.7":
							kind = LdapAttributeValueKind.String;
							break;

						case "2.5.5.10":
							// Only a fixed length of exactly 16 on both bounds is read as a Guid;
							// a missing bound counts as 0, so RangeLower 16 with RangeUpper null
							// gives ByteArray.
							if (RangeLower.GetValueOrDefault() == 16 && RangeUpper.GetValueOrDefault() == 16)
							{
								kind = LdapAttributeValueKind.Guid;
							}
							else
							{
								kind = LdapAttributeValueKind.ByteArray;
							}
							break;

						case "2.5.5.17":
							kind = LdapAttributeValueKind.Sid;
							break;

						default:
							kind = LdapAttributeValueKind.ByteArray;
							break;
					}
					break;
			}

			return kind;
		}
	}
}
