/*
 * Loads and saves the per-account draw-line sync state as one JSON file, and defines the shapes
 * stored in it: tracked lines keyed by local id, an outbox of pending mutations and pending
 * delete-all scopes. Load throws away a file that cannot be read, has another schema version or
 * belongs to another account fingerprint, and returns a fresh document instead. In a kept
 * document, null collections are replaced and entries with unsupported line types or incomplete
 * delete-all scopes are dropped. Save logs write failures and rethrows them.
 */
using System.Text.Json.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart.DrawingSync;

internal sealed class DrawLineSyncStateStore
{
    public DrawLineSyncStateDocument Load(string account, string expectedFingerprint)
    {
        string path = AppPaths.GetDrawLineV2SyncStatePath(account);
        // The fingerprint comparison is ordinal, so a difference in case counts as another
        // account.
        if (!JsonHelper.TryReadJsonFileData(path, out DrawLineSyncStateDocument? document)
            || document == null
            || document.SchemaVersion != DrawLineSyncStateDocument.CurrentSchemaVersion
            || !string.Equals(
                document.AccountFingerprint, expectedFingerprint, StringComparison.Ordinal))
        {
            // The warning is logged only when a file exists, so a first run with no file logs
            // nothing.
            if (File.Exists(path))
            {
                LogHelper.Quote.LogWarn(
                    "[DrawLineSync][StateReset] reason=invalid-schema-or-account; " +
                    "local-v2-cache-will-be-reconciled-from-cloud");
            }

            return DrawLineSyncStateDocument.Create(expectedFingerprint);
        }

        // Deserialized JSON may hold null collections, and filling them means later code needs no
        // null checks. A recreated Lines dictionary uses ordinal keys.
        document.Lines ??= new Dictionary<string, DrawLineSyncLineState>(StringComparer.Ordinal);
        document.Outbox ??= new List<DrawLineSyncOutboxItem>();
        document.DeleteAllScopes ??=
            new List<DrawLineSyncDeleteAllScopeItem>();
        // This drops delete-all entries that lack a scope, market, code or period, and those whose
        // period equals the literal checked here.
        document.DeleteAllScopes.RemoveAll(item =>
            item == null ||
            item.Scope == null ||
            string.IsNullOrWhiteSpace(item.Scope.Market) ||
            string.IsNullOrWhiteSpace(item.Scope.Code) ||
            string.IsNullOrWhiteSpace(item.Scope.Period) ||
            string.Equals(item.Scope.Period, "69632", StringComparison.Ordinal));
        // Outbox items and tracked lines whose LineType the protocol does not support are removed,
        // so syncing only sees supported types.
        document.Outbox.RemoveAll(item => !IsSupportedPersistentLineType(item.LineType));
        foreach (string localId in document.Lines
            .Where(pair => !IsSupportedPersistentLineType(pair.Value.LineType))
            .Select(pair => pair.Key)
            .ToArray())
        {
            document.Lines.Remove(localId);
        }
        return document;
    }

    /// <summary>
    /// The stored int is cast to DrawingToolType with no range check, and the protocol alone
    /// decides whether it is supported.
    /// </summary>
    private static bool IsSupportedPersistentLineType(int lineType)
    {
        return DrawLineCloudProtocol.IsSupportedLineType(
            (DrawingToolType)lineType);
    }

    public void Save(string account, DrawLineSyncStateDocument document)
    {
        try
        {
            JsonHelper.SaveJsonFile(document, AppPaths.GetDrawLineV2SyncStatePath(account));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[DrawLineSync][StateSaveFailed] error={ex.GetType().Name}");
            // Only the exception type name is logged, and the exception is rethrown unchanged to
            // the caller.
            throw;
        }
    }
}

/// <summary>
/// A new document has schema version 1, a sequence counter starting at 1 and empty collections.
/// Create sets only the fingerprint on top of these.
/// </summary>
internal sealed class DrawLineSyncStateDocument
{
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string AccountFingerprint { get; set; } = string.Empty;
    public long NextSequence { get; set; } = 1;
    public Dictionary<string, DrawLineSyncLineState> Lines { get; set; } =
        new(StringComparer.Ordinal);
    public List<DrawLineSyncOutboxItem> Outbox { get; set; } = new();
    public List<DrawLineSyncDeleteAllScopeItem> DeleteAllScopes { get; set; } = new();

    public static DrawLineSyncStateDocument Create(string accountFingerprint)
    {
        return new DrawLineSyncStateDocument { AccountFingerprint = accountFingerprint };
    }
}

internal sealed class DrawLineSyncLineState
{
    public string LocalId { get; set; } = string.Empty;
    public long? CloudLineId { get; set; }
    public DrawLineCloudScope Scope { get; set; }
    /// <summary>
    /// Market, Code, Period and Page read through Scope and are left out of the JSON, so Scope
    /// alone stores the line's location.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Market => Scope.Market;
    [System.Text.Json.Serialization.JsonIgnore]
    public string Code => Scope.Code;
    [System.Text.Json.Serialization.JsonIgnore]
    public string Period => Scope.Period;
    [System.Text.Json.Serialization.JsonIgnore]
    public string Page => Scope.Page;
    public int LineType { get; set; }
    /// <summary>
    /// This version is used as the expected version when the line is next updated, and empty means
    /// none is known.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string LastSyncedHash { get; set; } = string.Empty;
}

/// <summary>
/// CloudLineId is filled in once an id is taken, so retries of the same item reuse it.
/// AttemptCount, NextRetryAt and LastErrorCategory are stored with the item, so they survive a
/// restart.
/// </summary>
internal sealed class DrawLineSyncOutboxItem
{
    public long Sequence { get; set; }
    public string LocalId { get; set; } = string.Empty;
    public DrawLineCloudMutationKind Kind { get; set; }
    public long? CloudLineId { get; set; }
    public DrawLineCloudScope Scope { get; set; }
    public int LineType { get; set; }
    public string LineXmlData { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    public DateTimeOffset NextRetryAt { get; set; }
    public string LastErrorCategory { get; set; } = string.Empty;
}

internal sealed class DrawLineSyncDeleteAllScopeItem
{
    public long Sequence { get; set; }
    /// <summary>
    /// The default scope has an empty market, code and period, so an entry left this way is removed
    /// on the next Load.
    /// </summary>
    public DrawLineCloudDeleteAllScope Scope { get; set; } =
        new(string.Empty, string.Empty, string.Empty);
    public int AttemptCount { get; set; }
    public DateTimeOffset NextRetryAt { get; set; }
    public string LastErrorCategory { get; set; } = string.Empty;
}
