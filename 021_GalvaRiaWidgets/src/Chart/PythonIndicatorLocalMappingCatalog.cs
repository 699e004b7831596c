/*
 * Loads a JSON manifest of cloud indicator mappings, validates every entry and keys them by cloud
 * ID. Remote catalog items or models are then matched against those stored expectations and turned
 * into local runtime IndicatorModels. Load returns the shared Empty catalog on any failure, so the
 * catalog is either complete or empty. Those failures are a missing or unparsable file, a wrong
 * schema or count, a bad or duplicate entry, or an exception. A matched entry becomes a model in
 * one of two ways. It is either a shallow copy of a local indicator found by runtime ID, or a
 * fresh model carrying a `.mai` formula that was read and hash-checked at load time.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.Util;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 校验内置映射清单并把云端指标展示端点翻译成本机运行端点；不会要求或派生本地 API 密钥。
/// </summary>
internal sealed class PythonIndicatorLocalMappingCatalog
{
    private const int SupportedSchemaVersion = 1;
    /// <summary>
    /// The manifest must hold exactly this many mappings, or the whole manifest is rejected.
    /// </summary>
    private const int ExpectedMappingCount = 23;
    private const string SystemIndicatorType = "SYSTEM";
    private const string FormulaFileExtension = ".mai";
    /// <summary>
    /// Used as the source only when the entry has no reviewed formula and the copied model has no
    /// formula source for diagnostics.
    /// </summary>
    private const string NativeRuntimeCatalogProbeSource =
        "本地兼容实现:0,NODRAW;";
    /// <summary>
    /// Returned on every load failure. With zero entries, ContainsCloudId and every Try method
    /// return false.
    /// </summary>
    private static readonly PythonIndicatorLocalMappingCatalog Empty = new(
        new Dictionary<string, MappingEntry>(StringComparer.Ordinal));

    /// <summary>
    /// Keys are the trimmed cloud IDs, compared ordinally.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MappingEntry> _entriesByCloudId;

    private PythonIndicatorLocalMappingCatalog(
        IReadOnlyDictionary<string, MappingEntry> entriesByCloudId)
    {
        _entriesByCloudId = entriesByCloudId;
    }

    internal int Count => _entriesByCloudId.Count;

    internal bool ContainsCloudId(string indicatorId)
    {
        // Trims the input because the keys were trimmed at load, so " 1001 " finds "1001". Null or
        // whitespace gives false.
        return !string.IsNullOrWhiteSpace(indicatorId)
               && _entriesByCloudId.ContainsKey(indicatorId.Trim());
    }

    /// <summary>
    /// 加载内置清单；配置缺失或格式不合法时整体降级为空目录，不影响其它端点。
    /// </summary>
    internal static PythonIndicatorLocalMappingCatalog LoadDefault()
    {
        return Load(
            AppPaths.GetPythonIndicatorCompatibilityMappingPath(),
            AppPaths.GetPythonIndicatorCompatibilityFormulaDir());
    }

    internal static PythonIndicatorLocalMappingCatalog Load(
        string manifestPath,
        string formulaDirectory)
    {
        try
        {
            if (!JsonHelper.TryReadJsonFileData<MappingManifest>(
                    manifestPath,
                    out var manifest)
                || manifest == null)
            {
                LogHelper.Quote.LogWarn(
                    "[PythonIndicatorLocalMapping] 本地映射清单不存在或无法解析，继续隐藏 Python 指标。");
                return Empty;
            }

            // Checked before any entry is built, so a wrong count never reads formula files.
            if (manifest.SchemaVersion != SupportedSchemaVersion
                || manifest.Mappings.Count != ExpectedMappingCount)
            {
                LogHelper.Quote.LogWarn(
                    $"[PythonIndicatorLocalMapping] 清单完整性校验失败: schema={manifest.SchemaVersion}, count={manifest.Mappings.Count}。");
                return Empty;
            }

            var entries = new Dictionary<string, MappingEntry>(
                ExpectedMappingCount,
                StringComparer.Ordinal);

            foreach (var mapping in manifest.Mappings)
            {
                // TryAdd fails on a repeated cloud ID, so a single duplicate empties the whole
                // catalog.
                if (!TryCreateEntry(mapping, formulaDirectory, out var entry)
                    || entry == null
                    || !entries.TryAdd(entry.CloudIndicatorId, entry))
                {
                    LogHelper.Quote.LogWarn(
                        $"[PythonIndicatorLocalMapping] 清单条目校验失败: indicator={SanitizeId(mapping.CloudIndicatorId)}。");
                    return Empty;
                }
            }

            return entries.Count == ExpectedMappingCount
                ? new PythonIndicatorLocalMappingCatalog(entries)
                : Empty;
        }
        catch (Exception ex)
        {
            // Covers exceptions thrown while reading manifest or formula files; only the message
            // is logged.
            LogHelper.Quote.LogWarn(
                $"[PythonIndicatorLocalMapping] 加载本地映射失败: error={ex.Message}");
            return Empty;
        }
    }

    /// <summary>
    /// 仅在远程目录 ID、名称、分类、版本、主副图以及 Python 源码摘要都匹配时翻译该展示条目。
    /// </summary>
    internal bool TryMapCatalogItem(
        IndicatorCatalogItem remoteItem,
        out IndicatorCatalogItem mappedItem)
    {
        ArgumentNullException.ThrowIfNull(remoteItem);

        // Assigned before matching, so a caller that gets false still holds the unchanged remote
        // item.
        mappedItem = remoteItem;
        if (!TryGetMatchingEntry(remoteItem, out _))
        {
            return false;
        }

        // The `with` expression yields a changed copy; remoteItem itself is not modified.
        mappedItem = remoteItem with
        {
            IsEditable = false,
            IsLocked = false,
            ModelState = IndicatorCatalogModelState.Failed,
            SourceCodeLanguage = "MYLANGUAGE"
        };
        return true;
    }

    internal bool TryCreateRuntimeModel(
        IndicatorCatalogItem remoteItem,
        out IndicatorModel? mappedModel)
    {
        ArgumentNullException.ThrowIfNull(remoteItem);

        mappedModel = null;
        // This overload checks only item metadata. There is no source hash comparison, unlike the
        // IndicatorModel overload.
        return TryGetMatchingEntry(remoteItem, out var entry)
               && entry != null
               && TryCreateRuntimeModel(entry, out mappedModel);
    }

    internal bool TryCreateRuntimeModel(
        IndicatorModel remoteModel,
        out IndicatorModel? mappedModel)
    {
        ArgumentNullException.ThrowIfNull(remoteModel);

        mappedModel = null;
        // Looks up the untrimmed IndicatorId, then requires matching metadata and a matching
        // SHA-256 of the remote Python source.
        if (!_entriesByCloudId.TryGetValue(remoteModel.IndicatorId, out var entry)
            || !MatchesRemoteModel(entry, remoteModel)
            || !MatchesExpectedPythonSource(entry, remoteModel.SourceCode))
        {
            return false;
        }

        return TryCreateRuntimeModel(entry, out mappedModel);
    }

    /// <summary>
    /// 判断指标详情的元数据是否与本地镜像配置时记录的远端指标一致。
    /// </summary>
    internal bool MatchesConfiguredRemoteMetadata(IndicatorModel remoteModel)
    {
        ArgumentNullException.ThrowIfNull(remoteModel);

        // Metadata only; the source code is not hashed here.
        return _entriesByCloudId.TryGetValue(remoteModel.IndicatorId, out var entry)
               && MatchesRemoteModel(entry, remoteModel);
    }

    private bool TryGetMatchingEntry(
        IndicatorCatalogItem remoteItem,
        out MappingEntry? entry)
    {
        entry = null;
        // Every listed condition must hold. A period of 1 means a main item:
        // ExpectedPositionPeriod 0 requires IsMain false, and 1 requires true.
        if (!_entriesByCloudId.TryGetValue(remoteItem.IndicatorId, out var candidate)
            || remoteItem.Source != IndicatorCatalogSource.Server
            || !remoteItem.IsCloudSynced
            || !IndicatorSourceCodeLanguages.IsPython(remoteItem.SourceCodeLanguage)
            || !string.Equals(
                remoteItem.IndicatorType,
                SystemIndicatorType,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                remoteItem.Name,
                candidate.ExpectedName,
                StringComparison.Ordinal)
            || !string.Equals(
                remoteItem.Category,
                candidate.ExpectedCategory,
                StringComparison.Ordinal)
            || remoteItem.Version != candidate.ExpectedVersion
            || remoteItem.IsMain != (candidate.ExpectedPositionPeriod == 1))
        {
            return false;
        }

        entry = candidate;
        return true;
    }

    private static bool MatchesRemoteModel(
        MappingEntry entry,
        IndicatorModel remoteModel)
    {
        // IsCloudSync must be exactly 1, and PositionPeriod is compared directly instead of
        // through IsMain.
        return remoteModel.IsCloudSync == 1
               && IndicatorSourceCodeLanguages.IsPython(remoteModel.SourceCodeLang)
               && string.Equals(
                   remoteModel.IndicatorType,
                   SystemIndicatorType,
                   StringComparison.OrdinalIgnoreCase)
               && string.Equals(
                   remoteModel.Name,
                   entry.ExpectedName,
                   StringComparison.Ordinal)
               && string.Equals(
                   remoteModel.Category,
                   entry.ExpectedCategory,
                   StringComparison.Ordinal)
               && remoteModel.Version == entry.ExpectedVersion
               && remoteModel.PositionPeriod == entry.ExpectedPositionPeriod;
    }

    private static bool MatchesExpectedPythonSource(
        MappingEntry entry,
        string? pythonSource)
    {
        if (string.IsNullOrWhiteSpace(pythonSource))
        {
            return false;
        }

        // Both hashes are lowercase hex: ComputeSourceSha256 lowercases its output, and
        // TryCreateEntry lowercases the manifest value.
        return string.Equals(
            ComputeSourceSha256(pythonSource),
            entry.ExpectedPythonSourceSha256,
            StringComparison.Ordinal);
    }

    private static bool TryCreateRuntimeModel(
        MappingEntry entry,
        out IndicatorModel? mappedModel)
    {
        IndicatorModel? probeModel = null;
        // For native-runtime entries the local indicator must exist, or mapping fails.
        // Reviewed-source entries have no runtime ID and start from a new model.
        if (!string.IsNullOrWhiteSpace(entry.LocalRuntimeIndicatorId))
        {
            probeModel = IndicatorConfig.GetIndicatorById(entry.LocalRuntimeIndicatorId);
            if (probeModel == null)
            {
                mappedModel = null;
                return false;
            }
        }

        // All edits below apply to the ShallowCopy result rather than to the model
        // GetIndicatorById returned.
        mappedModel = probeModel?.ShallowCopy() ?? new IndicatorModel();
        mappedModel.IndicatorId = entry.CloudIndicatorId;
        mappedModel.Name = entry.ExpectedName;
        mappedModel.Category = entry.ExpectedCategory;
        mappedModel.IsMain = entry.ExpectedPositionPeriod == 1;
        // AttachedType follows IsMain: 0 for main, 2 otherwise.
        mappedModel.AttachedType = mappedModel.IsMain ? 0 : 2;
        // Source is chosen in this order: the reviewed formula text, then the copied model's own
        // source if HasFormulaSourceForDiagnostics, then the probe constant. Only native-runtime
        // entries reach the last two, since their LocalSourceCode is null.
        mappedModel.SourceCode = entry.LocalSourceCode
                                 ?? (mappedModel.HasFormulaSourceForDiagnostics
                                     ? mappedModel.SourceCode
                                     : NativeRuntimeCatalogProbeSource);
        // A key already on the copied model is kept; otherwise the expected name is used.
        mappedModel.IndicatorKey = string.IsNullOrWhiteSpace(mappedModel.IndicatorKey)
            ? entry.ExpectedName
            : mappedModel.IndicatorKey;
        mappedModel.IndicatorType = SystemIndicatorType;
        mappedModel.SourceCodeLang = "MYLANGUAGE";
        mappedModel.RuntimeOutputNames = entry.LocalOutputNames;
        mappedModel.Version = entry.ExpectedVersion;
        mappedModel.PositionPeriod = entry.ExpectedPositionPeriod;
        mappedModel.IsReadonly = false;
        mappedModel.IsDraft = false;
        mappedModel.SourceCodeEncrypt = false;
        mappedModel.IsRuntimeReady = true;
        mappedModel.IsCloudSync = 1;
        mappedModel.IsSourceCodeHidden = true;
        mappedModel.IsLocalCompatibilityMapping = true;

        // An empty string means the manifest listed no styles, so the copied model's LineStyles
        // stay in place.
        if (!string.IsNullOrEmpty(entry.LocalLineStyles))
        {
            mappedModel.LineStyles = entry.LocalLineStyles;
        }

        return true;
    }

    private static bool TryCreateEntry(
        MappingEntryDto dto,
        string formulaDirectory,
        out MappingEntry? entry)
    {
        entry = null;
        // Every text field is trimmed, and null becomes empty, so the length checks below reject
        // missing values.
        var cloudId = dto.CloudIndicatorId?.Trim() ?? string.Empty;
        var expectedName = dto.ExpectedName?.Trim() ?? string.Empty;
        var expectedCategory = dto.ExpectedCategory?.Trim() ?? string.Empty;
        // Lowercased so uppercase hex in the manifest still compares equal to the computed hash.
        var expectedSourceSha = dto.ExpectedPythonSourceSha256?
            .Trim()
            .ToLowerInvariant() ?? string.Empty;
        var localSourceSha = dto.LocalSourceSha256?
            .Trim()
            .ToLowerInvariant() ?? string.Empty;
        var localRuntimeId = dto.LocalRuntimeIndicatorId?.Trim() ?? string.Empty;
        var localSourceFile = dto.LocalSourceFile?.Trim() ?? string.Empty;
        var hasNativeRuntime = localRuntimeId.Length > 0;
        var hasReviewedSource = localSourceFile.Length > 0;

        // An entry is rejected unless all of these hold: the ID parses as a long, and name and
        // category are non-empty. The version must be positive, the period 0 or 1, and the
        // expected hash 64 hex characters. Exactly one of runtime ID and source file must be set.
        // A reviewed file needs a valid local hash, and a native runtime must have no local hash.
        // For example, setting both runtime ID and source file makes the two flags equal, so the
        // entry fails.
        var hasInvalidIdentity = !long.TryParse(cloudId, out _)
                                 || expectedName.Length == 0
                                 || expectedCategory.Length == 0
                                 || dto.ExpectedVersion <= 0
                                 || dto.ExpectedPositionPeriod is not (0 or 1)
                                 || !IsSha256(expectedSourceSha)
                                 || hasNativeRuntime == hasReviewedSource
                                 || (hasReviewedSource
                                     && !IsSha256(localSourceSha))
                                 || (hasNativeRuntime && localSourceSha.Length > 0);
        if (hasInvalidIdentity)
        {
            return false;
        }
        var localSource = (string?)null;
        if (hasReviewedSource)
        {
            // The file name must be exactly the cloud ID plus ".mai", so ID "1001" requires
            // "1001.mai". The path is built from this expected name, not the manifest value.
            var expectedFileName = cloudId + FormulaFileExtension;
            if (!string.Equals(localSourceFile, expectedFileName, StringComparison.Ordinal))
            {
                return false;
            }

            var sourcePath = Path.Combine(formulaDirectory, expectedFileName);
            if (!File.Exists(sourcePath))
            {
                return false;
            }

            // Stored normalized. Hashing normalizes again, which changes nothing because the
            // normalization is idempotent.
            localSource = NormalizeSourceForHash(
                File.ReadAllText(sourcePath, Encoding.UTF8));
            // The formula must pass HasExecutableContent, and its normalized hash must equal the
            // manifest's local hash.
            if (!IndicatorSourceCodeResolver.HasExecutableContent(localSource)
                || !string.Equals(
                    ComputeSourceSha256(localSource),
                    localSourceSha,
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        entry = new MappingEntry(
            cloudId,
            expectedName,
            expectedCategory,
            dto.ExpectedVersion,
            dto.ExpectedPositionPeriod,
            expectedSourceSha,
            hasNativeRuntime ? localRuntimeId : null,
            localSource,
            dto.LocalLineStyles.Count == 0
                ? string.Empty
                : IndicatorLineStyle.SerializeToCloudJson(dto.LocalLineStyles),
            dto.LocalOutputNames.ToImmutableDictionary(
                StringComparer.Ordinal));
        return true;
    }

    private static bool IsSha256(string value)
    {
        // Uri.IsHexDigit accepts both cases, but callers pass lowercased values, so stored hashes
        // are lowercase.
        return value.Length == 64
               && value.All(static character => Uri.IsHexDigit(character));
    }

    private static string ComputeSourceSha256(string value)
    {
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(NormalizeSourceForHash(value)))).ToLowerInvariant();
    }

    private static string NormalizeSourceForHash(string value)
    {
        // Example: "a\r\nb\r" becomes "a\nb\n" and then "a\nb". Line-ending style and surrounding
        // whitespace therefore do not change the hash.
        return value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();
    }

    private static string SanitizeId(string? value)
    {
        // Log-only form of an ID: letters and digits only, at most 32 characters, and null becomes
        // "".
        return new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Take(32)
            .ToArray());
    }

    /// <summary>
    /// Deserialization shape of the manifest file; entries are validated separately by
    /// TryCreateEntry.
    /// </summary>
    private sealed class MappingManifest
    {
        public int SchemaVersion { get; set; }

        public List<MappingEntryDto> Mappings { get; set; } = [];
    }

    private sealed class MappingEntryDto
    {
        public string CloudIndicatorId { get; set; } = string.Empty;

        public string ExpectedName { get; set; } = string.Empty;

        public string ExpectedCategory { get; set; } = string.Empty;

        public int ExpectedVersion { get; set; }

        public int ExpectedPositionPeriod { get; set; }

        public string ExpectedPythonSourceSha256 { get; set; } = string.Empty;

        public string LocalRuntimeIndicatorId { get; set; } = string.Empty;

        public string LocalSourceFile { get; set; } = string.Empty;

        public string LocalSourceSha256 { get; set; } = string.Empty;

        public List<IndicatorLineStyle> LocalLineStyles { get; set; } = [];

        public Dictionary<string, string> LocalOutputNames { get; set; } = [];
    }

    /// <summary>
    /// Holds only validated values. LocalRuntimeIndicatorId is null for reviewed-source entries,
    /// and LocalSourceCode is null for native-runtime ones.
    /// </summary>
    private sealed record MappingEntry(
        string CloudIndicatorId,
        string ExpectedName,
        string ExpectedCategory,
        int ExpectedVersion,
        int ExpectedPositionPeriod,
        string ExpectedPythonSourceSha256,
        string? LocalRuntimeIndicatorId,
        string? LocalSourceCode,
        string? LocalLineStyles,
        IReadOnlyDictionary<string, string> LocalOutputNames);
}
