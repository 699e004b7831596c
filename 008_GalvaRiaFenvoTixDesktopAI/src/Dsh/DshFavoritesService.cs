/*
 * Defines the JSON shape of the DSH favorites file: a list of directories, each with an id and a
 * name, and a list of entries. Each entry names a target and, through directory_id, a directory's
 * id. The initialisers keep fields non-null when the JSON omits them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Interface.AI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshFavoriteDirectoryRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

internal sealed class DshFavoriteEntryRecord
{
    [JsonPropertyName("target_id")]
    public string TargetId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("directory_id")]
    public string DirectoryId { get; set; } = string.Empty;
}

internal sealed class DshFavoriteFile
{
    [JsonPropertyName("directories")]
    public List<DshFavoriteDirectoryRecord> Directories { get; set; } = new();

    [JsonPropertyName("entries")]
    public List<DshFavoriteEntryRecord> Entries { get; set; } = new();
}
