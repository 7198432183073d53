#pragma warning disable CS0162, CS0219, CS8601, CS8603, CS8604, CS8619, IL2026, IL3050
namespace Elvitia.Srv.Abstractions.Json
{
    public sealed partial class SrvJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void HostSetupSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvitia.Srv.Abstractions.Config.HostSetup? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? valueId = value.Id;
            if (valueId != null)
            {
                writer.WritePropertyName(PropName_id);
                writer.WriteStringValue(valueId);
            }

            string? valueRole = value.Role;
            if (valueRole != null)
            {
                writer.WritePropertyName(PropName_role);
                writer.WriteStringValue(valueRole);
            }

            string? valueName = value.Name;
            if (valueName != null)
            {
                writer.WritePropertyName(PropName_name);
                writer.WriteStringValue(valueName);
            }

            string? valueAdvertiseUrl = value.AdvertiseUrl;
            if (valueAdvertiseUrl != null)
            {
                writer.WritePropertyName(PropName_advertiseUrl);
                writer.WriteStringValue(valueAdvertiseUrl);
            }

            string? valueLeadUrl = value.LeadUrl;
            if (valueLeadUrl != null)
            {
                writer.WritePropertyName(PropName_leadUrl);
                writer.WriteStringValue(valueLeadUrl);
            }

            string? valueControlPlaneUrl = value.ControlPlaneUrl;
            if (valueControlPlaneUrl != null)
            {
                writer.WritePropertyName(PropName_controlPlaneUrl);
                writer.WriteStringValue(valueControlPlaneUrl);
            }

            writer.WriteNumber(PropName_httpPort, value.HttpPort);
            writer.WriteNumber(PropName_httpsPort, value.HttpsPort);
            writer.WriteNumber(PropName_controlPort, value.ControlPort);
            writer.WriteNumber(PropName_nodePort, value.NodePort);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HostSetupCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Role",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "AdvertiseUrl",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LeadUrl",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ControlPlaneUrl",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "HttpPort",
                ParameterType = typeof(int),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "HttpsPort",
                ParameterType = typeof(int),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ControlPort",
                ParameterType = typeof(int),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "NodePort",
                ParameterType = typeof(int),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::Elvitia.Srv.Abstractions.Config.NodeLan"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.NodeLan> NodeLan
        {
            get => _NodeLan ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.NodeLan>)Options.GetTypeInfo(typeof(global::Elvitia.Srv.Abstractions.Config.NodeLan));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.NodeLan> Create_NodeLan(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvitia.Srv.Abstractions.Config.NodeLan>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.NodeLan> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvitia.Srv.Abstractions.Config.NodeLan> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::Elvitia.Srv.Abstractions.Config.NodeLan(){Id = (string)args[0], Endpoint = (string)args[1]},
                    PropertyMetadataInitializer = _ => NodeLanPropInit(options),
                    ConstructorParameterMetadataInitializer = NodeLanCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Config.NodeLan).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = NodeLanSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvitia.Srv.Abstractions.Config.NodeLan>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NodeLanPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Config.NodeLan),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Config.NodeLan)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Config.NodeLan).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Config.NodeLan),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Config.NodeLan)obj).Endpoint,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Endpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Config.NodeLan).GetProperty("Endpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }

        private void NodeLanSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvitia.Srv.Abstractions.Config.NodeLan? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? valueId = value.Id;
            if (valueId != null)
            {
                writer.WritePropertyName(PropName_id);
                writer.WriteStringValue(valueId);
            }

            string? valueEndpoint = value.Endpoint;
            if (valueEndpoint != null)
            {
                writer.WritePropertyName(PropName_endpoint);
                writer.WriteStringValue(valueEndpoint);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] NodeLanCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Endpoint",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::Elvitia.Srv.Abstractions.Config.RevocationReason"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.RevocationReason> RevocationReason
        {
            get => _RevocationReason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.RevocationReason>)Options.GetTypeInfo(typeof(global::Elvitia.Srv.Abstractions.Config.RevocationReason));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.RevocationReason> Create_RevocationReason(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvitia.Srv.Abstractions.Config.RevocationReason>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Config.RevocationReason> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Elvitia.Srv.Abstractions.Config.RevocationReason), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Elvitia.Srv.Abstractions.Config.RevocationReason>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Elvitia.Srv.Abstractions.Config.RevocationReason>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch> AnalyticsBatch
        {
            get => _AnalyticsBatch ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch>)Options.GetTypeInfo(typeof(global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch> Create_AnalyticsBatch(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch(){NodeId = (string)args[0], SegmentId = (string)args[1], Events = (global::System.Collections.Generic.IReadOnlyList<global::Elvitia.Srv.Abstractions.Analytics.RequestEvent>)args[2], DroppedEvents = (long)args[3], UserAgentNames = (global::System.Collections.Generic.IReadOnlyDictionary<string, string>)args[4]},
                    PropertyMetadataInitializer = _ => AnalyticsBatchPropInit(options),
                    ConstructorParameterMetadataInitializer = AnalyticsBatchCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AnalyticsBatchSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvitia.Srv.Abstractions.Control.AnalyticsBatch>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS8601, CS8603, CS8604, CS8619, IL2026, IL3050
