/*
 * Validates indicator media file names, checks image data by decoding it, and caches decoded
 * bitmaps for chart drawing. The first request for a name creates a cache entry and starts a
 * background load. Loads across all caches are limited to two at a time. On the UI dispatcher the
 * finished bitmap is charged against a pixel budget, older idle entries are evicted, and the
 * invalidate callback asks for a redraw. Failed loads keep a message and a file signature, and
 * later lookups reload once the file on disk has changed. The cache uses no locks; the load
 * continuations that change it run on the UI dispatcher.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using SkiaSharp;
using System.Text.Json;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标图片资源：仅允许简单文件名，避免资源被解析到图片目录以外。
/// </summary>
internal static class IndicatorMediaResource
{
    /// <summary>
    /// Rejects blank names, names over 255 characters, "." and "..", anything with a separator,
    /// colon or NUL, and platform-invalid characters; "logo.png" passes while "a/b.png" fails, so
    /// only a bare name is combined with the media directory.
    /// </summary>
    internal static bool IsFileName(string resource)
        => !string.IsNullOrWhiteSpace(resource)
           && resource.Length <= 255
           && resource != "."
           && resource != ".."
           && resource.IndexOfAny(['/', '\\', ':', '\0']) < 0
           && resource.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// True only when the JSON has string "type" equal to "image" and string "anchor" equal to
    /// "pane-top-left"; missing or non-string properties give false.
    /// </summary>
    internal static bool IsPaneImage(JsonElement drawing)
        => drawing.TryGetProperty("type", out var type)
           && type.ValueKind == JsonValueKind.String
           && type.GetString() == "image"
           && drawing.TryGetProperty("anchor", out var anchor)
           && anchor.ValueKind == JsonValueKind.String
           && anchor.GetString() == "pane-top-left";

    /// <summary>
    /// The sound flag picks the sound directory; otherwise the indicator image directory is used.
    /// </summary>
    internal static string Resolve(string resource, bool sound)
    {
        // The name check is repeated here so the loader and the signature probe both get it.
        if (!IsFileName(resource)) throw new InvalidDataException("指标媒体资源必须是文件名");
        var path = sound ? AppPaths.GetSoundPath(resource) : AppPaths.GetIndicatorImagePath(resource);
        var info = new FileInfo(path);
        // LinkTarget is null for ordinary and missing files, so a missing file passes here and
        // fails later when opened.
        if (info.LinkTarget is not null) throw new InvalidDataException("指标媒体资源不支持符号链接");
        return path;
    }
}

internal static class IndicatorImageValidation
{
    /// <summary>
    /// 8 MiB, i.e. 8,388,608 bytes.
    /// </summary>
    internal const int MaxFileBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Buffers the stream in 81,920-byte chunks, then checks the header and fully decodes the
    /// pixels; the bytes are returned only if the decode succeeds. The source stream is left open
    /// for the caller.
    /// </summary>
    internal static async Task<byte[]> ReadValidatedAsync(Stream source)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81_920];
        int read;
        while ((read = await source.ReadAsync(chunk).ConfigureAwait(false)) != 0)
        {
            // Checked before writing, so an 8 MiB + 1 byte input throws without buffering the
            // excess.
            if (buffer.Length + read > MaxFileBytes) throw new InvalidDataException("图片不能超过 8 MB");
            buffer.Write(chunk, 0, read);
        }

        var bytes = buffer.ToArray();
        using var probe = new MemoryStream(bytes, writable: false);
        ValidateHeader(probe);

        // A full pixel decode catches truncated data that the header check alone accepts.
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException("图片格式不受支持或文件已损坏");
        using var decoded = new SKBitmap(codec.Info);
        if (codec.GetPixels(decoded.Info, decoded.GetPixels()) != SKCodecResult.Success)
            throw new InvalidDataException("图片数据不完整或无法解码");

        return bytes;
    }

    /// <summary>
    /// The managed stream is left undisposed so the caller can rewind and reuse it; reading
    /// advances its position, which is why Load resets it.
    /// </summary>
    internal static void ValidateHeader(Stream source)
    {
        using var stream = new SKManagedStream(source, disposeManagedStream: false);
        using var codec = SKCodec.Create(stream);
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
            throw new InvalidDataException("图片格式不受支持或尺寸无效");
    }
}

/// <summary>指标图片在一次绘制中的完整加载状态。</summary>
internal readonly record struct IndicatorImageLoadStatus(bool HasImages, bool IsLoading, string? ErrorMessage)
{
    /// <summary>No images requested, nothing loading, no error.</summary>
    public static IndicatorImageLoadStatus None { get; } = new(false, false, null);
}

/// <summary>
/// 指标图片缓存：资源按需异步加载，避免同步文件 I/O 进入图表渲染路径。
/// </summary>
internal sealed class IndicatorImageCache : IDisposable
{
    /// <summary>
    /// Up to 32 entries, 16,777,216 pixels in total (one 4096×4096 image fills it), a 5 s shield
    /// from eviction after use, and at most one failure re-check per second per entry.
    /// </summary>
    private const int MaxEntries = 32;
    private const long MaxCachedPixels = 16L * 1024 * 1024;
    private const long RecentUseRetentionMs = 5_000;
    private const long FailedRetryCheckIntervalMs = 1_000;
    /// <summary>
    /// Static, so every cache instance shares the limit of two concurrent loads.
    /// </summary>
    private static readonly SemaphoreSlim s_decodeGate = new(2, 2);

    private readonly Action _invalidate;
    private readonly Dictionary<string, Entry> _images = new(StringComparer.Ordinal);
    /// <summary>
    /// Sum of width × height for bitmaps currently held by entries.
    /// </summary>
    private long _pixels;
    /// <summary>
    /// Volatile because background loads read it off the UI thread.
    /// </summary>
    private volatile bool _disposed;

    internal IndicatorImageCache(Action invalidate) => _invalidate = invalidate;

    /// <summary>
    /// Null while loading, after failure, for invalid names, when disposed or when the table is
    /// full; the first call only starts the load, so the bitmap shows on a call made after the
    /// invalidate callback.
    /// </summary>
    internal Bitmap? Get(string resource)
    {
        if (_disposed || !IndicatorMediaResource.IsFileName(resource)) return null;

        return GetOrCreateEntry(resource)?.Bitmap;
    }

    /// <summary>
    /// Visits each distinct name and creates entries as needed; it returns at the first invalid
    /// name, full table or stored error, so later names are not requested. An empty sequence yields
    /// false, false, null.
    /// </summary>
    internal IndicatorImageLoadStatus EnsureRequestedAndGetStatus(IEnumerable<string> resources)
    {
        var hasImages = false;
        var isLoading = false;
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var resource in resources)
        {
            if (!seen.Add(resource)) continue;
            hasImages = true;
            if (!IndicatorMediaResource.IsFileName(resource))
                return new IndicatorImageLoadStatus(true, false, "图片资源名无效，请使用图片文件名。");

            var entry = GetOrCreateEntry(resource);
            if (entry is null)
                return new IndicatorImageLoadStatus(true, false, $"图片“{resource}”暂时无法加载，图片资源数量过多。");
            if (!string.IsNullOrWhiteSpace(entry.ErrorMessage))
                return new IndicatorImageLoadStatus(true, false, entry.ErrorMessage);
            // Loaded is also set on failure, so only in-flight entries count as loading.
            isLoading |= !entry.Loaded;
        }
        return new IndicatorImageLoadStatus(hasImages, isLoading, null);
    }

    internal void ClearFailures()
    {
        if (_disposed) return;

        // Keys are copied first because removing from the dictionary while enumerating it would
        // throw.
        foreach (var key in new List<string>(_images.Keys))
        {
            var entry = _images[key];
            if (string.IsNullOrWhiteSpace(entry.ErrorMessage)) continue;

            entry.Bitmap?.Dispose();
            _images.Remove(key);
        }
    }

    /// <summary>
    /// An existing entry gets its access time refreshed and a failure re-check; a new entry needs a
    /// free slot and is stored before its load starts.
    /// </summary>
    private Entry? GetOrCreateEntry(string resource)
    {
        if (_images.TryGetValue(resource, out var entry))
        {
            entry.LastAccess = Environment.TickCount64;
            TryRetryFailedEntry(resource, entry);
            return entry;
        }
        // Eviction fails when every entry is still loading or was used within the last 5 s.
        if (_images.Count >= MaxEntries && !EvictOldest()) return null;

        entry = new Entry { LastAccess = Environment.TickCount64 };
        _images.Add(resource, entry);
        _ = LoadAsync(resource, entry);
        return entry;
    }

    /// <summary>
    /// 同一图片名的文件替换后允许自动重试；持续使用中的坏文件仍由失败门限节流。
    /// </summary>
    private void TryRetryFailedEntry(string resource, Entry entry)
    {
        if (_disposed || string.IsNullOrWhiteSpace(entry.ErrorMessage)) return;

        var now = Environment.TickCount64;
        // Limits file stat calls for a failed entry to one per second.
        if (now < entry.NextRetryCheckAt) return;
        entry.NextRetryCheckAt = now + FailedRetryCheckIntervalMs;

        // Same existence, length and write time means the same bad file; a still-missing file
        // yields the default signature both times, so it is not retried.
        if (GetFileSignature(resource) == entry.FailureSignature) return;

        entry.ErrorMessage = null;
        entry.FailureSignature = default;
        entry.Loaded = false;
        // The same Entry object is reused, so the identity check in LoadAsync still accepts the
        // result.
        _ = LoadAsync(resource, entry);
    }

    /// <summary>
    /// Picks the loaded entry, failed ones included, with the smallest LastAccess among those idle
    /// at least 5 s; it disposes that entry's bitmap and subtracts its pixels.
    /// </summary>
    private bool EvictOldest()
    {
        string? oldest = null;
        var oldestKey = long.MaxValue;
        foreach (var item in _images)
        {
            if (!item.Value.Loaded || Environment.TickCount64 - item.Value.LastAccess < RecentUseRetentionMs) continue;
            if (item.Value.LastAccess >= oldestKey) continue;
            oldest = item.Key;
            oldestKey = item.Value.LastAccess;
        }

        if (oldest is null) return false;

        var old = _images[oldest].Bitmap;
        if (old is not null)
        {
            _pixels -= (long)old.PixelSize.Width * old.PixelSize.Height;
            old.Dispose();
        }

        _images.Remove(oldest);
        return true;
    }

    /// <summary>
    /// Waits for the shared gate, decodes on the thread pool, and stores the bitmap on the UI
    /// thread only if the entry is still the dictionary's current one. Any bitmap not handed over
    /// is disposed in finally, and the gate is always released.
    /// </summary>
    private async Task LoadAsync(string resource, Entry entry)
    {
        Bitmap? bitmap = null;
        await s_decodeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Covers disposal while this load waited for the gate.
            if (_disposed) return;

            bitmap = await Task.Run(() => Load(resource)).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The entry may have been evicted, cleared or replaced during decoding; the
                // finally block then disposes the unused bitmap.
                if (_disposed || !_images.TryGetValue(resource, out var current) || !ReferenceEquals(current, entry))
                    return;

                var pixels = (long)bitmap.PixelSize.Width * bitmap.PixelSize.Height;
                // With 15,000,000 pixels cached, a 1600×1250 image (2,000,000) exceeds 16,777,216,
                // so idle entries are evicted until it fits or none remain.
                while (_pixels + pixels > MaxCachedPixels && EvictOldest()) { }
                // Set before the budget check so the failure path also reports the entry as
                // finished.
                entry.Loaded = true;
                if (_pixels + pixels > MaxCachedPixels)
                {
                    MarkFailure(entry, resource, $"图片“{resource}”占用内存过大，暂时无法加载。");
                    return;
                }
                entry.Bitmap = bitmap;
                // Ownership has passed to the entry, so finally must not dispose it.
                bitmap = null;
                _pixels += pixels;
                _invalidate();
            });
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged.
            LogHelper.Quote.LogError($"[IndicatorImage] 图片不可用，原因={exception.GetType().Name}");
            if (!_disposed)
            {
                var message = BuildUserErrorMessage(resource, exception);
                // The failure is recorded on the UI thread, where the other dictionary changes
                // happen.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_disposed || !_images.TryGetValue(resource, out var current) || !ReferenceEquals(current, entry))
                        return;
                    MarkFailure(entry, resource, message);
                });
            }
        }
        finally
        {
            bitmap?.Dispose();
            s_decodeGate.Release();
        }
    }

    /// <summary>
    /// Size is rejected from the file length before decoding; the stream is rewound because the
    /// header probe advanced it.
    /// </summary>
    private static Bitmap Load(string resource)
    {
        using var stream = File.OpenRead(IndicatorMediaResource.Resolve(resource, sound: false));
        if (stream.Length > IndicatorImageValidation.MaxFileBytes)
            throw new InvalidDataException("图片不能超过 8 MB");
        IndicatorImageValidation.ValidateHeader(stream);
        stream.Position = 0;
        return new Bitmap(stream);
    }

    /// <summary>
    /// Records the current file signature for later comparison and sets Loaded so the status stops
    /// reporting loading.
    /// </summary>
    private void MarkFailure(Entry entry, string resource, string message)
    {
        entry.ErrorMessage = message;
        entry.FailureSignature = GetFileSignature(resource);
        entry.NextRetryCheckAt = Environment.TickCount64 + FailedRetryCheckIntervalMs;
        entry.Loaded = true;
    }

    /// <summary>
    /// Invalid names, missing files and any exception all give the default signature, so they
    /// compare equal to each other.
    /// </summary>
    private static FileSignature GetFileSignature(string resource)
    {
        try
        {
            var file = new FileInfo(IndicatorMediaResource.Resolve(resource, sound: false));
            return file.Exists
                ? new FileSignature(true, file.Length, file.LastWriteTimeUtc.Ticks)
                : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Maps exceptions to messages: not-found types, then the InvalidDataException texts from this
    /// file ("8 MB" for size; 格式, 损坏 or 尺寸 for format); anything else, such as the name or link
    /// checks, gets the generic message.
    /// </summary>
    private static string BuildUserErrorMessage(string resource, Exception exception)
    {
        if (exception is FileNotFoundException or DirectoryNotFoundException)
            return $"图片“{resource}”未找到，请确认已放入指标图片目录。";
        if (exception is InvalidDataException invalid)
        {
            if (invalid.Message.Contains("8 MB", StringComparison.OrdinalIgnoreCase))
                return $"图片“{resource}”超过 8 MB，无法加载。";
            if (invalid.Message.Contains("格式", StringComparison.Ordinal)
                || invalid.Message.Contains("损坏", StringComparison.Ordinal)
                || invalid.Message.Contains("尺寸", StringComparison.Ordinal))
                return $"图片“{resource}”格式不受支持或文件已损坏。";
        }
        return $"图片“{resource}”加载失败，请检查文件是否可用。";
    }

    /// <summary>
    /// The flag is set first so pending loads discard their results.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        foreach (var entry in _images.Values) entry.Bitmap?.Dispose();
        _images.Clear();
        _pixels = 0;
    }

    /// <summary>
    /// Record equality compares all three fields by value.
    /// </summary>
    private readonly record struct FileSignature(bool Exists, long Length, long LastWriteTicks);

    /// <summary>
    /// A mutable reference type, so loads and retries update the object stored in the dictionary.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// Null while loading or after failure.
        /// </summary>
        internal Bitmap? Bitmap;
        internal bool Loaded;
        internal string? ErrorMessage;
        internal FileSignature FailureSignature;
        /// <summary>
        /// Both are Environment.TickCount64 milliseconds.
        /// </summary>
        internal long NextRetryCheckAt;
        internal long LastAccess;
    }
}
