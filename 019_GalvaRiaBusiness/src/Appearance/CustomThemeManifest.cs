/*
 * Models one theme package manifest. Id, DisplayName, ThemeVariant and ResourceFile are read from
 * the JSON, while the directory and manifest path are assigned afterwards.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace GalvaRia.Business.Appearance;

/// <summary>
/// manifest.json 的反序列化模型。一个主题包目录对应一个 manifest，包含显示元数据和资源文件名。
/// ResourcePath、PackageDirectory、ManifestPath 是运行期字段（[JsonIgnore]），不参与序列化。
/// </summary>
public sealed class CustomThemeManifest
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string ThemeVariant { get; set; } = "Default";

    public string ResourceFile { get; set; } = string.Empty;

    [JsonIgnore]
    public string PackageDirectory { get; set; } = string.Empty;

    /// <summary>
    /// While PackageDirectory is still empty, Path.Combine returns ResourceFile unchanged as a
    /// relative path.
    /// </summary>
    [JsonIgnore]
    public string ResourcePath => Path.Combine(PackageDirectory, ResourceFile);

    [JsonIgnore]
    public string ManifestPath { get; set; } = string.Empty;
}
