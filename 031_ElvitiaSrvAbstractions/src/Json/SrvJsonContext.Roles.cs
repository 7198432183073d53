/*
 * Supplies System.Text.Json metadata so Role and RoleAssignment objects can be written and read
 * without runtime reflection over their members. For Role, RolePropInit describes each member,
 * RoleCtorParamInit lists the init-only values that reading collects before building an instance,
 * and RoleSerializeHandler writes a Role straight to a Utf8JsonWriter. RoleAssignment is exposed
 * through a cached property that asks the options for its type info, which leads to
 * Create_RoleAssignment building the object metadata and tagging it with this context.
 */
using System;
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Elvitia.Srv.Abstractions.Json
{
    public sealed partial class SrvJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds the five member descriptors for Role in declaration order. Each getter casts the
        /// boxed object to Role, and each setter throws because the members are init-only, so
        /// values read from JSON reach a Role only through the parameterized creator that
        /// RoleCtorParamInit feeds.
        /// </summary>
        private static JsonPropertyInfo[] RolePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            // AttributeProviderFactory finds the property by reflection using its exact type and
            // no index parameters; it runs only when the serializer needs the member's attributes,
            // not on every read or write.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Elvitia.Srv.Abstractions.Admin.Role),
                Converter = null,
                Getter = static obj => ((Elvitia.Srv.Abstractions.Admin.Role)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Elvitia.Srv.Abstractions.Admin.Role).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marked required: reading JSON that lacks this member throws a JsonException instead
            // of producing a Role without an Id.
            properties[0].IsRequired = true;
            // With both nullable flags false, options that respect nullable annotations reject
            // writing a null Id and reject reading a JSON null into it; with that option off the
            // flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Elvitia.Srv.Abstractions.Admin.Role),
                Converter = null,
                Getter = static obj => ((Elvitia.Srv.Abstractions.Admin.Role)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Elvitia.Srv.Abstractions.Admin.Role).GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Elvitia.Srv.Abstractions.Admin.Role),
                Converter = null,
                Getter = static obj => ((Elvitia.Srv.Abstractions.Admin.Role)obj).Description,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Elvitia.Srv.Abstractions.Admin.Role).GetProperty("Description", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            // Description keeps the default nullability and is not required, so input may omit it
            // or give null.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<Elvitia.Srv.Abstractions.Admin.Permission>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Elvitia.Srv.Abstractions.Admin.Role),
                Converter = null,
                Getter = static obj => ((Elvitia.Srv.Abstractions.Admin.Role)obj).Permissions,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Permissions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Elvitia.Srv.Abstractions.Admin.Role).GetProperty("Permissions", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(Elvitia.Srv.Abstractions.Admin.Permission), System.Array.Empty<System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Permissions must be present in input, but no nullability flags are set for it here.
            properties[3].IsRequired = true;

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Elvitia.Srv.Abstractions.Admin.Role),
                Converter = null,
                Getter = static obj => ((Elvitia.Srv.Abstractions.Admin.Role)obj).IsBuiltIn,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBuiltIn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Elvitia.Srv.Abstractions.Admin.Role).GetProperty("IsBuiltIn", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), System.Array.Empty<System.Type>(), null),
            };
            // IsBuiltIn is not required, so input that omits it is not an error.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        /// <summary>
        /// Writes a Role directly, bypassing the property descriptors, in a fixed order: Id, Name,
        /// Description, Permissions, IsBuiltIn. For example, a Role with Id "r1", Name "Admin",
        /// Description null and IsBuiltIn true produces an object with the id and name strings, no
        /// description member at all, then the permissions value and a true flag.
        /// </summary>
        private void RoleSerializeHandler(Utf8JsonWriter writer, Elvitia.Srv.Abstractions.Admin.Role? value)
        {
            // A null Role is written as a JSON null literal rather than as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var typedValue = ((Elvitia.Srv.Abstractions.Admin.Role)value).Id;
                // A null string is skipped rather than written as null, so the member is absent
                // from the output; reading that text back would fail, because Id is required.
                if (typedValue != null)
                {
                    writer.WriteString(PropName_id, typedValue);
                }
            }

            {
                var typedValue = ((Elvitia.Srv.Abstractions.Admin.Role)value).Name;
                if (typedValue != null)
                {
                    writer.WriteString(PropName_name, typedValue);
                }
            }

            {
                var typedValue = ((Elvitia.Srv.Abstractions.Admin.Role)value).Description;
                if (typedValue != null)
                {
                    writer.WriteString(PropName_description, typedValue);
                }
            }

            // Permissions has no null check here; its value goes to the serializer with the
            // context's Permission metadata, which decides how it is written.
            writer.WritePropertyName(PropName_permissions);
            JsonSerializer.Serialize(writer, ((Elvitia.Srv.Abstractions.Admin.Role)value).Permissions, Permission);

            // IsBuiltIn is a bool, so it is written on every call, including when false.
            writer.WriteBoolean(PropName_isBuiltIn, ((Elvitia.Srv.Abstractions.Admin.Role)value).IsBuiltIn);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the values gathered while reading before a Role is created. Each Name must match a
        /// PropertyName in RolePropInit, since the serializer pairs them by name, and Position
        /// gives the slot in the argument array passed to the creator. IsMemberInitializer marks
        /// them as init-only members set in an object initializer rather than real constructor
        /// parameters.
        /// </summary>
        private static JsonParameterInfoValues[] RoleCtorParamInit() => new JsonParameterInfoValues[]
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
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Permissions",
                ParameterType = typeof(Elvitia.Srv.Abstractions.Admin.Permission),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "IsBuiltIn",
                ParameterType = typeof(bool),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<Elvitia.Srv.Abstractions.Admin.RoleAssignment> RoleAssignment
        {
            // The first read asks the options for RoleAssignment type info, which resolves through
            // this context into Create_RoleAssignment; the result is kept in _RoleAssignment and
            // returned by later reads. The ??= takes no lock, so concurrent first reads may each
            // resolve it.
            get => _RoleAssignment ??= (JsonTypeInfo<Elvitia.Srv.Abstractions.Admin.RoleAssignment>)Options.GetTypeInfo(typeof(Elvitia.Srv.Abstractions.Admin.RoleAssignment));
        }

        private JsonTypeInfo<Elvitia.Srv.Abstractions.Admin.RoleAssignment> Create_RoleAssignment(JsonSerializerOptions options)
        {
            // When the options carry a custom converter for RoleAssignment, the helper returns
            // type info built around that converter and the member metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Elvitia.Srv.Abstractions.Admin.RoleAssignment>(options, out JsonTypeInfo<Elvitia.Srv.Abstractions.Admin.RoleAssignment> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless path: reading fills a
                // seven-slot args array at the positions from RoleAssignmentCtorParamInit and then
                // calls the creator, which sets every member in one object initializer. Both sides
                // must keep the same order; for example, args[2] must hold the PrincipalKind and
                // args[5] the CreatedUtc, or the casts go to the wrong members.
                var objectInfo = new JsonObjectInfoValues<Elvitia.Srv.Abstractions.Admin.RoleAssignment>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new Elvitia.Srv.Abstractions.Admin.RoleAssignment() { Id = (string)args[0], PrincipalId = (string)args[1], PrincipalKind = (Elvitia.Srv.Abstractions.Admin.PrincipalKind)args[2], RoleId = (string)args[3], SiteId = (string)args[4], CreatedUtc = (System.DateTimeOffset)args[5], CreatedBy = (string)args[6] },
                    PropertyMetadataInitializer = _ => RoleAssignmentPropInit(options),
                    ConstructorParameterMetadataInitializer = RoleAssignmentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(Elvitia.Srv.Abstractions.Admin.RoleAssignment).GetConstructor(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null,
                        Type.EmptyTypes,
                        null),
                    SerializeHandler = RoleAssignmentSerializeHandler
                };

                // The PropertyMetadataInitializer closure captures options, so the member
                // descriptors are built for the same options instance as this object info.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling sets no type-level override, which leaves number handling
                // to the options and member settings.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, including the custom-converter one, so the returned info
            // always names this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
