/*
 * Builds a JSON Schema for a tool's input type by recursive reflection. Generate creates one
 * visited set, and BuildSchema walks the type through a fixed order of checks: nullable
 * unwrapping, primitives, enums, collections, string-keyed dictionaries, open types, and finally
 * object expansion. Object expansion keeps only public readable instance properties that
 * deserialization could fill: those with a public setter, [JsonInclude], or a matching constructor
 * parameter. Each kept property is named by ResolvePropertyName and is listed as required by
 * IsRequired. The visited set holds only the types on the current recursion path, so only true
 * recursion is cut short.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Derives JSON Schema objects for tool input types through reflection. Nullable
/// and value properties follow the .NET/System.Text.Json contract, enums are
/// described as strings, and reference properties are required when annotated
/// as non-null.
/// </summary>
public static class ToolSchemaGenerator
{
    /// <summary>
    /// Generates a schema for <paramref name="inputType"/>. A type that recurs
    /// within its own graph is described as a plain object at the point of recursion.
    /// </summary>
    public static JsonObject Generate(Type inputType)
    {
        ArgumentNullException.ThrowIfNull(inputType);

        // Shared by the whole walk; BuildSchema adds a type before expanding its properties and
        // removes it afterwards.
        HashSet<Type> visited = [];
        return BuildSchema(inputType, visited);
    }

    private static JsonObject BuildSchema(Type type, HashSet<Type> visited)
    {
        // int? yields the same integer schema as int, with no nullability in the schema itself;
        // optionality shows only because IsRequired leaves the property out of the required list.
        Type? nullable = Nullable.GetUnderlyingType(type);
        if (nullable is not null)
        {
            return BuildSchema(nullable, visited);
        }

        // Primitives are tried before the collection check, so byte[] becomes a string rather than
        // an array of integers.
        if (TryBuildPrimitive(type, out JsonObject? primitive))
        {
            return primitive!;
        }

        if (type.IsEnum)
        {
            string[] names = Enum.GetNames(type);
            // A comma-joined flags value such as "Read, Write" is not one of the declared names,
            // so a fixed enum list could not describe it; the names go into the description text
            // instead.
            if (type.IsDefined(typeof(FlagsAttribute), inherit: false))
            {
                return new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "One flag name or multiple flag names separated by commas. Available names: " + string.Join(", ", names) + ".",
                };
            }

            JsonArray values = new();
            foreach (string name in names)
            {
                values.Add(name);
            }

            return new JsonObject
            {
                ["type"] = "string",
                ["enum"] = values,
            };
        }

        // Items are built with the same visited set, so List<int> gives
        // {"type":"array","items":{"type":"integer"}} and a non-generic IEnumerable gives object
        // items.
        if (TryGetElementType(type, out Type? elementType))
        {
            return new JsonObject
            {
                ["type"] = "array",
                ["items"] = BuildSchema(elementType!, visited),
            };
        }

        // Only the fact that it is an object is described; the dictionary's value type is not
        // inspected.
        if (TryGetDictionaryValueType(type, out _))
        {
            return new JsonObject { ["type"] = "object" };
        }

        // Interfaces are neither classes nor value types, and they have no concrete properties to
        // expand.
        if (!type.IsClass && !type.IsValueType)
        {
            return new JsonObject { ["type"] = "object" };
        }

        // Recursion guard: for a Node type with a Node Child property, the inner Child schema is
        // just {"type":"object"}.
        if (!visited.Add(type))
        {
            return new JsonObject { ["type"] = "object" };
        }

        try
        {
            JsonObject properties = new();
            JsonArray required = new();
            HashSet<string> constructorParameters = DeserializationConstructorParameters(type);

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Skips [JsonIgnore] properties, indexers, write-only properties, and properties
                // that deserialization could never set.
                if (property.GetCustomAttribute<JsonIgnoreAttribute>() is not null ||
                    property.GetIndexParameters().Length > 0 ||
                    !property.CanRead ||
                    !IsDeserializedInput(property, constructorParameters))
                {
                    continue;
                }

                string propertyName = ResolvePropertyName(property);
                JsonObject propertySchema = BuildSchema(property.PropertyType, visited);
                string? description = property.GetCustomAttribute<DescriptionAttribute>()?.Description;
                if (!string.IsNullOrWhiteSpace(description))
                {
                    // The attribute text goes before any description the type schema already
                    // carries; for a DateOnly property described as "Start day", the result is
                    // "Start day Calendar date as YYYY-MM-DD.". Each primitive schema is a fresh
                    // object, so this edit stays local to this property.
                    string? existing = (string?)propertySchema["description"];
                    propertySchema["description"] = string.IsNullOrWhiteSpace(existing)
                        ? description
                        : description + " " + existing;
                }

                properties[propertyName] = propertySchema;
                if (IsRequired(property))
                {
                    required.Add(propertyName);
                }
            }

            JsonObject schema = new()
            {
                ["type"] = "object",
                ["properties"] = properties,
            };
            // The required key is left out entirely when no property qualifies, rather than being
            // emitted as an empty array.
            if (required.Count > 0)
            {
                schema["required"] = required;
            }

            return schema;
        }
        finally
        {
            // Runs even when expansion throws, so a type used by two sibling properties is fully
            // expanded both times, and only a type already on the current path collapses to a
            // plain object.
            visited.Remove(type);
        }
    }

    private static bool TryBuildPrimitive(Type type, out JsonObject? schema)
    {
        if (type == typeof(string))
        {
            schema = new() { ["type"] = "string" };
            return true;
        }
        if (type == typeof(bool))
        {
            schema = new() { ["type"] = "boolean" };
            return true;
        }
        // Every built-in integer width maps to plain integer; no minimum or maximum is emitted for
        // any of them.
        if (type == typeof(int) || type == typeof(short) || type == typeof(long) || type == typeof(byte) ||
            type == typeof(sbyte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong))
        {
            schema = new() { ["type"] = "integer" };
            return true;
        }
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
        {
            schema = new() { ["type"] = "number" };
            return true;
        }
        if (type == typeof(Guid))
        {
            schema = new() { ["type"] = "string" };
            return true;
        }
        // Only DateTime and DateTimeOffset get the date-time format; DateOnly and TimeOnly
        // describe their layout in text instead.
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            schema = new() { ["type"] = "string", ["format"] = "date-time" };
            return true;
        }
        if (type == typeof(TimeSpan))
        {
            schema = new() { ["type"] = "string" };
            return true;
        }
        if (type == typeof(DateOnly))
        {
            schema = new()
            {
                ["type"] = "string",
                ["description"] = "Calendar date as YYYY-MM-DD.",
            };
            return true;
        }
        if (type == typeof(TimeOnly))
        {
            schema = new()
            {
                ["type"] = "string",
                ["description"] = "Time of day as HH:mm:ss (24-hour).",
            };
            return true;
        }
        if (type == typeof(Uri))
        {
            schema = new() { ["type"] = "string" };
            return true;
        }
        if (type == typeof(byte[]))
        {
            schema = new() { ["type"] = "string" };
            return true;
        }
        // Both map to an open object with no properties listed.
        if (type == typeof(object) || type == typeof(JsonObject))
        {
            schema = new() { ["type"] = "object" };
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
        // String implements IEnumerable, so without this exclusion it would fall through to the
        // untyped array fallback below.
        if (type == typeof(string))
        {
            elementType = null;
            return false;
        }
        // Dictionaries are enumerable too; excluding them here lets BuildSchema describe them as
        // objects.
        if (TryGetDictionaryValueType(type, out _))
        {
            elementType = null;
            return false;
        }
        if (type.IsGenericType)
        {
            Type definition = type.GetGenericTypeDefinition();
            // Only these generic definitions keep their element type; any other enumerable, such
            // as Queue<int>, falls through to the object-item fallback below.
            if (definition == typeof(List<>) ||
                definition == typeof(IList<>) ||
                definition == typeof(IEnumerable<>) ||
                definition == typeof(IReadOnlyList<>) ||
                definition == typeof(ICollection<>) ||
                definition == typeof(IReadOnlyCollection<>) ||
                definition == typeof(HashSet<>))
            {
                elementType = type.GetGenericArguments()[0];
                return true;
            }
        }
        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            elementType = typeof(object);
            return true;
        }

        elementType = null;
        return false;
    }

    /// <summary>
    /// Only string keys qualify: Dictionary&lt;string, int&gt; gives int, while Dictionary&lt;int,
    /// string&gt; returns false.
    /// </summary>
    private static bool TryGetDictionaryValueType(Type type, out Type? valueType)
    {
        if (type.IsGenericType)
        {
            Type definition = type.GetGenericTypeDefinition();
            if (definition == typeof(Dictionary<,>) ||
                definition == typeof(IDictionary<,>) ||
                definition == typeof(IReadOnlyDictionary<,>))
            {
                Type[] arguments = type.GetGenericArguments();
                if (arguments[0] == typeof(string))
                {
                    valueType = arguments[1];
                    return true;
                }
            }
        }

        valueType = null;
        return false;
    }

    /// <summary>
    /// Chooses the constructor whose parameters mark properties as settable: first one marked
    /// [JsonConstructor], otherwise the sole public constructor when it takes parameters. With no
    /// parameters or several public constructors, an empty set is returned and only setters or
    /// [JsonInclude] make a property an input.
    /// </summary>
    private static HashSet<string> DeserializationConstructorParameters(Type type)
    {
        ConstructorInfo[] constructors = type.GetConstructors(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        ConstructorInfo? selected = constructors.FirstOrDefault(
            constructor => constructor.IsDefined(typeof(JsonConstructorAttribute), inherit: false));

        if (selected is null)
        {
            ConstructorInfo[] publicConstructors = [.. constructors.Where(constructor => constructor.IsPublic)];
            if (publicConstructors.Length == 1 && publicConstructors[0].GetParameters().Length > 0)
            {
                selected = publicConstructors[0];
            }
        }

        // Names are compared ignoring case, so a record parameter "name" matches the property
        // Name.
        return selected is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : selected.GetParameters().Select(p => p.Name ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A get-only computed property with no matching constructor parameter is excluded, because
    /// nothing could supply it from JSON.
    /// </summary>
    private static bool IsDeserializedInput(
        PropertyInfo prop,
        HashSet<string> constructorParameters) =>
        prop.SetMethod?.IsPublic == true ||
        prop.IsDefined(typeof(JsonIncludeAttribute), inherit: true) ||
        constructorParameters.Contains(prop.Name);

    /// <summary>
    /// [JsonPropertyName] wins; otherwise only the first character is lowered, so "MaxResults"
    /// becomes "maxResults" and "URL" becomes "uRL".
    /// </summary>
    private static string ResolvePropertyName(PropertyInfo prop)
    {
        JsonPropertyNameAttribute? attr = prop.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (attr is not null)
        {
            return attr.Name;
        }
        string name = prop.Name;
        if (name.Length == 0)
        {
            return name;
        }
        return char.IsUpper(name[0])
            ? char.ToLowerInvariant(name[0]) + name[1..]
            : name;
    }

    /// <summary>
    /// Checks run in order: Nullable&lt;T&gt; is optional, any other value type is always required,
    /// and a reference type is required when marked [Required] or annotated non-null for either
    /// reading or writing. A string Name in a nullable-enabled context is required, string? is
    /// optional, and a property in an oblivious context reads as Unknown and stays optional.
    /// </summary>
    private static bool IsRequired(PropertyInfo prop)
    {
        Type type = prop.PropertyType;
        if (Nullable.GetUnderlyingType(type) is not null)
        {
            return false;
        }
        if (type.IsValueType)
        {
            return true;
        }
        if (prop.GetCustomAttribute<RequiredAttribute>() is not null)
        {
            return true;
        }

        // For reference types, fall back to the nullable annotation.
        NullabilityInfoContext ctx = new();
        try
        {
            NullabilityInfo info = ctx.Create(prop);
            return info.WriteState == NullabilityState.NotNull || info.ReadState == NullabilityState.NotNull;
        }
        catch
        {
            // Unreadable nullability metadata is treated as optional.
            return false;
        }
    }
}
