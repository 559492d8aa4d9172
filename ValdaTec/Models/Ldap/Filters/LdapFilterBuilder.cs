using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Text;
using ValdaTec.Concrete.Wrappers.DotNetFramework;

namespace ValdaTec.Models.Ldap.Filters
{
	/// <summary>
	/// Enables the use of clean, readable, and syntax-proofed lambda expressions that evaluate to LDAP filter strings.
	/// </summary>
	public class LdapFilterBuilder
	{
		#region Private fields ****************************************************************************************

		private readonly LdapFilter filter;

		#endregion
		#region Constructors ******************************************************************************************

		/// <summary>
		/// Initializes a new instance of the <see cref="LdapFilterBuilder" /> class.
		/// </summary>
		public LdapFilterBuilder()
		{
			filter = new LdapFilter();
		}

		#endregion
		#region Public methods ****************************************************************************************

		/// <summary>
		/// Validates the filter components and converts them into a string.
		/// </summary>
		/// <returns>The assembled LDAP filter string.</returns>
		public string Build()
		{
			filter.Validate();

			return filter.ToString();
		}

		/// <summary>
		/// Describes how to treat multiple expressions or criteria. An operator is required if more than one criterion
		/// is provided.
		/// </summary>
		/// <param name="operatorKind">The desired operator.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder UsingOperator(LdapFilterExpressionOperator operatorKind)
		{
			filter.OperatorKind = operatorKind;
			return this;
		}

