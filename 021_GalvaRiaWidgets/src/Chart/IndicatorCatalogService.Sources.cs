/*
 * Builds the indicator catalog from built-in models, per-account JSON files, Python scripts and
 * folder trees on disk, and the remote "available" response, turning each into
 * IndicatorCatalogItem entries in a dictionary keyed by indicator ID. Every local loader inserts
 * with TryAdd, so the first source to claim an ID keeps it and the order of calls decides
 * precedence. Helpers parse the two composite ID forms, check path segments and roots, delete
 * indicator JSON files and decide which cloud request failures are transient.
 * RegisterRuntimeCacheModels loads the runtime cache once per resolved account, with
 * _runtimeCacheAccount and _rejectedPythonMappingIds guarded by _gate.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 实例化指标目录服务。
/// 当前登录账号隔离的指标 JSON（自定义/系统/广场/活动）+ 当前账号广场订阅
/// + available 快照兜底远端订阅项合并后返回唯一 catalog 真相。
/// </summary>
public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
{
    /// <summary>
    /// Deletes every top-level JSON file in the given directories that belongs to indicatorId,
    /// matched either by file name or by the IndicatorId stored inside. Returns true if at least
    /// one file was removed. Missing directories are skipped, and a directory that cannot be listed
    /// is logged and skipped. A file that cannot be deleted is logged without stopping the
    /// remaining files.
    /// </summary>
    private static bool DeleteIndicatorJsonFiles(
        string indicatorId,
        IEnumerable<string> directories)
    {
        var deleted = false;
        // Duplicates are removed case-insensitively, so one directory passed twice with different
        // casing is scanned only once.
        foreach (var directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            string[] filePaths;
            try
            {
                // ToArray forces the lazy enumeration to run inside this try, so listing errors
                // are caught here, and the file list is fixed before any deletion starts.
                filePaths = Directory.EnumerateFiles(
                        directory,
                        "*.json",
                        SearchOption.TopDirectoryOnly)
                    .ToArray();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn(
                    "[IndicatorCatalogService] 读取指标删除目录失败: " +
                    $"directory={Path.GetFileName(directory)}, " +
                    $"error={ex.Message}");
                continue;
            }

            foreach (var filePath in filePaths)
            {
                // The file-name check runs first; only files whose name differs are opened and
                // parsed.
                if (!IsIndicatorFileMatch(filePath, indicatorId))
                {
                    continue;
                }

                try
                {
                    File.Delete(filePath);
                    // Set only after a delete succeeds, so a run where every delete throws still
                    // returns false.
                    deleted = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogWarn(
                        "[IndicatorCatalogService] 删除指标文件失败: " +
                        $"file={Path.GetFileName(filePath)}, " +
                        $"error={ex.Message}");
                }
            }
        }

        return deleted;
    }

    /// <summary>
    /// Matches in two steps: an ordinal, case-sensitive compare of the file name without extension,
    /// then a parse of the file and an ordinal compare of its IndicatorId. For example "ma5.json"
    /// matches "ma5" without being read, while "MA5" does not match by name. A file that cannot be
    /// parsed, or that throws while being read, counts as no match.
    /// </summary>
    private static bool IsIndicatorFileMatch(string filePath, string indicatorId)
    {
        if (string.Equals(
                Path.GetFileNameWithoutExtension(filePath),
                indicatorId,
                StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            // A failed read or a null model falls through to false rather than throwing.
            return JsonHelper.TryReadJsonFileData<IndicatorModel>(filePath, out var model) &&
                   model != null &&
                   string.Equals(
                       model.IndicatorId,
                       indicatorId,
                       StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                "[IndicatorCatalogService] 匹配指标文件失败: " +
                $"file={Path.GetFileName(filePath)}, " +
                $"error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Accepts exactly four colon-separated parts, "custom:{category}:{name}:{main|vice}", with the
    /// prefix compared case-insensitively and any category except "python" (that form belongs to
    /// TryParsePythonIndicatorId). For example "custom:Trend:MyMa:main" gives category "Trend",
    /// name "MyMa" and isMain true. A name containing a colon yields five parts and is rejected.
    /// </summary>
    private static bool TryParseTreeIndicatorId(
        string indicatorId,
        out string category,
        out string name,
        out bool isMain)
    {
        // The outputs are reset first so every early return leaves them empty and false.
        category = string.Empty;
        name = string.Empty;
        isMain = false;

        // StringSplitOptions.None keeps empty parts, so "custom::x:main" still has four parts and
        // is then rejected by the blank-category check.
        var parts = indicatorId.Split(':', StringSplitOptions.None);
        if (parts.Length != 4 ||
            !string.Equals(parts[0], "custom", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(parts[1], "python", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(parts[1]) ||
            string.IsNullOrWhiteSpace(parts[2]) ||
            !TryParseIndicatorPartition(parts[3], out isMain))
        {
            return false;
        }

        category = parts[1];
        name = parts[2];

        // Category and name are assigned before the segment check, so on this false return they
        // already hold the parsed text; callers must rely on the return value.
        return IsSafePathSegment(category) && IsSafePathSegment(name);
    }

    /// <summary>
    /// Accepts "custom:python:{name}:{main|vice}" only; for example "custom:python:Osc:vice" gives
    /// name "Osc" and isMain false. The name must pass IsSafePathSegment, and it is assigned only
    /// after every check passes.
    /// </summary>
    private static bool TryParsePythonIndicatorId(
        string indicatorId,
        out string name,
        out bool isMain)
    {
        name = string.Empty;
        isMain = false;

        var parts = indicatorId.Split(':', StringSplitOptions.None);
        if (parts.Length != 4 ||
            !string.Equals(parts[0], "custom", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parts[1], "python", StringComparison.OrdinalIgnoreCase) ||
            !IsSafePathSegment(parts[2]) ||
            !TryParseIndicatorPartition(parts[3], out isMain))
        {
            return false;
        }

        name = parts[2];
        return true;
    }

    /// <summary>
    /// Matches "main" or "vice" case-insensitively; any other text returns false with isMain false.
    /// </summary>
    private static bool TryParseIndicatorPartition(string partition, out bool isMain)
    {
        if (string.Equals(partition, "main", StringComparison.OrdinalIgnoreCase))
        {
            isMain = true;
            return true;
        }

        if (string.Equals(partition, "vice", StringComparison.OrdinalIgnoreCase))
        {
            isMain = false;
            return true;
        }

        isMain = false;
        return false;
    }

    /// <summary>
    /// Accepts a value only if it is non-blank, is not "." or "..", and contains no invalid
    /// file-name characters and neither directory separator, so it can stand as one path component
    /// directly under a parent folder.
    /// </summary>
    private static bool IsSafePathSegment(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value != "." &&
               value != ".." &&
               value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
               value.IndexOf(Path.DirectorySeparatorChar) < 0 &&
               value.IndexOf(Path.AltDirectorySeparatorChar) < 0;
    }

    /// <summary>
    /// Both paths are made absolute and stripped of trailing separators, then the candidate must
    /// start with the root plus one separator, compared case-insensitively. For root ".../ind", the
    /// path ".../ind/a" passes, while the sibling ".../ind2/a" and the root itself both fail, so
    /// only paths strictly below the root are accepted.
    /// </summary>
    private static bool IsPathUnderRoot(string candidate, string root)
    {
        var normalizedCandidate = Path.GetFullPath(candidate)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return normalizedCandidate.StartsWith(
            normalizedRoot + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies built-in models into the catalog as System items, skipping compatibility mappings,
    /// custom-type models and models without an ID or name. A blank category becomes
    /// DefaultIndicatorCategory, and the cloud-sync flag is true only when IsCloudSync equals 1.
    /// </summary>
    private static void AddSystemIndicators(
        Dictionary<string, IndicatorCatalogItem> itemsById)
    {
        foreach (var model in IndicatorConfig.GetBuiltInIndicatorCache())
        {
            if (model.IsLocalCompatibilityMapping ||
                string.Equals(model.IndicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(model.IndicatorId) ||
                string.IsNullOrWhiteSpace(model.Name))
            {
                continue;
            }

            // TryAdd leaves any entry already stored under this ID in place.
            itemsById.TryAdd(
                model.IndicatorId,
                new IndicatorCatalogItem(
                    model.IndicatorId,
                    model.Name,
                    string.IsNullOrWhiteSpace(model.Category)
                        ? DefaultIndicatorCategory
                        : model.Category,
                    model.IsMain,
                    IndicatorCatalogSource.System,
                    IndicatorCatalogKind.Indicator,
                    false,
                    true,
                    false,
                    false,
                    model.IsDraft,
                    model.Description,
                    model.IsCloudSync == 1,
                    ResolveRuntimeModelState(model),
                    string.Empty,
                    0,
                    model.SourceCodeLang ?? string.Empty));
        }
    }

    /// <summary>
    /// Loads every per-account local source in a fixed order: custom JSON, Python scripts, folder
    /// trees, cloud (Square) JSON, then cloud drafts, each reading the current directory before its
    /// Wpf counterpart. Because every loader uses TryAdd, an ID found in an earlier directory hides
    /// the same ID in any later one.
    /// </summary>
    private static void AddUserIndicatorSources(
        Dictionary<string, IndicatorCatalogItem> itemsById,
        string accountOrUserName)
    {
        AddUserIndicators(
            itemsById,
            AppPaths.GetCustomIndicatorDir(accountOrUserName),
            IndicatorCatalogSource.Custom,
            true,
            false);

        AddUserIndicators(
            itemsById,
            AppPaths.GetWpfCustomIndicatorDir(accountOrUserName),
            IndicatorCatalogSource.Custom,
            true,
            false);

        AddUserPythonIndicators(
            itemsById,
            AppPaths.GetIndicatorCandleDir(accountOrUserName));
        AddUserPythonIndicators(
            itemsById,
            AppPaths.GetWpfCandleFunctionDir(accountOrUserName));

        AddUserTreeIndicators(
            itemsById,
            AppPaths.GetJalsavanIndicatorDir(accountOrUserName));

        AddUserTreeIndicators(
            itemsById,
            AppPaths.GetWpfJalsavanIndicatorDir(accountOrUserName));

        // Cloud directories start as Square and cloud-synced, but ResolveLocalSource may still
        // reclassify a file by its IndicatorType.
        AddUserIndicators(
            itemsById,
            AppPaths.GetCloudIndicatorDir(accountOrUserName),
            IndicatorCatalogSource.Square,
            true,
            false,
            isCloudSynced: true);

        AddUserIndicators(
            itemsById,
            AppPaths.GetWpfCloudIndicatorDir(accountOrUserName),
            IndicatorCatalogSource.Square,
            true,
            false,
            isCloudSynced: true);

        // Draft directories pass Custom as the fallback, which ResolveLocalSource returns
        // unchanged, so these files are always Custom drafts whatever their IndicatorType.
        AddUserIndicators(
            itemsById,
            AppPaths.GetCloudDraftIndicatorDir(accountOrUserName),
            IndicatorCatalogSource.Custom,
            true,
            true,
            isCloudSynced: true);

        AddUserIndicators(
            itemsById,
            AppPaths.GetWpfCloudDraftIndicatorDir(accountOrUserName),
            IndicatorCatalogSource.Custom,
            true,
            true,
            isCloudSynced: true);
    }

    /// <summary>
    /// Reads each top-level JSON file as an IndicatorModel, registers it with IndicatorConfig when
    /// registerModels is true, and adds a catalog item. Each file is handled inside its own try, so
    /// one unreadable file is logged and skipped without affecting the rest. With cloudModelsOnly
    /// set, only models whose IsCloudSync equals 1 are used.
    /// </summary>
    private static void AddUserIndicators(
        Dictionary<string, IndicatorCatalogItem> itemsById,
        string directory,
        IndicatorCatalogSource source,
        bool isEditable,
        bool isDraft,
        bool isCloudSynced = false,
        bool registerModels = true,
        bool cloudModelsOnly = false)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        string[] filePaths;
        try
        {
            filePaths = Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
                .ToArray();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 读取指标目录失败: source={source}, error={ex.Message}");
            return;
        }

        foreach (var filePath in filePaths)
        {
            try
            {
                if (!JsonHelper.TryReadJsonFileData<IndicatorModel>(filePath, out var model) ||
                    model == null)
                {
                    continue;
                }

                if (cloudModelsOnly && model.IsCloudSync != 1)
                {
                    continue;
                }

                // The stored ID is trimmed; if it is blank, the file name is used instead, so
                // "ma5.json" with no IndicatorId becomes "ma5".
                var indicatorId = string.IsNullOrWhiteSpace(model.IndicatorId)
                    ? Path.GetFileNameWithoutExtension(filePath)
                    : model.IndicatorId.Trim();

                if (string.IsNullOrWhiteSpace(indicatorId) ||
                    string.IsNullOrWhiteSpace(model.Name))
                {
                    continue;
                }

                // A file resolved to Custom has IsDraft forced to true on the model itself, and
                // that same object is then registered and used for the item's draft flag.
                var effectiveSource = ResolveLocalSource(model, source);
                if (effectiveSource == IndicatorCatalogSource.Custom)
                {
                    model.IsDraft = true;
                }
                // Readonly and editable can only be true when the resolved source is Custom;
                // System and Square items get false for both.
                var isReadonly = (effectiveSource is IndicatorCatalogSource.Custom
                    or IndicatorCatalogSource.Custom)
                    && model.IsReadonly;
                var isEditableSource = (effectiveSource is IndicatorCatalogSource.Custom
                    or IndicatorCatalogSource.Custom)
                    && isEditable;
                // An item counts as cloud-synced if its directory says so, its model has
                // IsCloudSync equal to 1, or it resolved to Square.
                var isCloudSyncedItem = isCloudSynced ||
                                        model.IsCloudSync == 1 ||
                                        effectiveSource == IndicatorCatalogSource.Square;

                // Cloud-synced models are registered as persisted cloud models; otherwise only
                // Custom models are registered as user models, so a non-synced model resolved to
                // System is not registered at all.
                if (registerModels && isCloudSyncedItem)
                {
                    IndicatorConfig.RegisterPersistedCloudModel(model);
                }
                else if (registerModels && effectiveSource == IndicatorCatalogSource.Custom)
                {
                    IndicatorConfig.RegisterUserModel(model);
                }

                var item = new IndicatorCatalogItem(
                    indicatorId,
                    model.Name.Trim(),
                    string.IsNullOrWhiteSpace(model.Category)
                        ? DefaultIndicatorCategory
                        : model.Category.Trim(),
                    model.IsMain,
                    effectiveSource,
                    IndicatorCatalogKind.Indicator,
                    false,
                    effectiveSource is not IndicatorCatalogSource.Custom,
                    isEditableSource,
                    isReadonly,
                    isDraft || model.IsDraft,
                    model.Description ?? string.Empty,
                    IsCloudSynced: isCloudSyncedItem,
                    ModelState: ResolveRuntimeModelState(model),
                    IndicatorType: model.IndicatorType ?? string.Empty,
                    Version: model.Version,
                    SourceCodeLanguage: model.SourceCodeLang ?? string.Empty);

                // The first file to produce an ID keeps it, both within a directory and across the
                // earlier loaders.
                itemsById.TryAdd(indicatorId, item);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 指标文件读取失败: file={Path.GetFileName(filePath)}, error={ex.Message}");
            }
        }
    }

    /// <summary>
    /// A Custom fallback is returned unchanged. Any other fallback is replaced by the source
    /// implied by the trimmed, upper-cased IndicatorType, and an empty or unknown type keeps the
    /// fallback. For example, a file in a cloud directory (fallback Square) whose type matches
    /// CustomIndicatorType becomes Custom, which makes it an editable draft.
    /// </summary>
    private static IndicatorCatalogSource ResolveLocalSource(
        IndicatorModel model,
        IndicatorCatalogSource fallback)
    {
        if (fallback == IndicatorCatalogSource.Custom)
        {
            return fallback;
        }

        return (model.IndicatorType ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            CustomIndicatorType => IndicatorCatalogSource.Custom,
            SystemIndicatorType or ActivityIndicatorType => IndicatorCatalogSource.System,
            SquareIndicatorType => IndicatorCatalogSource.Square,
            _ => fallback
        };
    }

    /// <summary>
    /// Treats each subfolder of the directory as a category: indicator folders directly inside it
    /// are vice indicators, and those under its "Main" subfolder are main. For example "Trend/MyMa"
    /// becomes "custom:Trend:MyMa:vice" and "Trend/Main/MyMa" becomes "custom:Trend:MyMa:main". One
    /// try covers the whole walk, so an error stops the remaining categories but keeps the items
    /// already added.
    /// </summary>
    private static void AddUserTreeIndicators(
        Dictionary<string, IndicatorCatalogItem> itemsById,
        string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        try
        {
            foreach (var categoryDirectory in Directory
                         .EnumerateDirectories(directory)
                         .ToArray())
            {
                var category = Path.GetFileName(categoryDirectory);

                if (string.IsNullOrWhiteSpace(category))
                {
                    continue;
                }

                // The vice pass skips a folder named "Main", so that folder is read only by the
                // main pass below.
                AddTreeIndicatorDirectories(
                    itemsById,
                    categoryDirectory,
                    category,
                    false);

                var mainDirectory = Path.Combine(
                    categoryDirectory,
                    "Main");

                AddTreeIndicatorDirectories(
                    itemsById,
                    mainDirectory,
                    category,
                    true);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                "[IndicatorCatalogService] 读取麦语言指标树失败: " +
                $"directory={Path.GetFileName(directory)}, " +
                $"error={ex.Message}");
        }
    }

    /// <summary>
    /// Top-level .py files become vice indicators and files in the "Main" subfolder become main
    /// ones; the vice pass runs first.
    /// </summary>
    private static void AddUserPythonIndicators(
        Dictionary<string, IndicatorCatalogItem> itemsById,
        string directory)
    {
        AddUserPythonIndicatorFiles(itemsById, directory, isMain: false);
        AddUserPythonIndicatorFiles(
            itemsById,
            Path.Combine(directory, "Main"),
            isMain: true);
    }

    /// <summary>
    /// Builds one Custom item per .py file, named after the file and identified as
    /// "custom:python:{name}:{main|vice}"; for example "Osc.py" under Main gives
    /// "custom:python:Osc:main". Items get the default category, language "PYTHON" and model state
    /// Unsupported. Because the enumeration is lazy inside the try, a listing error stops the rest
    /// of this directory and is logged.
    /// </summary>
    private static void AddUserPythonIndicatorFiles(
        Dictionary<string, IndicatorCatalogItem> itemsById,
        string directory,
        bool isMain)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        try
        {
            foreach (var filePath in Directory.EnumerateFiles(
                         directory,
                         "*.py",
                         SearchOption.TopDirectoryOnly))
            {
                // The file name is trimmed, and a blank result is skipped so no ID with an empty
                // name segment is produced.
                var name = Path.GetFileNameWithoutExtension(filePath).Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var indicatorId = $"custom:python:{name}:{(isMain ? "main" : "vice")}";
                itemsById.TryAdd(
                    indicatorId,
                    new IndicatorCatalogItem(
                        indicatorId,
                        name,
                        DefaultIndicatorCategory,
                        isMain,
                        IndicatorCatalogSource.Custom,
                        IndicatorCatalogKind.Indicator,
                        false,
                        true,
                        false,
                        false,
                        false,
                        string.Empty,
                        false,
                        IndicatorCatalogModelState.Unsupported,
                        string.Empty,
                        0,
                        "PYTHON"));
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                "[IndicatorCatalogService] 读取 Python 指标目录失败: " +
                $"directory={Path.GetFileName(directory)}, " +
                $"error={ex.Message}");
        }
    }

    /// <summary>
    /// Adds one Custom item in state Ready for each indicator folder under the given directory. A
    /// missing directory adds nothing. This method has no try of its own, so listing errors
    /// propagate to AddUserTreeIndicators, which logs them.
    /// </summary>
    private static void AddTreeIndicatorDirectories(
        Dictionary<string, IndicatorCatalogItem> itemsById,
        string directory,
        string category,
        bool isMain)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        var indicatorDirectories = Directory
            .EnumerateDirectories(directory)
            .ToArray();

        foreach (var indicatorDirectory in indicatorDirectories)
        {
            var name = Path.GetFileName(indicatorDirectory);
            // In the vice pass a folder named "Main" holds main indicators, so it is not treated
            // as an indicator called "Main".
            if (string.IsNullOrWhiteSpace(name) ||
                (!isMain && string.Equals(name, "Main", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The ID has the same four-part form that TryParseTreeIndicatorId reads back.
            var indicatorId = $"custom:{category}:{name}:{(isMain ? "main" : "vice")}";
            // Either source.jalsavan or source.txt counts as source; the result is passed where the
            // other constructors pass the draft flag.
            var hasSource = File.Exists(Path.Combine(indicatorDirectory, "source.jalsavan")) ||
                            File.Exists(Path.Combine(indicatorDirectory, "source.txt"));

            itemsById.TryAdd(
                indicatorId,
                new IndicatorCatalogItem(
                    indicatorId,
                    name,
                    category,
                    isMain,
                    IndicatorCatalogSource.Custom,
                    IndicatorCatalogKind.Indicator,
                    false,
                    true,
                    true,
                    false,
                    hasSource,
                    string.Empty,
                    false,
                    IndicatorCatalogModelState.Ready,
                    string.Empty,
                    0,
                    string.Empty));
        }
    }

    /// <summary>
    /// Awaits the _requestAvailable delegate, then parses the raw response into a status code and
    /// item list.
    /// </summary>
    private async Task<CloudIndicatorCatalogQueryResult> QueryRemoteItemsAsync(
        CancellationToken cancellationToken)
    {
        var response = await _requestAvailable(cancellationToken).ConfigureAwait(false);
        // Checked again after the await, so a response that arrives after cancellation is
        // discarded instead of parsed.
        cancellationToken.ThrowIfCancellationRequested();
        return ParseRemoteCatalogResponse(response);
    }

    /// <summary>
    /// Compares one expected subscription change with the catalog by looking up the Square item
    /// with the same ID, compared ordinally. When the change expects no install, it matches only if
    /// no such item exists. Otherwise the item must be installed with Version at least
    /// MinimumVersion; for example MinimumVersion 3 against a local version 2 does not match.
    /// </summary>
    private static bool MatchesSquareSubscription(
        IReadOnlyList<IndicatorCatalogItem> items,
        KeyValuePair<string, SquareSubscriptionChange> expected)
    {
        var localItem = items.FirstOrDefault(item =>
            item.Source == IndicatorCatalogSource.Square &&
            string.Equals(item.IndicatorId, expected.Key, StringComparison.Ordinal));

        if (!expected.Value.Installed)
        {
            return localItem == null;
        }

        return localItem is { IsInstalled: true } &&
               localItem.Version >= expected.Value.MinimumVersion;
    }

    /// <summary>
    /// A timeout is transient. An HttpRequestFailedException is transient when its status is
    /// transient, or when it has no status and its inner exception is a timeout, an
    /// HttpRequestException or a cancellation. An HttpRequestException is transient when it has no
    /// status or a transient one. Anything else is not, including a top-level
    /// OperationCanceledException and the UnauthorizedAccessException thrown by
    /// RequestAvailableResponseAsync.
    /// </summary>
    private static bool IsTransientCloudSyncFailure(Exception exception)
    {
        return exception switch
        {
            TimeoutException => true,
            HttpRequestFailedException httpException => IsTransientStatusCode(httpException.StatusCode) ||
                                                       (!httpException.StatusCode.HasValue &&
                                                        httpException.InnerException
                                                            is TimeoutException or HttpRequestException or OperationCanceledException),
            HttpRequestException requestException => !requestException.StatusCode.HasValue ||
                                                     IsTransientStatusCode(requestException.StatusCode),
            _ => false
        };
    }

    /// <summary>
    /// Only 408, 429, 500, 502, 503 and 504 count; a null status matches none of them and returns
    /// false.
    /// </summary>
    private static bool IsTransientStatusCode(HttpStatusCode? statusCode)
    {
        return statusCode is HttpStatusCode.RequestTimeout or
               HttpStatusCode.TooManyRequests or
               HttpStatusCode.InternalServerError or
               HttpStatusCode.BadGateway or
               HttpStatusCode.ServiceUnavailable or
               HttpStatusCode.GatewayTimeout;
    }

    /// <summary>
    /// Posts the catalog query and returns the raw response text. It throws
    /// UnauthorizedAccessException when no storage identity resolves or the cookie token is blank,
    /// and checks cancellation before building the request and again after the response arrives.
    /// </summary>
    private static async Task<string> RequestAvailableResponseAsync(
        CancellationToken cancellationToken)
    {
        if (!CurrentUserStorageIdentity.TryResolve(
                out _))
        {
            throw new UnauthorizedAccessException(
                "指标目录同步需要有效登录状态。");
        }

        var accessToken = await CookieManager
            .ForceGetCookie()
            .ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new UnauthorizedAccessException(
                "指标目录同步缺少认证信息。");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The body is a single property, sourceCodeLangs, carrying
        // SupportedCatalogSourceLanguages.
        var requestBody = JsonHelper.SerializeObjectByModel(
            new
            {
                sourceCodeLangs = SupportedCatalogSourceLanguages
            });
        var response = await HttpHelper.PostStringAsync(
                HttpEndpoints.Resolve(UrlType.IndicatorGatherUrl),
                requestBody,
                "application/json",
                RemoteRequestTimeoutMs,
                cookie: accessToken,
                headers: BuildRemoteHeaders(),
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return response;
    }

    /// <summary>
    /// Builds a new case-insensitive header dictionary on each call, so the version and client ID
    /// are read again for every request.
    /// </summary>
    private static Dictionary<string, string> BuildRemoteHeaders()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["X-Source"] = "futures-pc",
            ["Client-Version"] = ApplicationHelper.GetExeVersion(),
            ["Client-Id"] = HardwareHelper.GetOnlineMacAddress()
        };
    }

    /// <summary>
    /// Returns only the item list from ParseRemoteCatalogResponse and drops the status code.
    /// </summary>
    internal static IReadOnlyList<IndicatorCatalogItem> ParseRemoteItems(
        string response)
    {
        return ParseRemoteCatalogResponse(response).Items;
    }

    /// <summary>
    /// Turns the response into a status code and item list. Unparsable JSON returns Failed, and a
    /// missing or non-array "data" returns the status with null items. Any record that is not an
    /// object, has an unknown indicator_type, or lacks an id or name rejects the whole snapshot
    /// with null items rather than returning a partial list. An empty array returns an empty list,
    /// which differs from null.
    /// </summary>
    private static CloudIndicatorCatalogQueryResult ParseRemoteCatalogResponse(
        string response)
    {
        var root = JsonHelper.ParseObject(response);
        if (root == null)
        {
            return CloudIndicatorCatalogQueryResult.Failed;
        }

        // The status code is read before the data check, so it is reported even when the data is
        // missing or rejected.
        var statusCode = ReadInt(root, "status_code");
        if (root["data"] is not JsonArray data)
        {
            return new CloudIndicatorCatalogQueryResult(
                statusCode,
                null);
        }

        var items = new List<IndicatorCatalogItem>();
        var hasInvalidItem = false;
        foreach (var node in data)
        {
            if (node is not JsonObject obj)
            {
                hasInvalidItem = true;
                continue;
            }

            // The type is upper-cased before matching; an unmatched type yields a null source and
            // marks the record invalid.
            var indicatorType = ReadString(obj, "indicator_type")
                .ToUpperInvariant();
            var source = indicatorType switch
            {
                CustomIndicatorType => IndicatorCatalogSource.Custom,
                SystemIndicatorType or ActivityIndicatorType => IndicatorCatalogSource.System,
                SquareIndicatorType => IndicatorCatalogSource.Square,
                _ => (IndicatorCatalogSource?)null
            };
            var id = ReadString(obj, "id");
            var name = ReadString(obj, "name");

            if (source == null ||
                string.IsNullOrWhiteSpace(id) ||
                string.IsNullOrWhiteSpace(name))
            {
                hasInvalidItem = true;
                continue;
            }

            // The language is upper-cased too, so "python" and "Python" both count as PYTHON
            // below.
            var sourceCodeLang = ReadString(obj, "source_code_lang")
                .ToUpperInvariant();
            // True only for Custom records whose language is PYTHON.
            var pythonCustom = source == IndicatorCatalogSource.Custom &&
                               sourceCodeLang == "PYTHON";

            // Remote items are always marked cloud-synced and Ready; position_period equal to 1
            // fills the slot the local loaders fill with IsMain.
            items.Add(new IndicatorCatalogItem(
                id,
                name,
                ResolveRemoteCatalogCategory(
                    indicatorType,
                    ReadString(obj, "category_name"),
                    ReadString(obj, "protocol")),
                ReadInt(obj, "position_period") == 1,
                source.Value,
                IndicatorCatalogKind.Indicator,
                false,
                true,
                pythonCustom,
                false,
                false,
                string.Empty,
                true,
                IndicatorCatalogModelState.Ready,
                indicatorType,
                ReadInt(obj, "version"),
                sourceCodeLang,
                IsRemoteCatalog: true,
                IsUploadedToSquare: HasSquareUploadLabel(ReadString(obj, "labels"))));
        }

        // Parsing is all-or-nothing: one invalid record withholds every parsed item so an
        // incomplete snapshot is never used.
        if (hasInvalidItem)
        {
            LogHelper.Quote.LogWarn(
                "[IndicatorCatalogService] available 含无法识别的指标记录，放弃本次快照收敛: " +
                $"total={data.Count}, parsed={items.Count}");
            return new CloudIndicatorCatalogQueryResult(statusCode, null);
        }

        return new CloudIndicatorCatalogQueryResult(statusCode, items);
    }

    /// <summary>
    /// For non-custom types returns the trimmed category_name, or DefaultIndicatorCategory when it
    /// is blank. For the custom type it prefers a non-blank Category read from the protocol text.
    /// For example, a custom record with category_name "X" and protocol Category " Trend " gives
    /// "Trend", and one whose protocol has no Category gives "X".
    /// </summary>
    internal static string ResolveRemoteCatalogCategory(
        string indicatorType,
        string categoryName,
        string protocol)
    {
        // 目录服务返回 category_name 是台子名称；真实分组名在自定义指标协议 Category 中。
        var directCategory = string.IsNullOrWhiteSpace(categoryName)
            ? DefaultIndicatorCategory
            : categoryName.Trim();

        if (!string.Equals(indicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase))
        {
            return directCategory;
        }

        // A blank protocol Category falls back to the direct category rather than returning an
        // empty name.
        var protocolCategory = ReadProtocolString(protocol, "Category");
        return string.IsNullOrWhiteSpace(protocolCategory)
            ? directCategory
            : protocolCategory.Trim();
    }

    /// <summary>
    /// Registers cloud-synced models from the current account's runtime cache directory, at most
    /// once per account. Under _gate it compares the resolved account with _runtimeCacheAccount,
    /// returns early when they match, and otherwise records the new account and clears the rejected
    /// Python mapping IDs before loading. Loading runs outside the lock. A failure while reading
    /// clears the recorded account, so the next call tries again.
    /// </summary>
    private void RegisterRuntimeCacheModels()
    {
        string? accountStoragePath;
        if (!CurrentUserStorageIdentity.TryResolve(out accountStoragePath))
        {
            // 未登录且无本地账户缓存时保持清空。
            lock (_gate)
            {
                _runtimeCacheAccount = null;
                _rejectedPythonMappingIds.Clear();
            }
            return;
        }

        lock (_gate)
        {
            if (string.Equals(
                    _runtimeCacheAccount,
                    accountStoragePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The account is recorded before loading starts, so a second call for the same account
            // returns at once even while this load is still running.
            _runtimeCacheAccount = accountStoragePath;
            _rejectedPythonMappingIds.Clear();
        }

        try
        {
            var runtimeCacheDirectory = AppPaths.GetIndicatorRuntimeCacheDir(accountStoragePath);
            if (!Directory.Exists(runtimeCacheDirectory))
            {
                return;
            }

            var cloudDirectory = AppPaths.GetCloudIndicatorDir(accountStoragePath);
            foreach (var filePath in Directory.EnumerateFiles(runtimeCacheDirectory, "*.json"))
            {
                // Only models with an ID and IsCloudSync equal to 1 are loaded; others are skipped
                // silently.
                if (!JsonHelper.TryReadJsonFileData<IndicatorModel>(filePath, out var model) ||
                    model == null ||
                    string.IsNullOrWhiteSpace(model.IndicatorId) ||
                    model.IsCloudSync != 1)
                {
                    continue;
                }

                // Python models are never registered as persisted cloud models: they register a
                // mapping model, or are rejected, or are ignored.
                if (IndicatorSourceCodeLanguages.IsPython(model.SourceCodeLang))
                {
                    IndicatorModel? mapping;
                    if (_pythonIndicatorMappings.TryCreateRuntimeModel(model, out mapping))
                    {
                        // Only the mapping model is registered, not the cached Python model.
                        IndicatorConfig.RegisterCloudModel(mapping!);
                    }
                    else if (_pythonIndicatorMappings.MatchesConfiguredRemoteMetadata(model))
                    {
                        // 指纹不匹配时禁用旧映射，避免把远端源码回退成本地 Python 执行。
                        lock (_gate)
                        {
                            _rejectedPythonMappingIds.Add(model.IndicatorId);
                        }
                        // 禁用映射无法执行云端 Python 源码，只能再走远端定版。
                        IndicatorConfig.RemoveCloudModel(model.IndicatorId);
                        LogHelper.Quote.LogWarn(
                            "[PythonIndicatorLocalMapping] 同版 Python 源码指纹不匹配，已禁用本地映射: " +
                            $"indicator={model.IndicatorId}。");
                    }

                    continue;
                }
                // A Square-type model counts as legacy when a file for the same ID also exists in
                // the cloud indicator directory.
                var legacyModelCanonicalizesSquare =
                    string.Equals(
                        model.IndicatorType,
                        SquareIndicatorType,
                        StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(GetIndicatorModelFilePath(
                        cloudDirectory,
                        model.IndicatorId));
                // If consolidation throws, the failure is logged and the model read from the cache
                // is still registered below.
                if (IsAlwaysCanonicalCloudModel(model) ||
                    legacyModelCanonicalizesSquare)
                {
                    // 远端绝不产出兼容映射；存量约定路径或 Square 旧文件解析后收口为当前 ID。
                    try
                    {
                        model = ConsolidateLegacyManagedCloudRuntimeCacheFile(
                            filePath,
                            cloudDirectory,
                            model);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Quote.LogWarn(
                            "[IndicatorCatalogService] 收口可管理云指标运行时缓存失败: " +
                            $"indicator={model.IndicatorId}, error={ex.Message}");
                    }
                }

                // Every non-Python cloud model reaching this line is registered, whether or not it
                // was consolidated.
                IndicatorConfig.RegisterPersistedCloudModel(model);
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // 仅回退仍属于本次失败账户的缓存，避免覆盖切换期间已建立的新账户状态。
                if (string.Equals(
                        _runtimeCacheAccount,
                        accountStoragePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _runtimeCacheAccount = null;
                }
            }
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 读取云端运行时缓存失败: error={ex.Message}");
        }
    }

    /// <summary>
    /// Reads the rejected-ID set under _gate; entries only appear during RegisterRuntimeCacheModels
    /// and are cleared when the account changes or no account resolves.
    /// </summary>
    private bool IsPythonMappingRejected(string indicatorId)
    {
        lock (_gate)
        {
            return _rejectedPythonMappingIds.Contains(indicatorId);
        }
    }
}
