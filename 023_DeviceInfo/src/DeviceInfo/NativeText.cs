/*
 * Turns native byte buffers into managed strings and percent-encodes text as UTF-8. Native buffers
 * are read up to the first zero byte or a length cap, then decoded as strict UTF-8, with code page
 * 936 used when the bytes are not valid UTF-8. That legacy encoding is built once, when the type
 * is first initialized. The code-pages provider is first looked up by reflection and registered;
 * if code page 936 is still unavailable, UTF-8 takes its place and a log entry is written.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceInfo;

internal static class NativeText
{
    private static readonly Encoding LegacyEncodingInstance = CreateLegacyEncoding();

    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static Encoding LegacyEncoding => LegacyEncodingInstance;

    public static string FromPointerAnsi(nint value)
    {
        return value == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(value) ?? string.Empty;
    }

    public static string FromPointerWithLength(nint value, int byteLength)
    {
        if (value == IntPtr.Zero || byteLength <= 0)
        {
            return string.Empty;
        }

        var bytes = ReadBytesUntilNull(value, byteLength);
        return bytes.Length == 0 ? string.Empty : DecodeBytes(bytes);
    }

    public static string DecodeBytes(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // StrictUtf8 throws on invalid bytes instead of inserting replacement characters,
            // which is what sends such input to the legacy decode.
            return StrictUtf8.GetString(bytes);
        }
        catch
        {
            return LegacyEncoding.GetString(bytes);
        }
    }

    public static string PercentEncode(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        var builder = new StringBuilder(bytes.Length);
        foreach (var item in bytes)
        {
            if (NeedsEncoding(item))
            {
                builder.Append('%');
                // A space (32) becomes %20, and each byte of a multi-byte character is escaped
                // separately, so é (C3 A9) becomes %C3%A9.
                builder.Append(item.ToString("X2"));
            }
            else
            {
                // Only bytes 33 to 127 reach this branch, so each maps directly to the character
                // with the same code.
                builder.Append((char)item);
            }
        }

        return builder.ToString();
    }

    private static bool NeedsEncoding(byte item)
    {
        // Control bytes, space and every non-ASCII byte are escaped.
        if (item <= 32 || item >= 128)
        {
            return true;
        }

        return item switch
        {
            (byte)'#' or (byte)'%' or (byte)'&' or (byte)'+' or (byte)'/' or (byte)'=' or (byte)'?' => true,
            _ => false,
        };
    }

    private static Encoding CreateLegacyEncoding()
    {
        RegisterCodePagesProvider();
        try
        {
            return Encoding.GetEncoding(936);
        }
        catch
        {
            DevicePlatform.DeviceFingerprintLog.WriteEntry("legacy_encoding_fallback", "codePage=936;fallback=utf-8");
            return Encoding.UTF8;
        }
    }

    private static void RegisterCodePagesProvider()
    {
        try
        {
            // The type is resolved by name at run time; if its assembly cannot be loaded, type is
            // null and no provider is registered.
            var type = Type.GetType("System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages");
            var instance = type?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (instance is EncodingProvider provider)
            {
                Encoding.RegisterProvider(provider);
            }
        }
        catch
        {
            DevicePlatform.DeviceFingerprintLog.WriteEntry("codepages_provider_register_failed",
                "provider=System.Text.Encoding.CodePages");
        }
    }

    private static byte[] ReadBytesUntilNull(nint value, int byteLength)
    {
        var length = 0;
        // Stops at the first zero byte or after byteLength bytes, so a 5-byte buffer with no zero
        // and a cap of 5 yields all 5 bytes.
        while (length < byteLength && Marshal.ReadByte(value, length) != 0)
        {
            length++;
        }

        if (length == 0)
        {
            return [];
        }

        var bytes = new byte[length];
        Marshal.Copy(value, bytes, 0, length);
        return bytes;
    }
}
