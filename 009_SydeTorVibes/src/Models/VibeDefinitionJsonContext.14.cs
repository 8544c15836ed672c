/*
 * Gives System.Text.Json a fixed description of the workflow model types: how to construct each
 * one and how to get and set each member through static lambdas rather than reflecting over
 * members while reading or writing. Each public type-info property fetches metadata from Options
 * once and caches it. Each Create_ method pairs a parameterless constructor delegate with a
 * deferred property initializer. Each PropInit method returns one JsonPropertyInfo per member, in
 * the order those members are written. The nesting follows the model: a spec holds lists of states
 * and guards, and a guard holds lists of conditions. Several reference members are flagged
 * non-nullable, which changes behaviour only when the options respect nullable annotations.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;
using System;
using System.Text.Json;

namespace SydeTor.Vibes.Models
{
    public partial class VibeDefinitionJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds the six member descriptions of VibeWorkflowGuard: From, To, When, Require,
        /// RequireFields and Message. The array index is the order in which they are written,
        /// because none of them sets an order of its own. With no naming policy, a guard is written
        /// as
        /// {"From":...,"To":...,"When":[...],"Require":[...],"RequireFields":[...],"Message":...}.
        /// </summary>
        private static JsonPropertyInfo[] VibeWorkflowGuardPropInit(JsonSerializerOptions options)
        {
            // The length must match the number of slots filled below, because an unfilled slot
            // would leave a null entry in the returned array.
            var properties = new JsonPropertyInfo[6];
            // JsonPropertyName is null, so the JSON key comes from PropertyName passed through the
            // options' naming policy. For example, a camelCase policy turns "From" into "from".
            // AttributeProviderFactory looks up the reflected property only when its attributes
            // are actually requested. It matches a non-indexed string property named From, whether
            // public or not.
            var info0 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).From,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).From = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "From",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard).GetProperty("From", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // From is not flagged non-nullable, unlike the next four members, so a JSON null is
            // accepted for it even when nullable annotations are enforced.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            var info1 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).To,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).To = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "To",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard).GetProperty("To", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // To keeps the library default of a nullable string until the two flags below clear
            // that.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Clearing both flags means that, when the options respect nullable annotations,
            // writing a guard whose To is null throws, and reading "To":null also throws. When
            // annotations are not enforced, the flags have no effect.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // When is a list of VibeWorkflowGuardCondition, so each element is read and written
            // with the condition metadata that the VibeWorkflowGuardCondition property supplies.
            // On reading, the setter receives a newly built list rather than adding to an existing
            // one.
            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<VibeWorkflowGuardCondition>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).When,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).When = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "When",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard).GetProperty("When", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // When is given the same non-null rule as To on both the get and set sides.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<VibeWorkflowGuardCondition>>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Require has the same element type as When and differs only in its key and accessor.
            // Swapping the Getter or Setter lambdas between the two would silently move data from
            // one key to the other.
            var info3 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<VibeWorkflowGuardCondition>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).Require,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).Require = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Require",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard).GetProperty("Require", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Require is also non-nullable when annotations are enforced, so a guard object must
            // supply a list, possibly empty, rather than null.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<VibeWorkflowGuardCondition>>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // RequireFields holds plain strings. Each element uses the options' string handling,
            // and no converter is set for this member.
            var info4 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.String>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).RequireFields,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).RequireFields = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequireFields",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard).GetProperty("RequireFields", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::System.String>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The non-null rule covers the list itself and not its elements, so with annotations
            // enforced ["Title", null] can still be read.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::System.String>>(options, info4);
            // Clearing IsGetNullable makes serialization fail when RequireFields is null, and
            // clearing IsSetNullable makes deserialization fail on a JSON null for it.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            // Message, like From, keeps the nullable default, so a guard can omit it or set it to
            // null under any settings.
            var info5 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).Message,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuard)obj).Message = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuard).GetProperty("Message", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // All six slots are now filled, from index 0 for From to index 5 for Message.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            // The caller gets a new array on every call, so no JsonPropertyInfo instance is shared
            // between two type-info objects.
            return properties;
        }

        /// <summary>
        /// Cached typed access to the condition metadata. The first read casts the result of
        /// Options.GetTypeInfo and stores it, and later reads reuse the stored value. The ??= is
        /// not locked, so two threads reading it for the first time may both call GetTypeInfo, and
        /// the last one to store its result wins.
        /// </summary>
        public JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition> VibeWorkflowGuardCondition => _VibeWorkflowGuardCondition ??= (JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition>)Options.GetTypeInfo(typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition));
        /// <summary>
        /// Produces the condition's metadata for the given options, either from
        /// TryGetTypeInfoForRuntimeCustomConverter or from the object description built here.
        /// </summary>
        private JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition> Create_VibeWorkflowGuardCondition(JsonSerializerOptions options)
        {
            // When that call yields type info, the whole object description below is skipped, and
            // only the resolver tag after the block is applied.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition>(options, out JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition> jsonTypeInfo))
            {
                // Describes the condition as a plain object. It has a parameterless constructor,
                // no constructor parameters, and no serialize fast path, because SerializeHandler
                // is null.
                var objectInfo = new JsonObjectInfoValues<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition>()
                {
                    // On reading, an empty condition is created first and each JSON member is then
                    // applied through its setter. Members missing from the JSON keep whatever the
                    // constructor left. PropertyMetadataInitializer captures this method's options
                    // argument and builds the members only when the library first asks for them.
                    // The empty JsonPolymorphismOptions lists no derived types.
                    ObjectCreator = static () => new global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VibeWorkflowGuardConditionPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions()
                    ,
                    TypeClassifierFactory = null,
                };
                // CreateObjectInfo binds the description to these options. It does not copy the
                // captured options into a different instance.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition>(options, objectInfo);
                // A null here makes number handling fall back to the options' own NumberHandling
                // setting.
                jsonTypeInfo.NumberHandling = null;
            }
            // Tags the metadata as coming from this context on both branches, including when it
            // came from the runtime-converter path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the three members of a condition: Field, Op and Value. With no naming policy, a
        /// condition is written as {"Field":"Status","Op":...,"Value":"Open"}.
        /// </summary>
        private static JsonPropertyInfo[] VibeWorkflowGuardConditionPropInit(JsonSerializerOptions options)
        {
            // The array has three slots, matching the three members filled below, in the order
            // they are written.
            var properties = new JsonPropertyInfo[3];
            var info0 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition)obj).Field,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition)obj).Field = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Field",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition).GetProperty("Field", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Field is the only member of a condition given the non-null rule.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // When nullable annotations are enforced, a condition whose Field is null fails on
            // write, and "Field":null fails on read. Otherwise null passes through unchanged.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Op is the enum VibeFilterOp and no converter is set for it, so the options'
            // converters decide its form. By default that is the enum's numeric value, and it
            // becomes the member name only if the options include a string enum converter.
            var info1 = new JsonPropertyInfoValues<VibeFilterOp>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition)obj).Op,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition)obj).Op = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Op",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition).GetProperty("Op", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::SydeTor.Vibes.Models.VibeFilterOp), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Op is a value type, so it needs no nullability flags and can never be null.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::SydeTor.Vibes.Models.VibeFilterOp>(options, info1);
            // Value is a string that keeps the nullable default, so a condition may omit it or
            // give it as null.
            var info2 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition)obj).Value,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition)obj).Value = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowGuardCondition).GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Value takes the last slot, index 2, and is therefore written after Field and Op.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            return properties;
        }

        /// <summary>
        /// Cached typed access to the workflow spec metadata. It follows the same rule as the
        /// condition property: the first read fetches the metadata, and later reads reuse the
        /// stored instance.
        /// </summary>
        public JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowSpec> VibeWorkflowSpec => _VibeWorkflowSpec ??= (JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowSpec>)Options.GetTypeInfo(typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec));
        /// <summary>
        /// Builds spec metadata in the same way as Create_VibeWorkflowGuardCondition. Only the
        /// created type and the property initializer it points to differ.
        /// </summary>
        private JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowSpec> Create_VibeWorkflowSpec(JsonSerializerOptions options)
        {
            // If TryGetTypeInfoForRuntimeCustomConverter supplies type info, it is used as it is.
            // The constructor delegate and the three members below are then never attached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SydeTor.Vibes.Models.VibeWorkflowSpec>(options, out JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowSpec> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SydeTor.Vibes.Models.VibeWorkflowSpec>()
                {
                    // A spec is built empty and then filled member by member.
                    // PropertyMetadataInitializer defers VibeWorkflowSpecPropInit until the
                    // members are needed and passes it the options this method received.
                    ObjectCreator = static () => new global::SydeTor.Vibes.Models.VibeWorkflowSpec(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VibeWorkflowSpecPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions()
                    ,
                    TypeClassifierFactory = null,
                };
                // This is the point where the spec's object description becomes usable type info
                // for these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SydeTor.Vibes.Models.VibeWorkflowSpec>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the spec's members: States, Guards and InitialState. Only the first two can be
        /// set from JSON.
        /// </summary>
        private static JsonPropertyInfo[] VibeWorkflowSpecPropInit(JsonSerializerOptions options)
        {
            // There are three slots. InitialState takes the last one even though it is never set
            // during reading.
            var properties = new JsonPropertyInfo[3];
            // States is a list of VibeWorkflowState, so each element goes through the state
            // metadata that the VibeWorkflowState property exposes.
            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<VibeWorkflowState>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowSpec)obj).States,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowSpec)obj).States = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "States",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec).GetProperty("States", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::SydeTor.Vibes.Models.VibeWorkflowState>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // States receives the non-null rule on both the get and set sides.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<VibeWorkflowState>>(options, info0);
            // With nullable annotations enforced, a spec must carry a States list, even an empty
            // one. Writing a null list or reading "States":null throws.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Guards is a list of VibeWorkflowGuard, and each element is handled with the six
            // members built by VibeWorkflowGuardPropInit.
            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<VibeWorkflowGuard>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowSpec)obj).Guards,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeWorkflowSpec)obj).Guards = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Guards",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec).GetProperty("Guards", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::SydeTor.Vibes.Models.VibeWorkflowGuard>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Guards is non-nullable in the same way as States.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<VibeWorkflowGuard>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // InitialState has a Getter but a null Setter, so it is only written. For example, a
            // value of "Draft" appears in the output, but reading {"InitialState":"Draft"} assigns
            // nothing and the spec keeps its own value. It is also omitted from output when the
            // options ignore read-only properties.
            var info2 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeWorkflowSpec)obj).InitialState,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InitialState",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowSpec).GetProperty("InitialState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // No nullability flags are set for InitialState, so a null value is written as JSON
            // null.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // The spec's three members are returned in the order States, Guards, InitialState,
            // which is also the order in which they are written.
            return properties;
        }

        /// <summary>
        /// Cached typed access to the state metadata. Both the States list of a spec and any direct
        /// request for VibeWorkflowState metadata rely on this.
        /// </summary>
        public JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowState> VibeWorkflowState => _VibeWorkflowState ??= (JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowState>)Options.GetTypeInfo(typeof(global::SydeTor.Vibes.Models.VibeWorkflowState));
        /// <summary>
        /// Produces state metadata in the same way as the condition and spec versions, using
        /// VibeWorkflowStatePropInit for the members.
        /// </summary>
        private JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowState> Create_VibeWorkflowState(JsonSerializerOptions options)
        {
            // The runtime-converter check comes before any object description, so a converter
            // registered for VibeWorkflowState in the options takes precedence.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SydeTor.Vibes.Models.VibeWorkflowState>(options, out JsonTypeInfo<global::SydeTor.Vibes.Models.VibeWorkflowState> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SydeTor.Vibes.Models.VibeWorkflowState>()
                {
                    // A state is created through its parameterless constructor and then filled
                    // through the members that VibeWorkflowStatePropInit returns when it is first
                    // needed.
                    ObjectCreator = static () => new global::SydeTor.Vibes.Models.VibeWorkflowState(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VibeWorkflowStatePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeWorkflowState).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions()
                    ,
                    TypeClassifierFactory = null,
                };
                // The returned type info belongs to the options passed in. A second options
                // instance would go through this method again and get its own copy.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SydeTor.Vibes.Models.VibeWorkflowState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // The resolver tag is set last, after either branch, so every state metadata instance
            // returned here carries it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
