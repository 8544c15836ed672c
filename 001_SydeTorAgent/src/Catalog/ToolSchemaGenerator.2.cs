/*
 * Turns a CLR type into a JSON Schema object by recursing through BuildSchema, which tries in
 * turn: unwrapping Nullable<T>, a fixed table of primitive mappings, enums as lists of names,
 * collections as arrays, string-keyed dictionaries as bare objects, and otherwise the type's
 * public readable non-indexer properties. Each property is named by JsonPropertyName or by
 * lowering its first letter, takes its Description attribute, and is listed as required when
 * IsRequired says so. A visited set shared through the recursion holds the types on the current
 * path, so a self-referencing type collapses to a bare object schema instead of recursing forever.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Serialization;
#pragma warning restore SA1200

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Generates a JSON Schema (Draft-07) from a .NET type using reflection.
/// Uses default <see cref="System.Text.Json.JsonSerializerOptions"/> conventions:
/// property names are camelCase, public instance properties only.
/// </summary>
public static class ToolSchemaGenerator
{
    /// <summary>
    /// Builds a JSON Schema object for the given CLR type.
    /// </summary>
    /// <param name="inputType">The CLR type to inspect.</param>
    /// <returns>A <s>JsonObject</s> conforming to JSON Schema Draft-07.</returns>
    public static System.Text.Json.Nodes.JsonObject Generate(Type inputType)
    {
        ArgumentNullException.ThrowIfNull(inputType);

        // Created fresh on each call, so separate Generate calls share no cycle state.
        var visited = new HashSet<Type>();
        return BuildSchema(inputType, visited);
    }

    private static System.Text.Json.Nodes.JsonObject BuildSchema(Type type, HashSet<Type> visited)
    {
        // Unwrap nullable wrappers early.
        var underlyingNullable = Nullable.GetUnderlyingType(type);
        if (underlyingNullable is not null)
        {
            // An int? property gets the same schema as int; its optionality shows only in
            // IsRequired leaving it out of the required list.
            return BuildSchema(underlyingNullable, visited);
        }

        // Primitives & common BCL types.
        if (TryBuildPrimitive(type, out var primitiveSchema))
        {
            return primitiveSchema!;
        }

        // Enums.
        if (type.IsEnum)
        {
            // Enums become a string schema listing their member names, not their numeric values.
            var names = Enum.GetNames(type);
            var enumArray = new System.Text.Json.Nodes.JsonArray();
            foreach (var name in names)
            {
                enumArray.Add(name);
            }

            return new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "string",
                ["enum"] = enumArray,
            };
        }

        // Arrays / collections.
        if (TryGetElementType(type, out var elementType) && elementType is not null)
        {
            // Element schemas recurse, so List<int[]> becomes an array whose items are arrays of
            // integers.
            return new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "array",
                ["items"] = BuildSchema(elementType, visited),
            };
        }

        // Dictionaries — treat as object.
        if (TryGetDictionaryValueType(type, out _))
        {
            // The value type is found but unused, so the schema describes nothing about the
            // entries.
            return new System.Text.Json.Nodes.JsonObject { ["type"] = "object" };
        }

        // Plain / object types — recurse into properties.
        if (type.IsClass || type.IsValueType)
        {
            // Add fails only when the type is already on the current recursion path.
            if (!visited.Add(type))
            {
                // Circular reference — emit a simple object schema to break the cycle.
                return new System.Text.Json.Nodes.JsonObject { ["type"] = "object" };
            }

            try
            {
                var properties = new System.Text.Json.Nodes.JsonObject();
                var required = new System.Text.Json.Nodes.JsonArray();

                foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // JsonIgnore properties, indexers and write-only properties are left out of
                    // the schema.
                    if (prop.GetCustomAttribute<JsonIgnoreAttribute>() is not null
                        || prop.GetIndexParameters().Length > 0
                        || !prop.CanRead)
                    {
                        continue;
                    }

                    var propertyName = ResolvePropertyName(prop);
                    var propSchema = BuildSchema(prop.PropertyType, visited);

                    var description = prop.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        // Written onto the property's own freshly built schema object, so it never
                        // leaks into another property sharing the type.
                        propSchema["description"] = description;
                    }

                    properties[propertyName] = propSchema;

                    if (IsRequired(prop))
                    {
                        required.Add(propertyName);
                    }
                }

                var objectSchema = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = properties,
                };

                // An empty required list is omitted rather than emitted as an empty array.
                if (required.Count > 0)
                {
                    objectSchema["required"] = required;
                }

                return objectSchema;
            }
            finally
            {
                // Removing in finally makes visited track only the current path, so a type used by
                // two sibling properties is expanded in full both times.
                visited.Remove(type);
            }
        }

        // Fallback for unknown types.
        return new System.Text.Json.Nodes.JsonObject { ["type"] = "object" };
    }

    // ---------------------------------------------------------------------
    // Type introspection helpers
    // ---------------------------------------------------------------------

    private static bool TryBuildPrimitive(Type type, out System.Text.Json.Nodes.JsonObject? schema)
    {
        if (type == typeof(string))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" };
            return true;
        }

        if (type == typeof(bool))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" };
            return true;
        }

        // Every fixed-width integer type maps to integer, with no range or format given.
        if (type == typeof(int)
            || type == typeof(short)
            || type == typeof(long)
            || type == typeof(byte)
            || type == typeof(sbyte)
            || type == typeof(ushort)
            || type == typeof(uint)
            || type == typeof(ulong))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" };
            return true;
        }

        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "number" };
            return true;
        }

        // Guid, TimeSpan, Uri and byte[] below all become plain strings with no format; only the
        // date types get date-time.
        if (type == typeof(Guid))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" };
            return true;
        }

        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["format"] = "date-time" };
            return true;
        }

        if (type == typeof(TimeSpan))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" };
            return true;
        }

        if (type == typeof(Uri))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" };
            return true;
        }

        if (type == typeof(byte[]))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" };
            return true;
        }

        if (type == typeof(object))
        {
            schema = new System.Text.Json.Nodes.JsonObject { ["type"] = "object" };
            return true;
        }

        schema = null;
        return false;
    }

    private static bool TryGetElementType(Type type, out Type? elementType)
    {
        if (type.IsArray)
        {
            elementType = type.GetElementType();
            return elementType is not null;
        }

        // String implements IEnumerable<char>; this check keeps the helper from reporting it as a
        // character array even when called on its own.
        if (type == typeof(string))
        {
            elementType = null;
            return false;
        }

        // Dictionaries are handled separately.
        if (TryGetDictionaryValueType(type, out _))
        {
            // Without this check, string-keyed dictionaries would fall into the IEnumerable
            // fallback below and become arrays.
            elementType = null;
            return false;
        }

        if (type.IsGenericType)
        {
            var genericDef = type.GetGenericTypeDefinition();
            // Only these exact generic definitions match; a custom class implementing IList<T>
            // falls through to the IEnumerable fallback and gets object items.
            if (genericDef == typeof(List<>)
                || genericDef == typeof(IList<>)
                || genericDef == typeof(IEnumerable<>)
                || genericDef == typeof(IReadOnlyList<>)
                || genericDef == typeof(ICollection<>)
                || genericDef == typeof(IReadOnlyCollection<>)
                || genericDef == typeof(HashSet<>))
            {
                elementType = type.GetGenericArguments()[0];
                return true;
            }
        }

        // Fallback: detect IEnumerable implementations generically.
        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            // The element type is unknown here, so items become object, which maps to a bare
            // object schema.
            elementType = typeof(object);
            return true;
        }

        elementType = null;
        return false;
    }

    private static bool TryGetDictionaryValueType(Type type, out Type? valueType)
    {
        if (!type.IsGenericType)
        {
            valueType = null;
            return false;
        }

        var genericDef = type.GetGenericTypeDefinition();
        if (genericDef == typeof(Dictionary<,>)
            || genericDef == typeof(IDictionary<,>)
            || genericDef == typeof(IReadOnlyDictionary<,>))
        {
            var args = type.GetGenericArguments();
            // Only string keys count: Dictionary<int,string> fails here and, being IEnumerable,
            // ends up as an array of object items.
            if (args[0] == typeof(string))
            {
                valueType = args[1];
                return true;
            }
        }

        valueType = null;
        return false;
    }

    private static string ResolvePropertyName(PropertyInfo prop)
    {
        var nameAttr = prop.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (nameAttr is not null)
        {
            return nameAttr.Name;
        }

        // Default camelCase conversion.
        var name = prop.Name;
        if (name.Length == 0)
        {
            return name;
        }

        // Only the first character is lowered, so URLPath becomes uRLPath, not urlPath.
        return char.IsUpper(name[0])
            ? char.ToLowerInvariant(name[0]) + name[1..]
            : name;
    }

    private static bool IsRequired(PropertyInfo prop)
    {
        // Value types that are not Nullable<T> are effectively required.
        var type = prop.PropertyType;
        // Nullable<T> value types are treated as optional.
        if (Nullable.GetUnderlyingType(type) is not null)
        {
            return false;
        }

        // Other value types cannot hold null, so they are always required.
        if (type.IsValueType)
        {
            return true;
        }

        // Reference types: an explicit [Required] attribute wins, then fall back to a simple heuristic.
        var requiredAttr = prop.GetCustomAttribute<RequiredAttribute>();
        if (requiredAttr is not null)
        {
            return true;
        }

        // Nullable reference type heuristic using NullabilityInfo.
        var nullabilityContext = new System.Reflection.NullabilityInfoContext();
        try
        {
            var info = nullabilityContext.Create(prop);
            // Either state being NotNull counts, so a property whose getter is non-null but whose
            // setter accepts null is still required.
            return info.WriteState == System.Reflection.NullabilityState.NotNull
                || info.ReadState == System.Reflection.NullabilityState.NotNull;
        }
        catch
        {
            // NullabilityInfoContext may throw for unsupported types; assume optional.
            return false;
        }
    }
}
