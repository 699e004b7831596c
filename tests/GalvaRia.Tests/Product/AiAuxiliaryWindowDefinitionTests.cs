/*
 * Tests how AiAuxiliaryWindowDefinition.Find looks up a role, and how TryAdmitInitialData accepts
 * or refuses a window's JSON initial data and yields its instance key.
 */
using System.Text.Json;
using GalvaRia.Product;
using Xunit;

namespace GalvaRia.Tests.Product;

public class AiAuxiliaryWindowDefinitionTests
{
    /// <summary>
    /// Serializes an anonymous object to a JsonElement; the nullable return matches the parameter,
    /// which also takes null.
    /// </summary>
    private static JsonElement? Data(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void RolesWithAnInstanceKeyNeedItInInitialDataAndUnknownRolesHaveNoDefinition()
    {
        var assistant = AiAuxiliaryWindowDefinition.Find("assistant")!;
        // For the assistant role, each of these is refused: null data, a missing sessionId, a
        // number, an empty string and a 257-character string.
        Assert.False(assistant.TryAdmitInitialData(null, out _));
        Assert.False(assistant.TryAdmitInitialData(Data(new { other = "s1" }), out _));
        Assert.False(assistant.TryAdmitInitialData(Data(new { sessionId = 7 }), out _));
        Assert.False(assistant.TryAdmitInitialData(Data(new { sessionId = "" }), out _));
        Assert.False(assistant.TryAdmitInitialData(Data(new { sessionId = new string('s', 257) }), out _));

        Assert.True(assistant.TryAdmitInitialData(Data(new { sessionId = "s1" }), out var key));
        Assert.Equal("s1", key);

        // A role without an instance-key property takes any data and keeps its fixed key.
        Assert.True(AiAuxiliaryWindowDefinition.Find("settings")!.TryAdmitInitialData(null, out var fixedKey));
        Assert.Equal("settings", fixedKey);

        // Lookup is case-sensitive, so "Assistant" finds nothing.
        Assert.Null(AiAuxiliaryWindowDefinition.Find("Assistant"));
        Assert.Null(AiAuxiliaryWindowDefinition.Find("unknown-role"));
    }
}
