using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ValdaTec.InternalLibraries.Diffing
{
    /// <summary>
    /// Compares two object graphs property by property and describes the differences as JSON.
    /// The result mirrors the object structure (property names as in the classes, e.g. <c>$.General.CmpTriggerHour</c>);
    /// a changed value is written as <c>{ "Old": ..., "New": ... }</c>; arrays whose element type has an identifier
    /// comparer in <see cref="Options.ArrayEqualityComparers"/> are compared item by item. Returns null when equal.
    /// Public properties are compared, non-public ones only with <see cref="IncludeAttribute"/>; properties with
    /// <see cref="IgnoreInDifferAttribute"/> or <see cref="JsonIgnoreAttribute"/> are skipped; values of properties with
    /// <see cref="RedactValueAttribute"/> are never written.
    /// </summary>
    public class JsonDiffer : IJsonDiffer
    {
        public const string OldValueName = "Old";
        public const string NewValueName = "New";

        private readonly Options options;
        private readonly JsonSerializer serializer;
        private readonly JsonSerializer comparisonSerializer;

        public JsonDiffer(Options options)
        {
            this.options = options ?? new Options();
            serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new RedactingContractResolver(this.options.RedactedValueText),
                Converters = { new StringEnumConverter() }
            });
            comparisonSerializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Converters = { new StringEnumConverter() }
            });
        }

        public JToken Diff<T>(T existing, T updates)
        {
            return DiffValues(existing, updates, typeof(T), false, 0);
        }

        private JToken DiffValues(object existing, object updates, Type declaredType, bool redact, int depth)
        {
            if (existing == null && updates == null)
            {
                return null;
            }

            if (existing == null || updates == null)
            {
                return ValueChange(existing, updates, redact);
            }

            var type = updates.GetType();
            if (existing.GetType() != type || IsSimple(type) || depth >= options.MaxDepth)
            {
                return ValuesDiffer(existing, updates) ? ValueChange(existing, updates, redact) : null;
            }

            if (existing is IDictionary existingDictionary && updates is IDictionary updatedDictionary)
            {
                return DiffDictionaries(existingDictionary, updatedDictionary, redact, depth);
            }

            if (existing is IEnumerable existingItems && updates is IEnumerable updatedItems)
            {
                return DiffSequences(existingItems, updatedItems, GetElementType(type), redact, depth);
            }

            return DiffObjects(existing, updates, type, redact, depth);
        }

        private JToken DiffObjects(object existing, object updates, Type type, bool redact, int depth)
        {
            var result = new JObject();

            foreach (var property in GetComparedProperties(type))
            {
                var redactProperty = redact || property.IsDefined(typeof(RedactValueAttribute), true);
                var childDiff = DiffValues(property.GetValue(existing, null), property.GetValue(updates, null),
                    property.PropertyType, redactProperty, depth + 1);

                if (childDiff != null)
                {
                    result[property.Name] = childDiff;
                }
            }

            return result.HasValues ? result : null;
        }

        private JToken DiffDictionaries(IDictionary existing, IDictionary updates, bool redact, int depth)
        {
            var result = new JObject();

            foreach (var key in existing.Keys.Cast<object>().Union(updates.Keys.Cast<object>()))
            {
                var name = Convert.ToString(key);
                var childDiff = DiffValues(existing.Contains(key) ? existing[key] : null,
                    updates.Contains(key) ? updates[key] : null, typeof(object), redact, depth + 1);

                if (childDiff != null)
                {
                    result[name] = childDiff;
                }
            }

            return result.HasValues ? result : null;
        }

        private JToken DiffSequences(IEnumerable existing, IEnumerable updates, Type elementType, bool redact, int depth)
        {
            var oldItems = existing.Cast<object>().ToList();
            var newItems = updates.Cast<object>().ToList();

            var comparer = FindComparer(elementType);
            if (comparer == null)
            {
                return ValuesDiffer(oldItems, newItems) ? ValueChange(oldItems, newItems, redact) : null;
            }

            var result = new JArray();
            var matched = new HashSet<object>(ReferenceEqualityComparer.Instance);

            foreach (var oldItem in oldItems)
            {
                var newItem = newItems.FirstOrDefault(x => !matched.Contains(x) && comparer.Equals(oldItem, x));
                if (newItem == null)
                {
                    result.Add(ItemChange("Removed", comparer.GetIdentifierData(oldItem), ToToken(oldItem, redact)));
                    continue;
                }

                matched.Add(newItem);
                var itemDiff = DiffValues(oldItem, newItem, elementType, redact, depth + 1);
                if (itemDiff != null)
                {
                    result.Add(ItemChange("Changed", comparer.GetIdentifierData(newItem), itemDiff));
                }
            }

            foreach (var newItem in newItems.Where(x => !matched.Contains(x)))
            {
                result.Add(ItemChange("Added", comparer.GetIdentifierData(newItem), ToToken(newItem, redact)));
            }

            return result.HasValues ? result : null;
        }

        private static JObject ItemChange(string change, Tuple<string, string> identifier, JToken details)
        {
            return new JObject
            {
                ["Change"] = change,
                ["Id"] = identifier?.Item1,
                ["Name"] = identifier?.Item2,
                ["Details"] = details
            };
        }

        private JObject ValueChange(object existing, object updates, bool redact)
        {
            return new JObject
            {
                [OldValueName] = ToToken(existing, redact),
                [NewValueName] = ToToken(updates, redact)
            };
        }

        private JToken ToToken(object value, bool redact)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }

            if (redact)
            {
                return new JValue(options.RedactedValueText);
            }

            return JToken.FromObject(value, serializer);
        }

        private bool ValuesDiffer(object existing, object updates)
        {
            var existingToken = existing == null ? JValue.CreateNull() : JToken.FromObject(existing, comparisonSerializer);
            var updatedToken = updates == null ? JValue.CreateNull() : JToken.FromObject(updates, comparisonSerializer);
            return !JToken.DeepEquals(existingToken, updatedToken);
        }

        private IIdentifierEqualityComparer FindComparer(Type elementType)
        {
            if (elementType == null || options.ArrayEqualityComparers == null)
            {
                return null;
            }

            if (options.ArrayEqualityComparers.TryGetValue(elementType, out var comparer))
            {
                return comparer;
            }

            return options.ArrayEqualityComparers
                .Where(x => x.Key.IsAssignableFrom(elementType))
                .Select(x => x.Value)
                .FirstOrDefault();
        }

        private static IEnumerable<PropertyInfo> GetComparedProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Where(p => p.GetGetMethod(true) != null)
                .Where(p => p.GetGetMethod(false) != null || p.IsDefined(typeof(IncludeAttribute), true))
                .Where(p => !p.IsDefined(typeof(IgnoreInDifferAttribute), true))
                .Where(p => !p.IsDefined(typeof(JsonIgnoreAttribute), true) || p.IsDefined(typeof(IncludeAttribute), true))
                .GroupBy(p => p.Name)
                .Select(g => g.First());
        }

        private static Type GetElementType(Type sequenceType)
        {
            if (sequenceType.IsArray)
            {
                return sequenceType.GetElementType();
            }

            var enumerableInterface = sequenceType.IsGenericType && sequenceType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? sequenceType
                : sequenceType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

            return enumerableInterface?.GetGenericArguments()[0] ?? typeof(object);
        }

        private static bool IsSimple(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            return underlying.IsPrimitive
                   || underlying.IsEnum
                   || underlying == typeof(string)
                   || underlying == typeof(decimal)
                   || underlying == typeof(DateTime)
                   || underlying == typeof(DateTimeOffset)
                   || underlying == typeof(TimeSpan)
                   || underlying == typeof(Guid)
                   || underlying == typeof(Uri)
                   || typeof(JToken).IsAssignableFrom(underlying)
                   || typeof(Type).IsAssignableFrom(underlying);
        }

        /// <summary>
        /// Writes properties marked with <see cref="RedactValueAttribute"/> as the redaction text.
        /// </summary>
        private sealed class RedactingContractResolver : DefaultContractResolver
        {
            private readonly string redactedText;

            public RedactingContractResolver(string redactedText)
            {
                this.redactedText = redactedText;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member.IsDefined(typeof(RedactValueAttribute), true))
                {
                    property.PropertyType = typeof(string);
                    property.ValueProvider = new FixedValueProvider(redactedText);
                    property.Converter = null;
                }

                return property;
            }
        }

        private sealed class FixedValueProvider : IValueProvider
        {
            private readonly string value;

            public FixedValueProvider(string value)
            {
                this.value = value;
            }

            public void SetValue(object target, object value)
            {
                throw new NotSupportedException("Redacted values are written only.");
            }

            public object GetValue(object target) => value;
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
