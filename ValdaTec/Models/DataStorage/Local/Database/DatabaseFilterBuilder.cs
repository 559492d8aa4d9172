/*
 * Builds a SQL WHERE clause from a tree of criteria joined by AND or OR, collecting the values of
 * most criteria as named parameters in a caller-supplied DbParameterDataList.
 * DatabaseFilterBuilder and its nested DatabaseExpressionBuilder expose fluent methods. Each
 * AddCriterion creates a DatabaseFilterCriterion that registers its parameter at once, and each
 * AddExpression runs a callback on a fresh sub-builder and appends the resulting
 * DatabaseFilterExpression. Build validates the whole tree and renders parameter references, while
 * BuildDebug renders values inline. References such as :Name_p0 are only named in the text, so it
 * needs the same list that received their values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using ValdaTec.Models.DataStorage.Local.Database.Connection;

namespace ValdaTec.Models.DataStorage.Local.Database
{
	public class DatabaseFilterBuilder
	{
		/// <summary>
		/// Shared with every criterion and sub-builder created here; parameter names embed its
		/// current Count, so all parameters of one filter must go into this one list to stay
		/// distinct.
		/// </summary>
		private readonly DbParameterDataList paramList;

		private readonly DatabaseFilter filter;

		public DatabaseFilterBuilder(DbParameterDataList paramList)
		{
			this.paramList = paramList;
			filter = new DatabaseFilter();
		}

		/// <summary>
		/// Throws InvalidOperationException if any criterion lacks a field, operator or value, or
		/// any group with several items lacks an operator. Parameters were already added by
		/// AddCriterion, so calling Build twice adds none.
		/// </summary>
		public string Build()
		{
			filter.Validate();
			return filter.ToString();
		}

		/// <summary>
		/// Runs the same checks as Build, but shows debug values (quoted strings, list contents,
		/// True or False) in place of parameter references.
		/// </summary>
		public string BuildDebug()
		{
			filter.Validate();
			return filter.ToDebugString();
		}

		/// <summary>
		/// Sets how top-level items are joined; it is required once more than one item is added and
		/// unused with exactly one.
		/// </summary>
		public DatabaseFilterBuilder UsingOperator(DbFilterExpressionOperator operatorKind)
		{
			filter.OperatorKind = operatorKind;

			return this;
		}

		/// <summary>
		/// The callback fills a new sub-builder sharing the same parameter list, and its group is
		/// appended at the current position, so output order follows call order. A callback that
		/// adds nothing makes Build throw.
		/// </summary>
		public DatabaseFilterBuilder AddExpression(Action<DatabaseExpressionBuilder> buildAction)
		{
			var subBuilder = new DatabaseExpressionBuilder(paramList);
			buildAction(subBuilder);

			filter.AddExpression(subBuilder.Build());

			return this;
		}

		/// <summary>
		/// Contains, StartsWith and EndsWith put the text inline as an escaped literal; every other
		/// operator binds it as a parameter. FieldName and OperatorKind are set in the initializer
		/// before SetValue because SetValue reads both.
		/// </summary>
		public DatabaseFilterBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, string value)
		{
			var criterion = new DatabaseFilterCriterion(paramList)
			{
				FieldName = field,
				OperatorKind = operatorKind
			};
			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		public DatabaseFilterBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, int value)
		{
			var criterion = new DatabaseFilterCriterion(paramList)
			{
				FieldName = field,
				OperatorKind = operatorKind
			};
			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		public DatabaseFilterBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, long value)
		{
			var criterion = new DatabaseFilterCriterion(paramList)
			{
				FieldName = field,
				OperatorKind = operatorKind
			};
			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Bound as the number 1 or 0.
		/// </summary>
		public DatabaseFilterBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, bool value)
		{
			var criterion = new DatabaseFilterCriterion(paramList)
			{
				FieldName = field,
				OperatorKind = operatorKind
			};
			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Converted to a round-trip string, so the string rules apply, including inline literals
		/// for the like operators.
		/// </summary>
		public DatabaseFilterBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, DateTime value)
		{
			var criterion = new DatabaseFilterCriterion(paramList)
			{
				FieldName = field,
				OperatorKind = operatorKind
			};
			criterion.SetValue(value);

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Each item becomes its own parameter; the result is a parenthesized list, as used with
		/// In.
		/// </summary>
		public DatabaseFilterBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, IEnumerable<string> values)
		{
			var criterion = new DatabaseFilterCriterion(paramList)
			{
				FieldName = field,
				OperatorKind = operatorKind
			};
			criterion.SetValue(values);

			filter.AddCriterion(criterion);

			return this;
		}
		/// <summary>
		/// Without a value the criterion passes validation only with IsNull or IsNotNull.
		/// </summary>
		public DatabaseFilterBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind)
		{
			var criterion = new DatabaseFilterCriterion(paramList)
			{
				FieldName = field,
				OperatorKind = operatorKind
			};
			criterion.SetNullValue();

			filter.AddCriterion(criterion);

			return this;
		}

		/// <summary>
		/// Offers the same criterion and nesting methods as the outer builder for one sub-group;
		/// its constructor is internal, so instances come from AddExpression callbacks.
		/// </summary>
		public class DatabaseExpressionBuilder
		{
			private readonly DbParameterDataList paramList;

			private readonly DatabaseFilterExpression expression;

			internal DatabaseExpressionBuilder(DbParameterDataList paramList)
			{
				this.paramList = paramList;
				expression = new DatabaseFilterExpression();
			}

			internal DatabaseFilterExpression Build()
			{
				return expression;
			}

			public DatabaseExpressionBuilder UsingOperator(DbFilterExpressionOperator operatorKind)
			{
				expression.OperatorKind = operatorKind;

				return this;
			}

			public DatabaseExpressionBuilder AddExpression(Action<DatabaseExpressionBuilder> buildAction)
			{
				var subBuilder = new DatabaseExpressionBuilder(paramList);
				buildAction(subBuilder);

				expression.AddExpression(subBuilder.Build());

				return this;
			}

			public DatabaseExpressionBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, string value)
			{
				var criterion = new DatabaseFilterCriterion(paramList)
				{
					FieldName = field,
					OperatorKind = operatorKind
				};
				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			public DatabaseExpressionBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, int value)
			{
				var criterion = new DatabaseFilterCriterion(paramList)
				{
					FieldName = field,
					OperatorKind = operatorKind
				};
				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			public DatabaseExpressionBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, long value)
			{
				var criterion = new DatabaseFilterCriterion(paramList)
				{
					FieldName = field,
					OperatorKind = operatorKind
				};
				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			public DatabaseExpressionBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, bool value)
			{
				var criterion = new DatabaseFilterCriterion(paramList)
				{
					FieldName = field,
					OperatorKind = operatorKind
				};
				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			public DatabaseExpressionBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, DateTime value)
			{
				var criterion = new DatabaseFilterCriterion(paramList)
				{
					FieldName = field,
					OperatorKind = operatorKind
				};
				criterion.SetValue(value);

				expression.AddCriterion(criterion);

				return this;
			}

			public DatabaseExpressionBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind, IEnumerable<string> values)
			{
				var criterion = new DatabaseFilterCriterion(paramList)
				{
					FieldName = field,
					OperatorKind = operatorKind
				};
				criterion.SetValue(values);

				expression.AddCriterion(criterion);

				return this;
			}
			public DatabaseExpressionBuilder AddCriterion(string field, DbFilterCriterionOperator operatorKind)
			{
				var criterion = new DatabaseFilterCriterion(paramList)
				{
					FieldName = field,
					OperatorKind = operatorKind
				};
				criterion.SetNullValue();

				expression.AddCriterion(criterion);

				return this;
			}
		}

		/// <summary>
		/// One comparison of a field against a value. SerializedValue holds the text Build emits (a
		/// parameter reference, an inline literal or a list), and DebugValue holds the readable
		/// form.
		/// </summary>
		internal class DatabaseFilterCriterion : IDatabaseFilterComponent
		{
			private readonly DbParameterDataList paramList;

			internal DatabaseFilterCriterion(DbParameterDataList paramList)
			{
				this.paramList = paramList;
			}

			/// <summary>
			/// Like operators are tested with HasFlag, so a negated one (Not combined with
			/// Contains, for example) also keeps the raw text, which ToString later escapes and
			/// wraps. The debug form is always quoted, so abc becomes 'abc'.
			/// </summary>
			internal void SetValue(string value)
			{
				if (OperatorKind.HasFlag(DbFilterCriterionOperator.StartsWith)
				|| OperatorKind.HasFlag(DbFilterCriterionOperator.Contains)
				|| OperatorKind.HasFlag(DbFilterCriterionOperator.EndsWith))
					SerializedValue = value;
				else
					ParameterizeValue(value);

				DebugValue = "'" + value + "'";
			}

			internal void SetValue(int value)
			{
				ParameterizeValue(value);

				DebugValue = value.ToString();
			}

			internal void SetValue(long value)
			{
				ParameterizeValue(value);

				DebugValue = value.ToString();
			}

			/// <summary>
			/// Reuses the long overload to bind 1 or 0, then overwrites the debug value with True
			/// or False.
			/// </summary>
			internal void SetValue(bool value)
			{
				SetValue(value ? 1L : 0L);

				DebugValue = value.ToString();
			}

			internal void SetValue(DateTime value)
			{
				SetValue(value.ToString("O"));
			}

			/// <summary>
			/// Names carry no _p, just the list's count before each add. Example: field a.b, 2
			/// existing parameters and items x, y give a_b_2 and a_b_3 and the text (:a_b_2,
			/// :a_b_3). An empty sequence yields (), which passes validation.
			/// </summary>
			internal void SetValue(IEnumerable<string> values)
			{
				var valueList = values.ToList();
				var paramName = FieldName.Replace(".", "_");
				var paramRefs = new List<string>(valueList.Count);

				for (var i = 0; i < valueList.Count; i++)
				{
					var itemParamName = paramName + "_" + paramList.Count;
					paramList.Add(itemParamName, valueList[i]);
					paramRefs.Add(":" + itemParamName);
				}

				SerializedValue = "(" + string.Join(", ", paramRefs) + ")";
				DebugValue = "(" + string.Join(", ", valueList) + ")";
			}

			/// <summary>
			/// ToString then omits the value, giving text such as Field IS NULL.
			/// </summary>
			internal void SetNullValue()
			{
				SerializedValue = null;
				DebugValue = null;
			}

			internal string FieldName { get; set; }

			internal DbFilterCriterionOperator OperatorKind { get; set; }

			private string SerializedValue { get; set; }

			private string DebugValue { get; set; }

			/// <summary>
			/// The name is the field with dots turned into underscores, then _p and the list's
			/// count before adding. Example: Users.Name with 4 existing parameters gives
			/// Users_Name_p4 and the text :Users_Name_p4.
			/// </summary>
			private void ParameterizeValue(object value)
			{
				var paramName = FieldName.Replace(".", "_") + "_p" + paramList.Count;

				paramList.Add(paramName, value);

				SerializedValue = ":" + paramName;
			}

			/// <summary>
			/// Doubles single quotes for inline literals; debug output and null are returned
			/// unchanged.
			/// </summary>
			private static string EscapeLiteral(string text, bool debug)
			{
				return debug || text == null ? text : text.Replace("'", "''");
			}

			/// <summary>
			/// Null or blank values are accepted only for IsNull and IsNotNull. The operator check
			/// can be skipped through the argument, though Validate() always requests it.
			/// </summary>
			private void Validate(bool validateOperator)
			{
				if (string.IsNullOrWhiteSpace(FieldName))
					throw new InvalidOperationException("Database filter expression criterion field name not set.");

				if (validateOperator)
				{
					if (OperatorKind == DbFilterCriterionOperator.NotSet)
						throw new InvalidOperationException("Database filter expression criterion operator not set.");
				}
				
				if (string.IsNullOrWhiteSpace(SerializedValue) && !OperatorKind.HasFlag(DbFilterCriterionOperator.IsNull) && !OperatorKind.HasFlag(DbFilterCriterionOperator.IsNotNull))
					throw new InvalidOperationException("Database filter expression criterion value not set.");
			}

			public virtual void Validate()
			{
				Validate(true);
			}

			/// <summary>
			/// Clears the Not bit so the switch sees the base operator, then prefixes NOT; Not with
			/// Equal gives NOT Name = :Name_p0.
			/// </summary>
			public string ToString(bool debug)
			{
				var value = debug ? DebugValue : SerializedValue;
				var expression = OperatorKind;

				var negate = false;
				if ((expression & DbFilterCriterionOperator.Not) == DbFilterCriterionOperator.Not)
				{
					expression &= ~DbFilterCriterionOperator.Not;
					negate = true;
				}

				string whereClause;
				switch (expression)
				{
					// Rendered as a range rather than LIKE: the upper bound raises the last
					// character by one, so abc gives Field >= 'abc' AND Field < 'abd'.
					case DbFilterCriterionOperator.StartsWith:
						var lastValueChar = value.Last();
						var standinMaxLastValueChar = (char) (lastValueChar + 1);
						var startsWithMaxValue = value.Substring(0, value.Length - 1) + standinMaxLastValueChar;

						whereClause = $"({FieldName} >= '{EscapeLiteral(value, debug)}') AND ({FieldName} < '{EscapeLiteral(startsWithMaxValue, debug)}')";

						break;

					// EndsWith puts a wildcard only before the value; Contains puts one on both
					// sides.
					case DbFilterCriterionOperator.EndsWith:
						whereClause = $"{FieldName} {DbFilterCriterionOperatorToString(expression)} '%{EscapeLiteral(value, debug)}'";

						break;

					case DbFilterCriterionOperator.Contains:
						whereClause = $"{FieldName} {DbFilterCriterionOperatorToString(expression)} '%{EscapeLiteral(value, debug)}%'";

						break;

					// Covers comparisons, In and the null checks, joining the field, the operator
					// text and the value when there is one. Operators with no mapping throw
					// InvalidEnumArgumentException.
					default:
						whereClause = value == null
							? $"{FieldName} {DbFilterCriterionOperatorToString(expression)}"
							: $"{FieldName} {DbFilterCriterionOperatorToString(expression)} {value}";

						break;
				}

				if (negate)
				{
					whereClause = "NOT " + whereClause;
				}

				return whereClause;
			}

			/// <summary>
			/// StartsWith is mapped to LIKE here, but ToString renders it as a range without
			/// calling this.
			/// </summary>
			private string DbFilterCriterionOperatorToString(DbFilterCriterionOperator operatorKind)
			{
				switch (operatorKind)
				{
					case DbFilterCriterionOperator.StartsWith:
					case DbFilterCriterionOperator.EndsWith:
					case DbFilterCriterionOperator.Contains:
						return "LIKE";

					case DbFilterCriterionOperator.Equal:
						return "=";

					case DbFilterCriterionOperator.GreaterThan:
						return ">";

					case DbFilterCriterionOperator.GreaterThanOrEqual:
						return ">=";

					case DbFilterCriterionOperator.LessThan:
						return "<";

					case DbFilterCriterionOperator.LessThanOrEqual:
						return "<=";

					case DbFilterCriterionOperator.In:
						return "IN";

					case DbFilterCriterionOperator.IsNull:
						return "IS NULL";

					case DbFilterCriterionOperator.IsNotNull:
						return "IS NOT NULL";

					default:
						throw new InvalidEnumArgumentException(nameof(operatorKind), (int) operatorKind,
							typeof(DbFilterCriterionOperator));
				}
			}
		}

		/// <summary>
		/// A group of criteria and nested groups joined by one operator; orderedItems keeps
		/// everything in the order added, which is the order rendered.
		/// </summary>
		internal class DatabaseFilterExpression : IDatabaseFilterComponent
		{
			private readonly List<DatabaseFilterCriterion> criteria;
			private readonly List<DatabaseFilterExpression> subExpressions;
			private readonly List<IDatabaseFilterComponent> orderedItems;

			internal DatabaseFilterExpression()
			{
				criteria = new List<DatabaseFilterCriterion>();
				subExpressions = new List<DatabaseFilterExpression>();
				orderedItems = new List<IDatabaseFilterComponent>();
			}

			internal DbFilterExpressionOperator OperatorKind { get; set; }


			internal void AddCriterion(DatabaseFilterCriterion criterion)
			{
				criteria.Add(criterion);
				orderedItems.Add(criterion);
			}

			internal void AddExpression(DatabaseFilterExpression expression)
			{
				subExpressions.Add(expression);
				orderedItems.Add(expression);
			}

			/// <summary>
			/// An explicit interface method, so it is reached through the interface, as
			/// DatabaseFilter.Validate does. It fails on an empty group or on several items without
			/// And or Or, then validates each child, so nested errors surface too.
			/// </summary>
			void IDatabaseFilterComponent.Validate()
			{
				if (orderedItems.Count > 1 && OperatorKind == DbFilterExpressionOperator.NotSet)
					throw new InvalidOperationException("Database filter expression operator not set.");

				if (!criteria.Any() && !subExpressions.Any())
					throw new InvalidOperationException("Database filter expression has no criteria or sub-expressions.");

				foreach (var component in orderedItems)
					component.Validate();
			}

			/// <summary>
			/// A single item is returned bare, with no parentheses and no operator. Several items
			/// are joined and wrapped, such as (a = :a_p0 OR b = :b_p1); nested groups render the
			/// same way inside their parent.
			/// </summary>
			public string ToString(bool debug)
			{
				if (orderedItems.Count == 1)
				{
					return orderedItems[0].ToString(debug);
				}
				else
				{
					var builder = new StringBuilder();
					builder.Append("(");

					for (var x = 0; x < orderedItems.Count; x++)
					{
						builder.Append(orderedItems[x].ToString(debug));

						if (x < orderedItems.Count - 1)
							builder.Append(" " + DbFilterExpressionOperatorToString(OperatorKind) + " ");
					}

					builder.Append(")");

					return builder.ToString();
				}
			}

			private string DbFilterExpressionOperatorToString(DbFilterExpressionOperator operatorKind)
			{
				switch (operatorKind)
				{
					case DbFilterExpressionOperator.And:
						return "AND";

					case DbFilterExpressionOperator.Or:
						return "OR";

					default:
						throw new InvalidEnumArgumentException(nameof(operatorKind), (int) operatorKind,
							typeof(DbFilterExpressionOperator));
				}
			}
		}

		/// <summary>
		/// Holds the root group that the outer builder's methods write into directly.
		/// </summary>
		private class DatabaseFilter
		{
			private readonly DatabaseFilterExpression rootExpression;

			internal DatabaseFilter()
			{
				rootExpression = new DatabaseFilterExpression();
			}

			internal DbFilterExpressionOperator OperatorKind
			{
				get
				{
					return rootExpression.OperatorKind;
				}
				set
				{
					rootExpression.OperatorKind = value;
				}
			}

			internal void AddExpression(DatabaseFilterExpression expression)
			{
				rootExpression.AddExpression(expression);
			}

			internal void AddCriterion(DatabaseFilterCriterion criterion)
			{
				rootExpression.AddCriterion(criterion);
			}

			internal void Validate()
			{
				((IDatabaseFilterComponent)rootExpression).Validate();
			}

			public override string ToString()
			{
				return rootExpression.ToString(false);
			}

			public string ToDebugString()
			{
				return rootExpression.ToString(true);
			}
		}

		/// <summary>
		/// Lets a group validate and render its children without knowing whether each is a
		/// criterion or a nested group.
		/// </summary>
		private interface IDatabaseFilterComponent
		{
			string ToString(bool debug);

			void Validate();
		}
	}
}
