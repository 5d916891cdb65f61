namespace CredsBroker.Shared;

public partial class ProtocolJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
    /// <summary>
    /// Typed metadata for RuntimePrincipalInfo, resolved once through Options and kept in
    /// _RuntimePrincipalInfo.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<RuntimePrincipalInfo> RuntimePrincipalInfo
    {
        get
        {
            // GetTypeInfo returns the non-generic JsonTypeInfo, hence the cast through object. Two
            // threads can both see null and both resolve; either result may be stored, and the
            // options cache the instance.
            return _RuntimePrincipalInfo ?? (_RuntimePrincipalInfo = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<RuntimePrincipalInfo>)(object)Options.GetTypeInfo(typeof(RuntimePrincipalInfo)));
        }
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<RuntimePrincipalInfo> Create_RuntimePrincipalInfo(System.Text.Json.JsonSerializerOptions options)
    {
        // When the options carry a converter for RuntimePrincipalInfo, its type info is used as is
        // and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<RuntimePrincipalInfo>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<RuntimePrincipalInfo> jsonTypeInfo))
        {
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<RuntimePrincipalInfo> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<RuntimePrincipalInfo>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = (object[] args) => new RuntimePrincipalInfo((string)args[0], (string)args[1], (long?)args[2], (string)args[3], (string)args[4], (string)args[5], (bool)args[6]),
                PropertyMetadataInitializer = (_) => RuntimePrincipalInfoPropInit(options),
                ConstructorParameterMetadataInitializer = RuntimePrincipalInfoCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(RuntimePrincipalInfo).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[]
                {
                    typeof(string),
                    typeof(string),
                    typeof(long?),
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(bool)
                }, null),
                SerializeHandler = RuntimePrincipalInfoSerializeHandler
            };
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<RuntimePrincipalInfo>(options, objectInfo);
            // Null leaves number handling for this type to the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Links the type info back to this context, including when it came from a runtime
        // converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RuntimePrincipalInfoPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // The length must equal the number of entries filled below, seven.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

        // Setters throw because the properties are init-only; values arrive only through the
        // constructor, so reading never calls them.
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RuntimePrincipalInfo),
            Converter = null,
            Getter = static obj => ((RuntimePrincipalInfo)obj).Id,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = "id",
            AttributeProviderFactory = static () => typeof(RuntimePrincipalInfo).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Id is marked non-nullable for both reading and writing. When the options respect
        // nullable annotations, a null id throws; otherwise these flags have no effect. Transport
        // below follows the same rule, while the optional fields carry no such flags.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RuntimePrincipalInfo),
            Converter = null,
            Getter = static obj => ((RuntimePrincipalInfo)obj).Transport,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Transport",
            JsonPropertyName = "transport",
            AttributeProviderFactory = static () => typeof(RuntimePrincipalInfo).GetProperty("Transport", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RuntimePrincipalInfo),
            Converter = null,
            Getter = static obj => ((RuntimePrincipalInfo)obj).ProcessId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProcessId",
            JsonPropertyName = "process_id",
            AttributeProviderFactory = static () => typeof(RuntimePrincipalInfo).GetProperty("ProcessId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(long?), System.Array.Empty<System.Type>(), null),
        };
        // No nullability flags are set here, so a null or absent process_id is accepted on both
        // read and write.
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info2);

        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RuntimePrincipalInfo),
            Converter = null,
            Getter = static obj => ((RuntimePrincipalInfo)obj).ExecutablePath,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExecutablePath",
            JsonPropertyName = "executable_path",
            AttributeProviderFactory = static () => typeof(RuntimePrincipalInfo).GetProperty("ExecutablePath", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RuntimePrincipalInfo),
            Converter = null,
            Getter = static obj => ((RuntimePrincipalInfo)obj).ExecutableSha256,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExecutableSha256",
            JsonPropertyName = "executable_sha256",
            AttributeProviderFactory = static () => typeof(RuntimePrincipalInfo).GetProperty("ExecutableSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

        var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RuntimePrincipalInfo),
            Converter = null,
            Getter = static obj => ((RuntimePrincipalInfo)obj).ProcessStartedAt,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProcessStartedAt",
            JsonPropertyName = "process_started_at",
            AttributeProviderFactory = static () => typeof(RuntimePrincipalInfo).GetProperty("ProcessStartedAt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

        var info6 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RuntimePrincipalInfo),
            Converter = null,
            Getter = static obj => ((RuntimePrincipalInfo)obj).Attested,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Attested",
            JsonPropertyName = "attested",
            AttributeProviderFactory = static () => typeof(RuntimePrincipalInfo).GetProperty("Attested", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };
        properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);
        return properties;
    }

    /// <summary>
    /// Writes only non-null strings, and the field order here fixes the key order in the output.
    /// </summary>
    private void RuntimePrincipalInfoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, RuntimePrincipalInfo value)
    {
        // A null principal becomes the JSON literal null instead of an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        var id = value.Id;
        // Null strings are left out rather than written as null. A principal with only Id "a",
        // Transport "pipe" and Attested false writes
        // {"id":"a","transport":"pipe","attested":false}, and the reader restores the omitted
        // fields as null through the constructor defaults.
        if (id != null)
        {
            writer.WriteString(PropName_id, id);
        }

        var transport = value.Transport;
        if (transport != null)
        {
            writer.WriteString(PropName_transport, transport);
        }

        var processId = value.ProcessId;
        if (processId != null)
        {
            writer.WritePropertyName(PropName_process_id);
            // Goes through the long? type info instead of WriteNumber, so any converter or number
            // handling the options define for long? also shapes process_id.
            System.Text.Json.JsonSerializer.Serialize(writer, processId, NullableInt64);
        }

        var executablePath = value.ExecutablePath;
        if (executablePath != null)
        {
            writer.WriteString(PropName_executable_path, executablePath);
        }

        var executableSha256 = value.ExecutableSha256;
        if (executableSha256 != null)
        {
            writer.WriteString(PropName_executable_sha256, executableSha256);
        }

        var processStartedAt = value.ProcessStartedAt;
        if (processStartedAt != null)
        {
            writer.WriteString(PropName_process_started_at, processStartedAt);
        }

        // Attested is written unconditionally, so the key is present even when false.
        writer.WriteBoolean(PropName_attested, value.Attested);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Parameters with HasDefaultValue true receive DefaultValue when their JSON member is missing.
    /// An absent process_id, executable_path, executable_sha256 or process_started_at reads as
    /// null, and an absent attested reads as false. Id and Transport have no default, so a missing
    /// member is rejected only when the options require constructor parameters; otherwise they come
    /// back null.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RuntimePrincipalInfoCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Parameters bind to JSON members through the property of the same name, so these
            // names must stay equal to the property names, not the snake_case JSON names.
            Name = "Id",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Transport",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "ProcessId",
            ParameterType = typeof(long?),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "ExecutablePath",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "ExecutableSha256",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "ProcessStartedAt",
            ParameterType = typeof(string),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Attested",
            ParameterType = typeof(bool),
            Position = 6,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        },
    };

    /// <summary>
    /// The same lazy, cast-through-object lookup as for RuntimePrincipalInfo.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<SecretFingerprintInfo> SecretFingerprintInfo
    {
        get
        {
            return _SecretFingerprintInfo ?? (_SecretFingerprintInfo = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<SecretFingerprintInfo>)(object)Options.GetTypeInfo(typeof(SecretFingerprintInfo)));
        }
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<SecretFingerprintInfo> Create_SecretFingerprintInfo(System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered for SecretFingerprintInfo in the options takes precedence over
        // this metadata.
        if (!TryGetTypeInfoForRuntimeCustomConverter<SecretFingerprintInfo>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<SecretFingerprintInfo> jsonTypeInfo))
        {
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<SecretFingerprintInfo> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<SecretFingerprintInfo>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = (object[] args) => new SecretFingerprintInfo((string)args[0], (string)args[1], (string)args[2], (int)args[3], (string)args[4], (int)args[5], (string)args[6]),
                PropertyMetadataInitializer = (_) => SecretFingerprintInfoPropInit(options),
                ConstructorParameterMetadataInitializer = SecretFingerprintInfoCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(SecretFingerprintInfo).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[]
                {
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(int),
                    typeof(string),
                    typeof(int),
                    typeof(string)
                }, null),
                SerializeHandler = SecretFingerprintInfoSerializeHandler
            };
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<SecretFingerprintInfo>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Ties the resulting type info to this context as its originating resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
