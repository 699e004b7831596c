/*
 * Checks HostControlPlatformContract.Validate for external.open and the clipboard messages. It
 * covers one accepted case and one rejected case for each rule, and each rejection reports its own
 * HostControlErrorCode. Denied marks a disallowed URL form, TooLarge marks a size limit,
 * BadRequest marks a malformed message and Unsupported marks a well-formed request the host won't
 * serve.
 */
using System.Text.Json;
using GalvaRia.Ai.Runtime;
using Xunit;

namespace GalvaRia.Tests.AiRuntime;

public class HostControlPlatformContractTests
{
    /// <summary>
    /// Serializes the anonymous object to a JsonElement, so the C# property names become the JSON
    /// member names the contract sees.
    /// </summary>
    private static bool Validate(string type, object payload, out HostControlErrorCode error) =>
        HostControlPlatformContract.Validate(type, JsonSerializer.SerializeToElement(payload), out error);

    [Fact]
    public void ExternalLinksAndClipboardTextAreRefusedWithTheirOwnErrors()
    {
        Assert.True(Validate("external.open", new { surfaceId = "main", url = "https://example.com/a" }, out _));
        // An http URL is refused as Denied, so external.open accepts only https.
        Assert.False(Validate("external.open", new { surfaceId = "main", url = "http://example.com/a" }, out var error));
        Assert.Equal(HostControlErrorCode.Denied, error);
        // A URL with user info before the host is refused as Denied even over https.
        Assert.False(Validate("external.open", new { surfaceId = "main", url = "https://user@example.com/a" }, out error));
        Assert.Equal(HostControlErrorCode.Denied, error);
        // The URL here is 20 characters of prefix plus 2048 letters, 2068 in all, and it fails on
        // size (TooLarge) rather than on form.
        Assert.False(Validate("external.open", new { surfaceId = "main", url = "https://example.com/" + new string('a', 2048) }, out error));
        Assert.Equal(HostControlErrorCode.TooLarge, error);
        // An unexpected extra member makes the whole message a BadRequest, even with a valid URL.
        Assert.False(Validate("external.open", new { surfaceId = "main", url = "https://example.com/a", extra = 1 }, out error));
        Assert.Equal(HostControlErrorCode.BadRequest, error);

        // The clipboard limit counts UTF-8 bytes: 300,000 three-byte characters pass, 400,000 do not.
        Assert.True(Validate("clipboard.write", new { surfaceId = "main", format = "text", text = new string('中', 300_000) }, out _));
        Assert.False(Validate("clipboard.write", new { surfaceId = "main", format = "text", text = new string('中', 400_000) }, out error));
        Assert.Equal(HostControlErrorCode.TooLarge, error);
        // A well-formed read in a format other than text is Unsupported, not BadRequest.
        Assert.False(Validate("clipboard.read", new { surfaceId = "main", format = "html" }, out error));
        Assert.Equal(HostControlErrorCode.Unsupported, error);
        // The message type is matched case-sensitively, and an unknown type is a BadRequest.
        Assert.False(Validate("Clipboard.read", new { surfaceId = "main", format = "text" }, out error));
        Assert.Equal(HostControlErrorCode.BadRequest, error);
    }
}
