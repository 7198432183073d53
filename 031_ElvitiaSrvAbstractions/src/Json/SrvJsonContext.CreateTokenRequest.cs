/*
 * Supplies System.Text.Json contract metadata for CreateTokenRequest and AlnoVioOrigin within the
 * SrvJsonContext partial class. For CreateTokenRequest it builds per-property descriptors, a
 * constructor-parameter list and a fast-path writer that emits the object straight to a
 * Utf8JsonWriter. The property descriptors and the parameter list must agree on names, order and
 * nullability. For AlnoVioOrigin it exposes a lazily cached typed contract and a factory that
 * either takes a converter from the options or assembles an object contract from a parameterised
 * creator, property and parameter initialisers and a serialize handler. Each contract is built
 * against the JsonSerializerOptions it is given.
 */
#pragma warning disable
namespace Elvitia.Srv.Abstractions.Json
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Elvitia.Srv.Abstractions.Config;
    using Elvitia.Srv.Abstractions.Control;

    public sealed partial class SrvJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the five property descriptors for CreateTokenRequest, in the same order as
        /// CreateTokenRequestCtorParamInit. Each getter casts the boxed object and reads one
        /// property. Every setter throws because the properties are init-only, so values read from
        /// JSON have to reach the object as creator arguments instead.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateTokenRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The fixed length of 5 is the property count. Adding a member to CreateTokenRequest
            // means growing this array, filling a new index below and adding a matching entry with
            // the same name and position in CreateTokenRequestCtorParamInit.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // A JSON object that lacks this key fails to deserialize with a JsonException,
            // whatever other keys it has.
            properties[0].IsRequired = true;
            // Marking both directions non-nullable lets the serializer reject a null Name when the
            // options enforce nullable annotations; without that setting, null passes through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest)obj).RoleId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RoleId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest).GetProperty("RoleId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // RoleId carries the same required, non-nullable rules as Name.
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest)obj).SiteId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SiteId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest).GetProperty("SiteId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // SiteId, Kind and ExpiresUtc are not marked required, so an incoming object may omit
            // any of them.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Elvitia.Srv.Abstractions.Admin.TokenKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Elvitia.Srv.Abstractions.Admin.TokenKind), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Elvitia.Srv.Abstractions.Admin.TokenKind>(options, info3);

            // With DateTimeOffset? as the property type, both a JSON null and a missing key are
            // accepted for ExpiresUtc.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest),
                Converter = null,
                Getter = static obj => ((global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest)obj).ExpiresUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ExpiresUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest).GetProperty("ExpiresUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info4);

            return properties;
        }
        /// <summary>
        /// Writes a CreateTokenRequest to the writer member by member in a fixed order, without
        /// consulting the property descriptors, so the two must stay in step. For example, Name
        /// "n", RoleId "r", SiteId null and ExpiresUtc null produce an object with three members:
        /// the name, roleId and kind keys.
        /// </summary>
        private void CreateTokenRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvitia.Srv.Abstractions.Api.CreateTokenRequest? value)
        {
            // A null request becomes the JSON null literal, not an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Name is typed non-nullable, yet a null value is still checked for here, and its key
            // is then left out rather than written as null.
            string valueName = value.Name;
            if (valueName != null)
            {
                writer.WriteString(PropName_name, valueName);
            }

            string valueRoleId = value.RoleId;
            if (valueRoleId != null)
            {
                writer.WriteString(PropName_roleId, valueRoleId);
            }

            // The same rule applies to SiteId: when it is null, its key is omitted entirely.
            string? valueSiteId = value.SiteId;
            if (valueSiteId != null)
            {
                writer.WriteString(PropName_siteId, valueSiteId);
            }

            // Kind is written on every call, so even the default enum value appears in the output.
            // Its textual form comes from the TokenKind contract of this context.
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, TokenKind);

            // The type pattern both tests for a value and unwraps it. When ExpiresUtc is null, the
            // key is left out rather than written as null.
            if (value.ExpiresUtc is global::System.DateTimeOffset valueExpiresUtc)
            {
                writer.WritePropertyName(PropName_expiresUtc);
                // The unwrapped DateTimeOffset converts implicitly back to DateTimeOffset? to fit
                // the NullableDateTimeOffset contract.
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueExpiresUtc, NullableDateTimeOffset);
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes CreateTokenRequest as five creator arguments. Position gives each value's slot
        /// in the argument array, and IsMemberInitializer marks each one as assigned through an
        /// object initializer rather than passed to a real constructor parameter. Each Name must
        /// equal the PropertyName in CreateTokenRequestPropInit so that JSON values bind to the
        /// right slot.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateTokenRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RoleId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // SiteId and ExpiresUtc are the only nullable slots, matching their string? and
                // DateTimeOffset? types.
                Name = "SiteId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(global::Elvitia.Srv.Abstractions.Admin.TokenKind),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ExpiresUtc",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin> AlnoVioOrigin
        {
            // The first read asks Options for the contract, and the typed result is cached in
            // _AlnoVioOrigin, so later reads skip the lookup.
            get => _AlnoVioOrigin ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin>)Options.GetTypeInfo(typeof(global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin));
        }

        /// <summary>
        /// Builds the AlnoVioOrigin contract against the supplied options, so every nested lookup
        /// and setting comes from those same options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin> Create_AlnoVioOrigin(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for AlnoVioOrigin registered in the options at run time takes
            // precedence, and the object contract below is then skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin> jsonTypeInfo))
            {
                // The property and parameter initialisers are lambdas, so neither set of metadata
                // is built until the library first needs it. The property initialiser captures
                // options, so its metadata matches the options of this call.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin>
                {
                    // ObjectCreator is null, so instances are only built through the args array,
                    // and its indices must match the positions in AlnoVioOriginCtorParamInit.
                    // Loopback is unboxed straight to bool, so slot 3 must always hold a boxed
                    // bool.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin { Url = (string)args[0]!, SiteId = (string)args[1]!, Slug = (string?)args[2], Loopback = (bool)args[3]! },
                    PropertyMetadataInitializer = (global::System.Text.Json.Serialization.JsonSerializerContext _) => AlnoVioOriginPropInit(options),
                    ConstructorParameterMetadataInitializer = () => AlnoVioOriginCtorParamInit(),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AlnoVioOriginSerializeHandler
                };

                // CreateObjectInfo combines the values above into one JsonTypeInfo bound to
                // options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvitia.Srv.Abstractions.Api.AlnoVioOrigin>(options, objectInfo);
                // Setting NumberHandling to default leaves no type-level override, so numbers
                // follow the options-wide setting.
                jsonTypeInfo.NumberHandling = default;
            }
            // This assignment runs on both paths, including when a runtime converter supplied the
            // contract, so the returned info records this context as the resolver that produced
            // it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore
