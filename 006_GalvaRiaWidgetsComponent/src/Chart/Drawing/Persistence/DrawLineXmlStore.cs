/*
 * Keeps chart drawing lines in XML files under a per-account data directory, with one subfolder
 * per market and code, one file per period, a shared crossperiod file, and an optional
 * indicator-key suffix on each file name. Writes happen either directly through Save, which first
 * waits for queued work, or through QueueSave and QueueClearAllScopes, which put requests under
 * _saveGate and start at most one background worker to drain them. Load reads through
 * _latestSavesByPath first, so a queued snapshot is returned even before its file is written. The
 * worker runs saves and clears in the order of their shared sequence numbers.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// Stores drawing lines in XML grouped by security and period.
/// </summary>
internal class DrawLineXmlStore
{
    private const string RootElementName = "DrawLineData";
    private const string DrawLineElementName = "DrawLine";
    private const string CrossPeriodFileName = "crossperiod.xml";
    /// <summary>
    /// Period id written for null, bad or "trend" periods in place of their real id.
    /// </summary>
    private const int TrendPeriodId = 8192;
    private readonly object _saveGate = new();
    /// <summary>
    /// Queued saves keyed by the period/crossperiod path pair, so a newer QueueSave for the same
    /// pair replaces the unwritten older one.
    /// </summary>
    private readonly Dictionary<string, PendingSave> _pendingSaves = new(StringComparer.Ordinal);
    private readonly List<PendingClearScopes> _pendingScopeClears = [];
    /// <summary>
    /// Newest queued snapshot per single file path, read by Load; an entry leaves only after a
    /// write of that same sequence succeeds.
    /// </summary>
    private readonly Dictionary<string, PendingSave> _latestSavesByPath = new(StringComparer.Ordinal);
    private Task _saveWorker = Task.CompletedTask;
    /// <summary>
    /// True from the moment a worker is started until the worker finds both queues empty under the
    /// lock; it decides whether a new request must start a worker.
    /// </summary>
    private bool _saveWorkerRunning;
    /// <summary>
    /// Shared counter for saves and clears, bumped under _saveGate, that fixes the order the worker
    /// runs them in.
    /// </summary>
    private long _nextSaveSequence;
    private string? _accountScope;

    /// <summary>
    /// Overrides the account from CurrentUserStorageIdentity for all later path building; saves
    /// already queued keep the paths computed when they were queued.
    /// </summary>
    internal void SetAccountScope(string account)
    {
        if (string.IsNullOrWhiteSpace(account))
        {
            throw new ArgumentException("Account scope must not be empty.", nameof(account));
        }

        _accountScope = account.Trim();
    }

    /// <summary>
    /// Returns period-file lines first, then crossperiod lines; each file is read from its pending
    /// snapshot if one exists, otherwise from disk.
    /// </summary>
    public List<DrawLineItem> Load(Security security, Period period, string? indicatorKey)
    {
        var filePath = GetFilePath(security, period, false, indicatorKey);
        var crossPeriodFilePath = GetFilePath(security, period, true, indicatorKey);
        var lines = new List<DrawLineItem>();
        AppendLatestOrStoredItems(lines, filePath, false);
        AppendLatestOrStoredItems(lines, crossPeriodFilePath, true);
        return lines;
    }

    private void AppendLatestOrStoredItems(List<DrawLineItem> target, string path, bool isCrossPeriod)
    {
        // Both paths of a queued save map to the same snapshot list, so the list is filtered by
        // the crossperiod flag to pick the half that belongs to this file.
        if (TryGetLatestSave(path, out var pendingSave) && pendingSave is not null)
        {
            AppendPendingItems(target, pendingSave.Snapshots.Where(item => item.IsCrossPeriod == isCrossPeriod));
            return;
        }

        // Duplicate ids are checked per file only: the first line with an id wins, and lines with
        // a blank id are all kept.
        HashSet<string> seenIds = new(StringComparer.Ordinal);
        foreach (var line in LoadFile(path))
        {
            if (!string.IsNullOrWhiteSpace(line.Id) && !seenIds.Add(line.Id))
            {
                continue;
            }

            target.Add(line);
        }
    }

    /// <summary>
    /// A missing file, or one that fails to load or parse for any reason, gives an empty list
    /// instead of an exception.
    /// </summary>
    private static List<DrawLineItem> LoadFile(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            XDocument doc = XmlFileHelper.LoadDocument(path, LoadOptions.None);
            return ParseDocument(doc);
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Waits for the background worker first, so an older queued snapshot cannot be written over
    /// this newer direct write afterwards.
    /// </summary>
    public void Save(Security security, Period period, List<DrawLineItem> items, string? indicatorKey)
    {
        FlushPendingSaves();

        // Items are split by the string flag, where "1" or any casing of "true" counts as
        // crossperiod; both files are rewritten even when one half is empty.
        var periodItems = items.Where(item => !IsTrue(item.IsCrossPeriod)).ToList();
        var crossPeriodItems = items.Where(item => IsTrue(item.IsCrossPeriod)).ToList();
        SaveFile(GetFilePath(security, period, false, indicatorKey), periodItems);
        SaveFile(GetFilePath(security, period, true, indicatorKey), crossPeriodItems);
    }

    /// <summary>
    /// Builds both paths now, under the current account, and either hands the snapshot to the
    /// running worker or starts a new one.
    /// </summary>
    internal void QueueSave(Security security, Period period, IReadOnlyList<DrawingItem> snapshots, string? indicatorKey)
    {
        string periodPath = GetFilePath(security, period, false, indicatorKey);
        string crossPeriodPath = GetFilePath(security, period, true, indicatorKey);
        string saveKey = BuildSaveKey(periodPath, crossPeriodPath);

        lock (_saveGate)
        {
            PendingSave pendingSave = new(++_nextSaveSequence, periodPath, crossPeriodPath, snapshots);
            _pendingSaves[saveKey] = pendingSave;
            _latestSavesByPath[periodPath] = pendingSave;
            _latestSavesByPath[crossPeriodPath] = pendingSave;

            if (_saveWorkerRunning)
            {
                return;
            }

            _saveWorkerRunning = true;
            // The running worker re-checks the queues under the lock before it stops, so a request
            // added while it writes is still picked up by the same worker.
            _saveWorker = Task.Run(ProcessPendingSaves);
            DrawLineBackgroundWorkRegistry.Track(_saveWorker);
        }
    }

    /// <summary>
    /// The returned task completes with counts once the clear has run in sequence order, or faults
    /// if the folder listing itself throws.
    /// </summary>
    internal Task<ClearStoredDrawingScopesResult> QueueClearAllScopes(Security security, Period period)
    {
        // Only the folder and the period id prefix are kept, so the clear covers every indicator
        // variant of this period and all crossperiod files of the security.
        string securityDirectory = Path.GetDirectoryName(GetFilePath(security, period, false, null))!;
        string periodFilePrefix = GetLegacyPeriodId(period);
        var completion = new TaskCompletionSource<ClearStoredDrawingScopesResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_saveGate)
        {
            // A clear is a write barrier. Save completions run only after every earlier write/clear finishes,
            // so looking for a newly created file cannot reinterpret an already completed snapshot.
            _pendingScopeClears.Add(new PendingClearScopes(++_nextSaveSequence, securityDirectory, periodFilePrefix, completion));
            if (_saveWorkerRunning)
            {
                return completion.Task;
            }

            _saveWorkerRunning = true;
            _saveWorker = Task.Run(ProcessPendingSaves);
            DrawLineBackgroundWorkRegistry.Track(_saveWorker);
        }

        return completion.Task;
    }

    internal void FlushPendingSaves()
    {
        // Blocks the caller until FlushPendingSavesAsync sees no worker running.
        FlushPendingSavesAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    internal async Task FlushPendingSavesAsync()
    {
        // Loops because a new worker can start between one worker finishing and this method
        // checking the flag again; it returns only when the flag reads false.
        while (true)
        {
            Task worker;
            lock (_saveGate)
            {
                if (!_saveWorkerRunning)
                {
                    return;
                }

                worker = _saveWorker;
            }

            await worker.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each pass takes both queues out under the lock and runs them outside it, so callers can keep
    /// queueing while files are written.
    /// </summary>
    private void ProcessPendingSaves()
    {
        while (true)
        {
            PendingSave[] pendingSaves;
            PendingClearScopes[] pendingClears;
            lock (_saveGate)
            {
                if (_pendingSaves.Count == 0 && _pendingScopeClears.Count == 0)
                {
                    _saveWorkerRunning = false;
                    return;
                }

                pendingSaves = _pendingSaves.Values.OrderBy(static save => save.Sequence).ToArray();
                pendingClears = _pendingScopeClears.OrderBy(static clear => clear.Sequence).ToArray();
                _pendingSaves.Clear();
                _pendingScopeClears.Clear();
            }

            int saveIndex = 0;
            int clearIndex = 0;
            // Merges the two sorted arrays by sequence; for saves 3 and 5 and a clear 4, the order
            // is save 3, clear 4, save 5.
            while (saveIndex < pendingSaves.Length || clearIndex < pendingClears.Length)
            {
                bool runSave = clearIndex >= pendingClears.Length
                    || saveIndex < pendingSaves.Length && pendingSaves[saveIndex].Sequence < pendingClears[clearIndex].Sequence;
                if (runSave)
                {
                    ProcessPendingSave(pendingSaves[saveIndex++]);
                }
                else
                {
                    ProcessPendingClearScopes(pendingClears[clearIndex++]);
                }
            }
        }
    }

    /// <summary>
    /// A failed write is logged with its line count and exception type only, and its snapshot stays
    /// in _latestSavesByPath, so Load keeps returning it.
    /// </summary>
    private void ProcessPendingSave(PendingSave pendingSave)
    {
        bool completed = false;
        try
        {
            var items = pendingSave.Snapshots
                .Select(snapshot => DrawLineLegacyNodeAdapter.ToLineItemSnapshot(snapshot, true))
                .ToList();
            SaveFile(pendingSave.PeriodPath, items.Where(item => !IsTrue(item.IsCrossPeriod)).ToList());
            SaveFile(pendingSave.CrossPeriodPath, items.Where(item => IsTrue(item.IsCrossPeriod)).ToList());
            completed = true;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[DrawLineSync][LocalXmlSaveFailed] lines={pendingSave.Snapshots.Count}, error={ex.GetType().Name}");
        }
        finally
        {
            if (completed)
            {
                lock (_saveGate)
                {
                    // Removes the entry only if no newer snapshot for the path was queued during
                    // this write, so Load never falls back to a file older than the queue.
                    RemoveLatestSaveIfCompleted(pendingSave.PeriodPath, pendingSave.Sequence);
                    RemoveLatestSaveIfCompleted(pendingSave.CrossPeriodPath, pendingSave.Sequence);
                }
            }
        }
    }

    /// <summary>
    /// Strips lines that are not locked from matching files and reports totals; for period id 60
    /// this matches 60.xml, 60_*.xml, crossperiod.xml and crossperiod_*.xml.
    /// </summary>
    private static void ProcessPendingClearScopes(PendingClearScopes pendingClear)
    {
        try
        {
            // No folder means nothing was ever stored, so the task completes with the default
            // result.
            if (!Directory.Exists(pendingClear.SecurityDirectory))
            {
                pendingClear.Completion.TrySetResult(default);
                return;
            }

            int removedVisibleLines = 0;
            int removedLockedLines = 0;
            int failedFiles = 0;
            string periodFileName = pendingClear.PeriodFilePrefix + ".xml";
            string periodIndicatorPrefix = pendingClear.PeriodFilePrefix + "_";
            string crossPeriodIndicatorPrefix = Path.GetFileNameWithoutExtension(CrossPeriodFileName) + "_";
            string[] candidateFiles = Directory.GetFiles(pendingClear.SecurityDirectory, "*.xml", SearchOption.TopDirectoryOnly)
                .Where(path =>
                {
                    string fileName = Path.GetFileName(path);
                    return string.Equals(fileName, periodFileName, StringComparison.OrdinalIgnoreCase)
                        || fileName.StartsWith(periodIndicatorPrefix, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(fileName, CrossPeriodFileName, StringComparison.OrdinalIgnoreCase)
                        || fileName.StartsWith(crossPeriodIndicatorPrefix, StringComparison.OrdinalIgnoreCase);
                })
                .ToArray();

            foreach (string path in candidateFiles)
            {
                try
                {
                    XDocument document = XmlFileHelper.LoadDocument(path, LoadOptions.None);
                    XElement? root = document.Root;
                    // A file whose root is not DrawLineData is counted as failed and left
                    // untouched.
                    if (root is null || !string.Equals(root.Name.LocalName, RootElementName, StringComparison.Ordinal))
                    {
                        failedFiles++;
                        continue;
                    }

                    var lines = root.Elements(DrawLineElementName).ToArray();
                    var lockedLines = lines.Where(IsLockedLineElement).ToArray();
                    var visibleLines = lines.Where(static line => !IsLockedLineElement(line)).ToArray();
                    // Locked lines are counted into removedLockedLines but kept in the file; only
                    // visible lines are taken out.
                    removedLockedLines += lockedLines.Length;
                    removedVisibleLines += visibleLines.Length;

                    // A file with no visible lines is not rewritten.
                    if (visibleLines.Length == 0)
                    {
                        continue;
                    }

                    foreach (var line in visibleLines)
                    {
                        line.Remove();
                    }

                    XmlFileHelper.SaveDocument(path, document, true);
                }
                catch (Exception ex)
                {
                    failedFiles++;
                    LogHelper.Quote.LogError("[DrawLineSync][LocalScopeClearFailed] file="
                        + CreatePathDiagnostic(path) + ", error=" + ex.GetType().Name);
                }
            }

            pendingClear.Completion.TrySetResult(new ClearStoredDrawingScopesResult(
                removedVisibleLines, removedLockedLines, failedFiles));
        }
        catch (Exception ex)
        {
            // Only errors outside the per-file loop, such as listing the folder, reach here;
            // per-file errors are counted and logged above.
            pendingClear.Completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Trims the IsLocked attribute and accepts "1" or any casing of "true"; a missing attribute
    /// counts as not locked.
    /// </summary>
    private static bool IsLockedLineElement(XElement element)
    {
        string isLocked = element.Attribute("IsLocked")?.Value?.Trim() ?? string.Empty;
        return isLocked == "1" || string.Equals(isLocked, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs the first six bytes of a SHA-256 hash of the path as twelve hex characters instead of
    /// the path, which contains the account folder.
    /// </summary>
    private static string CreatePathDiagnostic(string path)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        return Convert.ToHexString(digest.AsSpan(0, 6));
    }

    private void RemoveLatestSaveIfCompleted(string path, long sequence)
    {
        if (_latestSavesByPath.TryGetValue(path, out var latestSave) && latestSave.Sequence == sequence)
        {
            _latestSavesByPath.Remove(path);
        }
    }

    private bool TryGetLatestSave(string path, out PendingSave? pendingSave)
    {
        lock (_saveGate)
        {
            return _latestSavesByPath.TryGetValue(path, out pendingSave);
        }
    }

    /// <summary>
    /// One queued write: both target paths, the raw drawing snapshots, and the sequence used for
    /// ordering and for matching in RemoveLatestSaveIfCompleted.
    /// </summary>
    private sealed record PendingSave(
        long Sequence,
        string PeriodPath,
        string CrossPeriodPath,
        IReadOnlyList<DrawingItem> Snapshots);

    private sealed record PendingClearScopes(
        long Sequence,
        string SecurityDirectory,
        string PeriodFilePrefix,
        TaskCompletionSource<ClearStoredDrawingScopesResult> Completion);

    /// <summary>
    /// Converts snapshots the same way the worker does before writing, so pending and written data
    /// come back in the same form.
    /// </summary>
    private static void AppendPendingItems(List<DrawLineItem> target, IEnumerable<DrawingItem> snapshots)
    {
        HashSet<string> seenIds = new(StringComparer.Ordinal);
        foreach (var snapshot in snapshots)
        {
            var item = DrawLineLegacyNodeAdapter.ToLineItemSnapshot(snapshot, true);
            if (!string.IsNullOrWhiteSpace(item.Id) && !seenIds.Add(item.Id))
            {
                continue;
            }

            target.Add(item);
        }
    }

    /// <summary>
    /// Creates the security folder if needed; an empty list still writes a file with an empty root,
    /// which drops any earlier lines in it.
    /// </summary>
    private static void SaveFile(string path, List<DrawLineItem> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var doc = BuildDocument(items);
        XmlFileHelper.SaveDocument(path, doc, true);
    }

    private string GetFilePath(Security security, Period period, bool isCrossPeriod, string? indicatorKey)
    {
        var fileName = isCrossPeriod
            ? CrossPeriodFileName
            : $"{GetLegacyPeriodId(period)}.xml";

        return GetFilePath(security, fileName, indicatorKey);
    }

    private string GetFilePath(Security security, string fileName, string? indicatorKey)
    {
        string account = GetCurrentAccountKey();
        var market = Sanitize(security.Market.ToString());
        var code = Sanitize(security.Code.ToString());
        return BuildFilePath(account, market, code, fileName, indicatorKey);
    }

    /// <summary>
    /// With indicator key "K", 60.xml becomes 60_K.xml and crossperiod.xml becomes
    /// crossperiod_K.xml; a blank key leaves the name as it is.
    /// </summary>
    private static string BuildFilePath(string account, string market, string code, string fileName, string? indicatorKey)
    {
        var secDir = Sanitize($"{market}_{code}");
        if (!string.IsNullOrWhiteSpace(indicatorKey))
        {
            fileName = $"{Path.GetFileNameWithoutExtension(fileName)}_{indicatorKey}.xml";
        }

        return Path.Combine(AppPaths.GetDrawLineV2DataDir(account), secDir, fileName);
    }

    /// <summary>
    /// Replaces each character not allowed in file names with '_'.
    /// </summary>
    private static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }

    private static List<DrawLineItem> ParseDocument(XDocument doc)
    {
        var items = new List<DrawLineItem>();
        var root = doc.Root;
        if (root is null)
        {
            return items;
        }

        // Nodes that throw InvalidDataException are skipped one by one; other exceptions reach
        // LoadFile, which then returns an empty list for the whole file.
        foreach (var node in root.Elements(DrawLineElementName))
        {
            try
            {
                items.Add(DrawLineLegacyNodeAdapter.FromLegacyNode(node));
            }
            catch (InvalidDataException)
            {
            }
        }
        return items;
    }

    private static XDocument BuildDocument(List<DrawLineItem> items)
    {
        var root = new XElement(RootElementName);
        foreach (var item in items)
            root.Add(DrawLineLegacyNodeAdapter.ToLegacyNode(item));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    internal static string GetLegacyPeriodId(Period period)
        => period == null || period.IsBad || string.Equals(period.name, "trend", StringComparison.OrdinalIgnoreCase)
            ? TrendPeriodId.ToString(CultureInfo.InvariantCulture)
            : period.GetRealId().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A scope set by SetAccountScope wins; otherwise the current user storage identity is
    /// required.
    /// </summary>
    private string GetCurrentAccountKey()
        => _accountScope ?? CurrentUserStorageIdentity.Require("DrawLineXmlStore");

    /// <summary>
    /// Not trimmed, unlike IsLockedLineElement; null is false.
    /// </summary>
    private static bool IsTrue(string? value)
        => value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins the two paths with a newline so the pair forms one dictionary key.
    /// </summary>
    private static string BuildSaveKey(string periodPath, string crossPeriodPath)
        => periodPath + "\n" + crossPeriodPath;
}
