/*
 * Loads and saves the per-account drawing-line sync state as one JSON file and defines the
 * document shapes stored in it. Load returns a fresh document when the file fails to read, has
 * another schema version or belongs to another account fingerprint. An accepted file gets null
 * collections replaced, and delete-all scopes with blank fields or period "69632" pruned. It also
 * loses outbox items and line entries whose type the cloud protocol does not support. Save writes
 * the whole document and rethrows after logging the exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Chart;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart.DrawingSync;

internal sealed class DrawLineSyncStateStore
{
    public DrawLineSyncStateDocument Load(string account, string expectedFingerprint)
    {
        var path = GalvaRia.Business.Paths.AppPaths.GetDrawLineV2SyncStatePath(account);
        if (!JsonHelper.TryReadJsonFileData(path, out DrawLineSyncStateDocument? loaded)
            || loaded == null
            || loaded.SchemaVersion != DrawLineSyncStateDocument.CurrentSchemaVersion
            || !string.Equals(loaded.AccountFingerprint, expectedFingerprint, StringComparison.Ordinal))
        {
            // The warning appears only when a file exists, so a first run with no file stays
            // quiet.
            if (File.Exists(path))
            {
                GalvaRia.Logging.LogHelper.Quote.LogWarn(
                    "[DrawLineSync][StateReset] reason=invalid-schema-or-account; local-v2-cache-will-be-reconciled-from-cloud");
            }

            return DrawLineSyncStateDocument.Create(expectedFingerprint);
        }

        // Collections deserialised as null become empty, so callers need no null checks; a
        // replaced Lines dictionary uses ordinal keys.
        loaded.Lines ??= new Dictionary<string, DrawLineSyncLineState>(StringComparer.Ordinal);
        loaded.Outbox ??= new List<DrawLineSyncOutboxItem>();
        loaded.DeleteAllScopes ??= new List<DrawLineSyncDeleteAllScopeItem>();
        loaded.DeleteAllScopes.RemoveAll(item =>
            item == null
            || item.Scope == null
            || string.IsNullOrWhiteSpace(item.Scope.Market)
            || string.IsNullOrWhiteSpace(item.Scope.Code)
            || string.IsNullOrWhiteSpace(item.Scope.Period)
            || string.Equals(item.Scope.Period, "69632", StringComparison.Ordinal));
        loaded.Outbox.RemoveAll(item => !IsSupportedPersistentLineType(item.LineType));
        // Keys are collected with ToArray first, so the loop does not enumerate Lines while
        // removing from it.
        foreach (var key in loaded.Lines
            .Where(pair => !IsSupportedPersistentLineType(pair.Value.LineType))
            .Select(pair => pair.Key)
            .ToArray())
        {
            loaded.Lines.Remove(key);
        }

        return loaded;
    }

    /// <summary>
    /// Line types are stored as int and cast to DrawingToolType only for this check.
    /// </summary>
    private static bool IsSupportedPersistentLineType(int lineType)
    {
        return DrawLineCloudProtocol.IsSupportedLineType((DrawingToolType)lineType);
    }

    public void Save(string account, DrawLineSyncStateDocument document)
    {
        try
        {
            JsonHelper.SaveJsonFile(document, GalvaRia.Business.Paths.AppPaths.GetDrawLineV2SyncStatePath(account));
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError(
                "[DrawLineSync][StateSaveFailed] error=" + ex.GetType().Name);
            throw;
        }
    }
}

internal sealed class DrawLineSyncStateDocument
{
    public const int CurrentSchemaVersion = 1;

    public static DrawLineSyncStateDocument Create(string accountFingerprint)
    {
        return new DrawLineSyncStateDocument
        {
            AccountFingerprint = accountFingerprint
        };
    }

    /// <summary>
    /// Load rejects any file whose value differs from CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public string AccountFingerprint { get; set; } = string.Empty;

    public long NextSequence { get; set; } = 1;

    public Dictionary<string, DrawLineSyncLineState> Lines { get; set; }
        = new Dictionary<string, DrawLineSyncLineState>(StringComparer.Ordinal);


    public List<DrawLineSyncOutboxItem> Outbox { get; set; } = new List<DrawLineSyncOutboxItem>();

    public List<DrawLineSyncDeleteAllScopeItem> DeleteAllScopes { get; set; }
        = new List<DrawLineSyncDeleteAllScopeItem>();
}

internal sealed class DrawLineSyncLineState
{
    public string LocalId { get; set; } = string.Empty;

    public long? CloudLineId { get; set; }

    public string Version { get; set; } = string.Empty;

    public string LastSyncedHash { get; set; } = string.Empty;

    public DrawLineCloudScope Scope { get; set; }

    public int LineType { get; set; }
}

/// <summary>
/// One pending cloud change, with retry bookkeeping in AttemptCount, NextRetryAt and
/// LastErrorCategory.
/// </summary>
internal sealed class DrawLineSyncOutboxItem
{
    public long Sequence { get; set; }

    public DrawLineCloudMutationKind Kind { get; set; }

    public string LocalId { get; set; } = string.Empty;

    public long? CloudLineId { get; set; }

    public DrawLineCloudScope Scope { get; set; }

    public int LineType { get; set; }

    public string LineXmlData { get; set; } = string.Empty;

    public int AttemptCount { get; set; }

    public DateTimeOffset NextRetryAt { get; set; }

    public string LastErrorCategory { get; set; } = string.Empty;
}

/// <summary>
/// A pending delete-all for one market, code and period. The default scope holds empty strings,
/// which Load prunes if saved that way.
/// </summary>
internal sealed class DrawLineSyncDeleteAllScopeItem
{
    public long Sequence { get; set; }

    public DrawLineCloudDeleteAllScope Scope { get; set; }
        = new DrawLineCloudDeleteAllScope(string.Empty, string.Empty, string.Empty);

    public int AttemptCount { get; set; }

    public DateTimeOffset NextRetryAt { get; set; }

    public string LastErrorCategory { get; set; } = string.Empty;
}
