/*
 * Turns tool-argument JSON into an instance of the request type. Blank input or "{}" yields a
 * default instance, and any JSON member without a matching property makes deserialization throw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>将 Tool arguments JSON 绑定到 Application DTO；未知字段直接失败。</summary>
internal static class CapabilityRequestBinder
{
    /// <summary>
    /// Copies the shared deserializer options and only switches unmapped members from ignored to an
    /// error.
    /// </summary>
    private static readonly JsonSerializerOptions StrictOptions = new(JsonHelper.DefaultDeserializerOptions)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static object? Bind(Type requestType, string? argumentsJson)
    {
        ArgumentNullException.ThrowIfNull(requestType);
        // The "{}" shortcut is an exact match after trimming, so "{ }" goes through
        // deserialization instead.
        if (string.IsNullOrWhiteSpace(argumentsJson) || argumentsJson.Trim() == "{}")
            return CreateDefault(requestType);

        using var document = JsonHelper.ParseDocument(argumentsJson);
        // A JSON null literal also falls back to the default instance.
        return JsonSerializer.Deserialize(argumentsJson, requestType, StrictOptions)
               ?? CreateDefault(requestType);
    }

    private static object? CreateDefault(Type requestType)
    {
        // Types without a parameterless constructor yield null instead of an instance.
        return requestType.GetConstructor(Type.EmptyTypes) is null
            ? null
            : Activator.CreateInstance(requestType);
    }
}
