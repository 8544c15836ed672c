#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8604 // Possible null reference argument

namespace SydeTor.Vibes.Models
{
    public partial class VibeDefinitionJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentLoopType> VibeAgentLoopType
        {
            get => _VibeAgentLoopType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentLoopType>)Options.GetTypeInfo(typeof(global::SydeTor.Vibes.Models.VibeAgentLoopType));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentLoopType> Create_VibeAgentLoopType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SydeTor.Vibes.Models.VibeAgentLoopType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentLoopType> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SydeTor.Vibes.Models.VibeAgentLoopType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::SydeTor.Vibes.Models.VibeAgentLoopType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentSchedule> VibeAgentSchedule
        {
            get => _VibeAgentSchedule ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentSchedule>)Options.GetTypeInfo(typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentSchedule> Create_VibeAgentSchedule(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SydeTor.Vibes.Models.VibeAgentSchedule>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentSchedule> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SydeTor.Vibes.Models.VibeAgentSchedule> objectInfo = new()
                {
                    ObjectCreator = () => new global::SydeTor.Vibes.Models.VibeAgentSchedule(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VibeAgentSchedulePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SydeTor.Vibes.Models.VibeAgentSchedule>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] VibeAgentSchedulePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).TimesOfDay,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).TimesOfDay = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TimesOfDay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule).GetProperty("TimesOfDay", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).WeekdaysOnly,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).WeekdaysOnly = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WeekdaysOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule).GetProperty("WeekdaysOnly", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).CatchUpMissedRun,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).CatchUpMissedRun = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CatchUpMissedRun",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule).GetProperty("CatchUpMissedRun", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule),
                Converter = null,
                Getter = static obj => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).Cron,
                Setter = static (obj, value) => ((global::SydeTor.Vibes.Models.VibeAgentSchedule)obj).Cron = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cron",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeAgentSchedule).GetProperty("Cron", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentTool> VibeAgentTool
        {
            get => _VibeAgentTool ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentTool>)Options.GetTypeInfo(typeof(global::SydeTor.Vibes.Models.VibeAgentTool));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentTool> Create_VibeAgentTool(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SydeTor.Vibes.Models.VibeAgentTool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SydeTor.Vibes.Models.VibeAgentTool> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SydeTor.Vibes.Models.VibeAgentTool> objectInfo = new()
                {
                    ObjectCreator = () => new global::SydeTor.Vibes.Models.VibeAgentTool(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VibeAgentToolPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SydeTor.Vibes.Models.VibeAgentTool).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SydeTor.Vibes.Models.VibeAgentTool>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8604
