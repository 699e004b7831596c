/*
 * Builds a request object of the given type from tool-argument JSON, falling back to a
 * parameterless-constructed instance when the arguments are blank or "{}", or when they
 * deserialize to null.
 */
using System;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

internal static class CapabilityRequestBinder
{
    public static object? Bind(Type requestType, string? argumentsJson)
    {
        ArgumentNullException.ThrowIfNull(requestType);
        if (string.IsNullOrWhiteSpace(argumentsJson) || argumentsJson.Trim() == "{}")
        {
            return CreateDefault(requestType);
        }

        // The text is parsed before it is deserialized, and the parsed document is disposed when
        // the method returns.
        using var _ = JsonHelper.ParseDocument(argumentsJson);
        return JsonHelper.DeserializeObjectByType(argumentsJson, requestType) ?? CreateDefault(requestType);
    }

    private static object? CreateDefault(Type requestType)
    {
        // Returns null when the type has no public parameterless constructor.
        return requestType.GetConstructor(Type.EmptyTypes) == null ? null : Activator.CreateInstance(requestType);
    }
}
