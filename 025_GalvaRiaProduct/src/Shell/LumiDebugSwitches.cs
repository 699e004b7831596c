/*
 * Flips one boolean key in a JSON config file and reports file or JSON errors as a result value
 * instead of throwing. Toggle holds a process-wide lock while ReadConfig loads the object. Toggle
 * then inverts the key, serializes it and checks the size cap. ReplaceConfig writes the bytes to a
 * temporary file and moves that file over the target.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

/// <summary>
/// Toggles a boolean runtime debug flag in the top-level lumi-debug.json document without changing unrelated JSON members.
/// Read access may observe either the previous or completed file; toggle writes complete through the shared config lock.
/// </summary>
public readonly record struct LumiDebugSwitchResult(bool Succeeded, bool Enabled, string Error);

public static class LumiDebugSwitches
{
    public const string EnableTrajectoryKey = "enableTrajectory";

    public const string EnablePluginMarketplaceKey = "enablePluginMarketplace";

    private const string FileName = "lumi-debug.json";
    private const int MaximumFileBytes = 32 * 1024;
    /// <summary>
    /// Serializes toggles within this process, so two calls cannot both read the same old value and
    /// lose a flip.
    /// </summary>
    private static readonly Lock ConfigLock = new();
    /// <summary>
    /// Invalid UTF-8 makes GetString throw DecoderFallbackException, an ArgumentException, so
    /// Toggle reports it as invalid JSON.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static LumiDebugSwitchResult Toggle(string configDirectory, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var path = Path.Combine(configDirectory, FileName);

        bool enabled;
        using (ConfigLock.EnterScope())
        {
            try
            {
                var root = ReadConfig(path);
                var current = root[key] as JsonValue;
                // Any value other than JSON true becomes true, whether missing, false, a string or
                // a number; only true becomes false.
                enabled = !(current is not null && current.TryGetValue(out bool value) && value);
                root[key] = enabled;
                var content = JsonHelper.SerializeToUtf8BytesOrThrow(root);
                // The cap is checked again on output, so growing a file that is near 32 KiB fails
                // and leaves it unchanged.
                if (content.Length > MaximumFileBytes)
                {
                    return new(false, false, $"修改后的 {FileName} 将超过 {MaximumFileBytes} 字节，未修改。");
                }

                ReplaceConfig(configDirectory, path, content);
                return new(true, enabled, string.Empty);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return new(false, false, exception.Message);
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException)
            {
                return new(false, false, "lumi-debug.json 不是有效的 JSON 对象，未修改。");
            }
        }
    }

    /// <summary>
    /// A missing file or directory yields an empty object, so the first toggle creates the file
    /// holding just that key.
    /// </summary>
    private static JsonObject ReadConfig(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // One spare byte means a read of 32,769 bytes proves the file is too large without
            // reading the rest.
            var bytes = new byte[MaximumFileBytes + 1];
            var length = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            if (length > MaximumFileBytes)
            {
                throw new InvalidDataException($"{FileName} 超过 {MaximumFileBytes} 字节，未修改。");
            }

            var root = JsonHelper.ParseObject(StrictUtf8.GetString(bytes, index: 0, count: length))
                ?? throw new InvalidDataException("lumi-debug.json 不是有效的 JSON 对象，未修改。");
            return root;
        }
        catch (FileNotFoundException) { return []; }
        catch (DirectoryNotFoundException) { return []; }
    }

    private static void ReplaceConfig(string configDirectory, string path, byte[] content)
    {
        Directory.CreateDirectory(configDirectory);
        var temporaryPath = Path.Combine(configDirectory, $"{FileName}.{Guid.NewGuid():N}.tmp");
        // CreateNew with a random name never opens an existing file; on Unix the file is created
        // readable and writable by its owner only.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        var stream = new FileStream(temporaryPath, options);
        try
        {
            using (stream)
            {
                stream.Write(content);
            }

            // The overwriting move swaps in the complete content; on any failure the catch deletes
            // the temporary file and rethrows to Toggle.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch
        {
            File.Delete(temporaryPath);
            throw;
        }
    }
}
