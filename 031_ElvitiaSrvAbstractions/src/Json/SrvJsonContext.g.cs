#pragma warning disable CS8618, CS0649, CS0169, SYSLIB1224
namespace Elvitia.Srv.Abstractions.Json
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Immutable;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;

    public sealed partial class SrvJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SiteLogLinePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Admin.SiteLogLine)obj).Ts,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine).GetProperty("Ts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.DateTimeOffset>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Admin.SiteLogLine)obj).Level,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Level",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine).GetProperty("Level", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Admin.SiteLogLine)obj).Source,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine).GetProperty("Source", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Admin.SiteLogLine)obj).Message,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Admin.SiteLogLine).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);

            return properties;
        }

        private void SiteLogLineSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvitia.Srv.Abstractions.Admin.SiteLogLine value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::System.Nullable<global::System.DateTimeOffset> valueTs = value.Ts;
            if (valueTs != null)
            {
                writer.WritePropertyName(PropName_ts);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueTs, this.NullableDateTimeOffset);
            }

            string valueLevel = value.Level;
            if (valueLevel != null)
            {
                writer.WriteString(PropName_level, valueLevel);
            }

            string valueSource = value.Source;
            if (valueSource != null)
            {
                writer.WriteString(PropName_source, valueSource);
            }

            string valueMessage = value.Message;
            if (valueMessage != null)
            {
                writer.WriteString(PropName_message, valueMessage);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SiteLogLineCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Ts",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Level",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Source",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Message",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Admin.TokenKind> TokenKind
        {
            get => _TokenKind ?? (_TokenKind = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Admin.TokenKind>)Options.GetTypeInfo(typeof(global::Elvitia.Srv.Abstractions.Admin.TokenKind)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Admin.TokenKind> Create_TokenKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvitia.Srv.Abstractions.Admin.TokenKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Admin.TokenKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Elvitia.Srv.Abstractions.Admin.TokenKind), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Elvitia.Srv.Abstractions.Admin.TokenKind>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Elvitia.Srv.Abstractions.Admin.TokenKind>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup> AnalyticsRollup
        {
            get => _AnalyticsRollup ?? (_AnalyticsRollup = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup>)Options.GetTypeInfo(typeof(global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup> Create_AnalyticsRollup(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup
                    {
                        SiteId = (string)args[0],
                        Granularity = (global::Elvitia.Srv.Abstractions.Analytics.RollupGranularity)args[1],
                        BucketStartUtc = (global::System.DateTimeOffset)args[2],
                        Requests = (long)args[3],
                        ClientErrors = (long)args[4],
                        ServerErrors = (long)args[5],
                        RequestBytes = (long)args[6],
                        ResponseBytes = (long)args[7],
                        P50Micros = (long)args[8],
                        P95Micros = (long)args[9],
                        P99Micros = (long)args[10],
                        MaxMicros = (long)args[11],
                        UniqueClients = (long)args[12],
                        DroppedEvents = (long)args[13],
                    },
                    PropertyMetadataInitializer = _ => AnalyticsRollupPropInit(options),
                    ConstructorParameterMetadataInitializer = AnalyticsRollupCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AnalyticsRollupSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8618, CS0649, CS0169, SYSLIB1224