		/// <summary>
		/// Adds a sub-expression to the filter.
		/// </summary>
		/// <param name="buildAction">The <see cref="Action" /> to perform to build the sub-expression.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddExpression(Action<LdapExpressionBuilder> buildAction)
		{
			LdapExpressionBuilder builder = new LdapExpressionBuilder();

			buildAction(builder);

			filter.AddExpression(builder.Build());

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a string value.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="operatorKind">The operator.</param>
		/// <param name="value">The value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, string value)
		{
			LdapFilterCriterion criterion = new LdapFilterCriterion
			{
				AttributeName = attribute,
				OperatorKind = operatorKind
			};

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter that tests LDAPAPI1.2 transitive evaluation. Specifies a distinguished
		/// name (e.g. group) that the evaluated object (e.g. a user) must be a member of or nested within.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="value">The value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddTransitiveEvalCriterion(string attribute, DistinguishedName value)
		{
			LdapFilterTransitiveEvalCriterion criterion = new LdapFilterTransitiveEvalCriterion(attribute);

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a 32-bit <see cref="int" /> value against which an evaluation will be
		/// applied using the LDAPAPI1.2 bitwise AND filter operator.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="operatorKind">
		/// The operator used to compare the result of the bitwise AND and the value. Only bit flag
		/// operator types are used.
		/// </param>
		/// <param name="value">The bit flags value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddBitAndCriterion(string attribute, LdapFilterCriterionOperator operatorKind, int value)
		{
			LdapFilterBitAndCriterion criterion = new LdapFilterBitAndCriterion(attribute, operatorKind);

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a 32-bit <see cref="int" /> value against which an evaluation will be
		/// applied using the LDAPAPI1.2 bitwise AND filter operator.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="value">The bit flags value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddBitAndCriterion(string attribute, int value)
		{
			LdapFilterBitAndCriterion criterion = new LdapFilterBitAndCriterion(attribute);

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a 32-bit <see cref="int" /> value.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="operatorKind">The operator.</param>
		/// <param name="value">The value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, int value)
		{
			LdapFilterCriterion criterion = new LdapFilterCriterion
			{
				AttributeName = attribute,
				OperatorKind = operatorKind
			};

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a 64-bit <see cref="long" /> value.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="operatorKind">The operator.</param>
		/// <param name="value">The value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, long value)
		{
			LdapFilterCriterion criterion = new LdapFilterCriterion
			{
				AttributeName = attribute,
				OperatorKind = operatorKind
			};

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a <see cref="Guid" /> value.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="operatorKind">The operator.</param>
		/// <param name="value">The value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, Guid value)
		{
			LdapFilterCriterion criterion = new LdapFilterCriterion
			{
				AttributeName = attribute,
				OperatorKind = operatorKind
			};

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a <see cref="SecurityIdentifier" /> value.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="operatorKind">The operator.</param>
		/// <param name="value">The value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind,
			SecurityIdentifier value)
		{
			LdapFilterCriterion criterion = new LdapFilterCriterion
			{
				AttributeName = attribute,
				OperatorKind = operatorKind
			};

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a filter criterion to the filter with a binary value.
		/// </summary>
		/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
		/// <param name="operatorKind">The operator.</param>
		/// <param name="value">The value.</param>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, byte[] value)
		{
			LdapFilterCriterion criterion = new LdapFilterCriterion
			{
				AttributeName = attribute,
				OperatorKind = operatorKind
			};

			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Adds a collection of filter criteria to the filter that will assert that its enclosed user object is currently
		/// active in AD. Not for use on non-user objects due to returning positive results for accounts such as healthmailboxes
		/// and Microsoft365 sync accounts.
		/// </summary>
		/// <returns>The <see cref="LdapFilterBuilder" />.</returns>
		public LdapFilterBuilder AddActiveUserCriteria()
		{
			UsingOperator(LdapFilterExpressionOperator.And);

			AddCriterion("objectClass", LdapFilterCriterionOperator.Equal, "user");
			AddCriterion("objectCategory", LdapFilterCriterionOperator.Equal, "person");

			AddCriterion("objectClass", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.Equal, "Computer");
			AddCriterion("objectClass", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.Equal,
				"msDS-ManagedServiceAccount");
			AddCriterion("sAMAccountName", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.StartsWith,
				"healthmailbox");

			// And the object must not be disabled
			AddBitAndCriterion("userAccountControl", LdapFilterCriterionOperator.Not, 2);

			return this;
		}

		#endregion

		#region LdapExpressionBuilder **********************************************************************************
		/// <summary>
		/// An assistant builder for expressions within a filter.
		/// </summary>
		public class LdapExpressionBuilder
		{
			private readonly LdapFilterExpression expression;

			internal LdapExpressionBuilder()
			{
				expression = new LdapFilterExpression();
			}

			internal LdapFilterExpression Build()
			{
				return expression;
			}

			/// <summary>
			/// Describes how to treat multiple expressions or criteria. An operator is required if more than one criterion
			/// is provided.
			/// </summary>
			/// <param name="operatorKind">The desired operator.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder UsingOperator(LdapFilterExpressionOperator operatorKind)
			{
				expression.OperatorKind = operatorKind;
				return this;
			}

			/// <summary>
			/// Adds a sub-expression to the expression.
			/// </summary>
			/// <param name="buildAction">The <see cref="Action" /> to perform to build the sub-expression.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddExpression(Action<LdapExpressionBuilder> buildAction)
			{
				LdapExpressionBuilder builder = new LdapExpressionBuilder();

				buildAction(builder);

				expression.AddExpression(builder.Build());

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a string value.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="operatorKind">The operator.</param>
			/// <param name="value">The value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, string value)
			{
				LdapFilterCriterion criterion = new LdapFilterCriterion
				{
					AttributeName = attribute,
					OperatorKind = operatorKind
				};

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression that tests LDAPAPI1.2 transitive evaluation. Specifies a distinguished
			/// name (e.g. group) that the evaluated object (e.g. a user) must be a member of or nested within.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="value">The value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddTransitiveEvalCriterion(string attribute, DistinguishedName value)
			{
				LdapFilterTransitiveEvalCriterion criterion = new LdapFilterTransitiveEvalCriterion(attribute);

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a 32-bit <see cref="int" /> value against which an evaluation
			/// will be applied using the LDAPAPI1.2 bitwise AND filter operator.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="operatorKind">
			/// The operator used to compare the result of the bitwise AND and the value. Only bit flag
			/// operator types are used.
			/// </param>
			/// <param name="value">The bit flags value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddBitAndCriterion(string attribute, LdapFilterCriterionOperator operatorKind, int value)
			{
				LdapFilterBitAndCriterion criterion = new LdapFilterBitAndCriterion(attribute, operatorKind);

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a 32-bit <see cref="int" /> value against which an evaluation
			/// will be applied using the LDAPAPI1.2 bitwise AND filter operator.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="value">The bit flags value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddBitAndCriterion(string attribute, int value)
			{
				LdapFilterBitAndCriterion criterion = new LdapFilterBitAndCriterion(attribute);

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a 32-bit <see cref="int" /> value.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="operatorKind">The operator.</param>
			/// <param name="value">The value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, int value)
			{
				LdapFilterCriterion criterion = new LdapFilterCriterion
				{
					AttributeName = attribute,
					OperatorKind = operatorKind
				};

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a 64-bit <see cref="long" /> value.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="operatorKind">The operator.</param>
			/// <param name="value">The value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, long value)
			{
				LdapFilterCriterion criterion = new LdapFilterCriterion
				{
					AttributeName = attribute,
					OperatorKind = operatorKind
				};

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a <see cref="Guid" /> value.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="operatorKind">The operator.</param>
			/// <param name="value">The value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind, Guid value)
			{
				LdapFilterCriterion criterion = new LdapFilterCriterion
				{
					AttributeName = attribute,
					OperatorKind = operatorKind
				};

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a <see cref="SecurityIdentifier" /> value.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="operatorKind">The operator.</param>
			/// <param name="value">The value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind,
				SecurityIdentifier value)
			{
				LdapFilterCriterion criterion = new LdapFilterCriterion
				{
					AttributeName = attribute,
					OperatorKind = operatorKind
				};

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a filter criterion to the expression with a binary value.
			/// </summary>
			/// <param name="attribute">The attribute that must comply to the desired operator and value.</param>
			/// <param name="operatorKind">The operator.</param>
			/// <param name="value">The value.</param>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddCriterion(string attribute, LdapFilterCriterionOperator operatorKind,
				byte[] value)
			{
				LdapFilterCriterion criterion = new LdapFilterCriterion
				{
					AttributeName = attribute,
					OperatorKind = operatorKind
				};

				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			/// <summary>
			/// Adds a collection of filter criteria to the filter sub-expression that will assert that its enclosed user
			/// object is actice in AD. Not for use on non-user objects due to returning positive results for accounts such as
			/// healthmailboxes and Microsoft365 sync accounts.
			/// </summary>
			/// <returns>The <see cref="LdapExpressionBuilder" />.</returns>
			public LdapExpressionBuilder AddActiveUserCriteria()
			{
				UsingOperator(LdapFilterExpressionOperator.And);

				AddCriterion("objectClass", LdapFilterCriterionOperator.Equal, "user");
				AddCriterion("objectCategory", LdapFilterCriterionOperator.Equal, "person");

				AddCriterion("objectClass", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.Equal, "Computer");
				AddCriterion("objectClass", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.Equal,
					"msDS-ManagedServiceAccount");
				AddCriterion("sAMAccountName", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.StartsWith,
					"healthmailbox");
				// And the object must not be disabled
				AddBitAndCriterion("userAccountControl", LdapFilterCriterionOperator.Not, 2);

				return this;
			}
		}
		#endregion

		#region LdapFilterCriterion ************************************************************************************
		internal class LdapFilterCriterion : ILdapFilterComponent
		{
			internal string AttributeName { get; set; }
			internal LdapFilterCriterionOperator OperatorKind { get; set; }
			protected string SerializedValue { get; set; }

			internal void SetValue(string value)
			{
				// Escape all special characters in the string
				SerializedValue = EscapeOperandValue(value);
			}

			internal void SetValue(DistinguishedName value)
			{
				SerializedValue = EscapeOperandValue(value.ToString());
			}

			internal void SetValue(int value)
			{
				SerializedValue = string.Format("{0}", value);
			}

			internal void SetValue(long value)
			{
				SerializedValue = string.Format("{0}", value);
			}

			internal void SetValue(Guid value)
			{
				SetValue(value.ToByteArray());
			}

			internal void SetValue(SecurityIdentifier value)
			{
				byte[] buffer = new byte[value.BinaryLength];

				value.GetBinaryForm(buffer, 0);

				SetValue(buffer);
			}

			internal void SetValue(byte[] value)
			{
				SerializedValue = ToBinaryValueString(value) ?? "";
			}

			protected void Validate(bool validateOperator)
			{
				if (string.IsNullOrWhiteSpace(AttributeName))
				{
					throw new InvalidOperationException("LDAP filter expression criterion attribute name not set.");
				}
				if (validateOperator)
				{
					if (OperatorKind == LdapFilterCriterionOperator.NotSet)
					{
						throw new InvalidOperationException("LDAP filter expression criterion operator not set.");
					}
				}
				if (string.IsNullOrWhiteSpace(SerializedValue))
				{
					throw new InvalidOperationException("LDAP filter expression criterion value not set.");
				}
			}

			#region ILdapFilterComponent ***************************************************************************
			public virtual void Validate()
			{
				Validate(true);
			}

			public override string ToString()
			{
				string result;

				LdapFilterCriterionOperator actualOperatorKind = OperatorKind;

				bool isNegated = false;
				if ((actualOperatorKind & LdapFilterCriterionOperator.Not) == LdapFilterCriterionOperator.Not)
				{
					actualOperatorKind &= (LdapFilterCriterionOperator)~LdapFilterCriterionOperator.Not;
					isNegated = true;
				}

				switch (actualOperatorKind)
				{
					case LdapFilterCriterionOperator.StartsWith:
						result = "(" + AttributeName + LdapFilterCriterionOperatorToString(actualOperatorKind) + SerializedValue + "*)";
						break;
					case LdapFilterCriterionOperator.Contains:
						result = "(" + AttributeName + LdapFilterCriterionOperatorToString(actualOperatorKind) + "*" + SerializedValue + "*)";
						break;
					default:
						result = "(" + AttributeName + LdapFilterCriterionOperatorToString(actualOperatorKind) + SerializedValue + ")";
						break;
				}

				if (isNegated)
				{
					result = "(!" + result + ")";
				}

				return result;
			}
			#endregion

			private string EscapeOperandValue(string value)
			{
				return value
					.Replace("\\", "\\5c")
					.Replace("(", "\\28")
					.Replace(")", "\\29")
					.Replace("&", "\\26")
					.Replace("|", "\\7c")
					.Replace("=", "\\3d")
					.Replace(">", "\\3e")
					.Replace("<", "\\3c")
					.Replace("~", "\\7e")
					.Replace("*", "\\2a")
					.Replace("/", "\\2f");
			}

			private string LdapFilterCriterionOperatorToString(LdapFilterCriterionOperator operatorKind)
			{
				switch (operatorKind)
				{
					case LdapFilterCriterionOperator.StartsWith:
					case LdapFilterCriterionOperator.Contains:
					case LdapFilterCriterionOperator.Equal:
						return "=";
					case LdapFilterCriterionOperator.EndsWith:
						return "=*";
					case LdapFilterCriterionOperator.GreaterThan:
						return ">";
					case LdapFilterCriterionOperator.GreaterThanOrEqual:
						return ">=";
					case LdapFilterCriterionOperator.LessThan:
						return "<";
					case LdapFilterCriterionOperator.LessThanOrEqual:
						return "<=";
					case LdapFilterCriterionOperator.Bitwise:
						return ":=";
					default:
						throw new InvalidEnumArgumentException(nameof(operatorKind), (int)operatorKind,
							typeof(LdapFilterCriterionOperator));
				}
			}

			private string ToBinaryValueString(byte[] bytes)
			{
				char[] charArray = new char[bytes.Length * 3];
				for (int i = 0; i < bytes.Length; i++)
				{
					charArray[3 * i] = '\\';
					charArray[3 * i + 1] = Utilities.ToHexDigit(bytes[i] / 16);
					charArray[3 * i + 2] = Utilities.ToHexDigit(bytes[i] % 16);
				}

				return new string(charArray);
			}
		}
		#endregion

		#region LdapFilterBitwiseCriterion ******************************************************************************
		internal abstract class LdapFilterBitwiseCriterion : LdapFilterCriterion
		{
			protected LdapFilterBitwiseCriterion(string matchingRuleObjectIdentifier, string attributeName,
				LdapFilterCriterionOperator operatorKind = LdapFilterCriterionOperator.NotSet)
			{
				// Transitive evaluations don't have an operator. Therefore, use NotSet as the default value. Other
				// bitwise operators will be provided a non-NotSet operator
				OperatorKind = ((operatorKind & LdapFilterCriterionOperator.Not) == LdapFilterCriterionOperator.Not)
					? LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.Bitwise
					: LdapFilterCriterionOperator.Bitwise;

				AttributeName = attributeName + ":" + matchingRuleObjectIdentifier;
			}

			public override void Validate()
			{
				Validate(false);
			}
		}
		#endregion
		#region LdapFilterTransitiveEvalCriterion ************************************************************************
		internal class LdapFilterTransitiveEvalCriterion : LdapFilterBitwiseCriterion
		{
			public LdapFilterTransitiveEvalCriterion(string attributeName) :
				base("1.2.840.113556.1.4.1941", attributeName)
			{
			}
		}
		#endregion
		#region LdapFilterBitAndCriterion *******************************************************************************
		internal class LdapFilterBitAndCriterion : LdapFilterBitwiseCriterion
		{
			public LdapFilterBitAndCriterion(string attributeName, LdapFilterCriterionOperator operatorKind) :
				base("1.2.840.113556.1.4.803", attributeName, operatorKind)
			{
			}

			public LdapFilterBitAndCriterion(string attributeName) :
				base("1.2.840.113556.1.4.803", attributeName)
			{
			}
		}
		#endregion
		#region LdapFilterExpression ********************************************************************************
		internal class LdapFilterExpression : ILdapFilterComponent
		{
			private readonly List<LdapFilterCriterion> criteria;
			private readonly List<LdapFilterExpression> subExpressions;
			private readonly List<ILdapFilterComponent> orderedItems;

			internal LdapFilterExpression()
			{
				criteria = new List<LdapFilterCriterion>();
				subExpressions = new List<LdapFilterExpression>();
				orderedItems = new List<ILdapFilterComponent>();
			}

			internal LdapFilterExpressionOperator OperatorKind { get; set; }

			internal void AddCriterion(LdapFilterCriterion criterion)
			{
				criteria.Add(criterion);
				orderedItems.Add(criterion);
			}

			internal void AddExpression(LdapFilterExpression expression)
			{
				subExpressions.Add(expression);
				orderedItems.Add(expression);
			}

			private string LdapFilterExpressionOperatorToString(LdapFilterExpressionOperator operatorKind)
			{
				switch (operatorKind)
				{
					case LdapFilterExpressionOperator.And:
						return "&";
					case LdapFilterExpressionOperator.Or:
						return "|";
					default:
						throw new InvalidEnumArgumentException(nameof(operatorKind), (int)operatorKind,
							typeof(LdapFilterExpressionOperator));
				}
			}

			void ILdapFilterComponent.Validate()
			{
				if (orderedItems.Count > 1)
				{
					if (OperatorKind == LdapFilterExpressionOperator.NotSet)
					{
						throw new InvalidOperationException("LDAP filter expression operator not set.");
					}
				}
				if (!criteria.Any() && !subExpressions.Any())
				{
					throw new InvalidOperationException("LDAP filter expression has no criteria or sub-expressions.");
				}

				foreach (ILdapFilterComponent item in orderedItems)
				{
					item.Validate();
				}
			}

			public override string ToString()
			{
				if (orderedItems.Count == 1)
				{
					return orderedItems[0].ToString();
				}

				StringBuilder builder = new StringBuilder();
				builder.Append("(" + LdapFilterExpressionOperatorToString(OperatorKind));

				foreach (ILdapFilterComponent item in orderedItems)
				{
					builder.Append($"{item}");
				}

				builder.Append(")");

				return builder.ToString();
			}
		}
		#endregion
		#region LdapFilter **********************************************************************************************
		private class LdapFilter
		{
			private readonly LdapFilterExpression rootExpression;

			internal LdapFilter()
			{
				rootExpression = new LdapFilterExpression();
			}

			internal LdapFilterExpressionOperator OperatorKind
			{
				get => rootExpression.OperatorKind;
				set => rootExpression.OperatorKind = value;
			}

			internal void AddExpression(LdapFilterExpression expression)
			{
				rootExpression.AddExpression(expression);
			}

			internal void AddCriterion(LdapFilterCriterion criterion)
			{
				rootExpression.AddCriterion(criterion);
			}

			internal void Validate()
			{
				((ILdapFilterComponent)rootExpression).Validate();
			}

			public override string ToString()
			{
				return rootExpression.ToString();
			}
		}
		#endregion

		private interface ILdapFilterComponent
		{
			string ToString();

			void Validate();
		}
	}
}
