/*
 * Keeps the workbench list as a JSON array of id, title and save time. Load turns a missing index
 * into an empty list and wraps read or parse failures; Save stages the JSON in a temporary file
 * beside the index, then moves it into place.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GalvaRia.Product.Pages.Workbench;

/// <summary>持久化工作台标题与保存时间。</summary>
public sealed class AiWorkbenchStore
{
    /// <summary>
    /// Relaxed escaping keeps Chinese titles readable in the JSON instead of writing them as escape
    /// sequences.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly string _indexPath;

    public AiWorkbenchStore(string indexPath)
        => _indexPath = indexPath;

    /// <summary>布局持久化键，语言切换不变。</summary>
    public static string LayoutKey(string id)
        => id;

    public IReadOnlyList<AiWorkbenchFile> Load()
    {
        if (!File.Exists(_indexPath))
        {
            return Array.Empty<AiWorkbenchFile>();
        }
        try
        {
            var entries = JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(_indexPath));
            // A null array, a null entry, a blank id or a null title rejects the whole index
            // rather than skipping that row.
            if (entries == null || entries.Any(e => e == null || string.IsNullOrWhiteSpace(e.Id) || e.Title == null))
            {
                throw new JsonException("索引内容无效");
            }
            return entries.Select(e => new AiWorkbenchFile(e.Id, e.Title, e.SavedAt)).ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new InvalidDataException($"工作台列表读取失败，索引文件：{_indexPath}", ex);
        }
    }

    public void Save(IEnumerable<AiWorkbenchFile> files)
    {
        var directory = Path.GetDirectoryName(_indexPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        var json = JsonSerializer.Serialize(files.Select(f => new Entry(f.Id, f.Title, f.SavedAt)).ToArray(), WriteOptions);
        var staging = $"{_indexPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(staging, json);
            // Overwrite is allowed, so an existing index is replaced; a failure before this point
            // leaves the old index untouched.
            File.Move(staging, _indexPath, true);
        }
        catch
        {
            // Cleanup errors are swallowed so that the original write or move exception is the one
            // rethrown.
            try
            {
                File.Delete(staging);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    private sealed record Entry(string Id, string Title, DateTime SavedAt);
}
