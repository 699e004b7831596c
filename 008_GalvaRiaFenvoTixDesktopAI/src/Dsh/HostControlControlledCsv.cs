/*
 * Serves commit, inspect and read requests for one fixed CSV artifact kept under the account's
 * super-code/library/files/controlled-csv directory. Every request is gated by a pin holding
 * account key, session, artifact, host generation and epoch, and by a revoked-epoch set and lock
 * object shared with the caller. Commit is one-shot per instance: Write stages files and reports
 * progress through the stage callback, then Publish moves the staged directory into place without
 * replacing an existing one. Inspect and read re-validate stored metadata and content on every
 * call, and storage faults become rejections rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Progress values passed to the optional stage callback by Write and Publish.
/// </summary>
internal enum ControlledCsvStage
{
    Pending,
    Writing,
    Written,
    Publishing,
    Published,
    ParentSynced
}

internal sealed partial class HostControlControlledCsv(
    object sync,
    HashSet<long> revoked,
    Func<string, string> accountRoot,
    HostControlControlledCsvPin? pin,
    Action<ControlledCsvStage>? stage)
{
    internal const string FileName = "galvaria-library-check.csv";
    internal const string Digest = "84bf4fa8d262ca8f5ff21fb41278633b8b9638b20efee65abe9c718f66a0a1d9";
    /// <summary>
    /// The only content ever accepted or served; ValidContent compares bytes against it and against
    /// Digest.
    /// </summary>
    internal const string Csv = "sample,quantity,marker\nsynthetic-alpha,7,FNX-LIB-9042\nsynthetic-beta,11,FNX-LIB-9042\n";
    private const string MetadataSchema = "galvaria.controlled-csv.v1";
    private static readonly byte[] Content = Encoding.UTF8.GetBytes(Csv);
    /// <summary>
    /// Web defaults, but property names must match case exactly and numbers may not be quoted
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict
    };
    /// <summary>
    /// The exact key set metadata.json must have: no extras, no duplicates, none missing.
    /// </summary>
    private static readonly string[] MetadataKeys =
    {
        "schema", "version", "account", "home", "sessionId", "artifactId", "sha256", "id", "name",
        "fileName", "mediaType", "source", "byteLength", "createdAt", "updatedAt", "revision"
    };
    private readonly object _sync = sync;
    private readonly HashSet<long> _revoked = revoked;
    private readonly Func<string, string> _accountRoot = accountRoot;
    /// <summary>
    /// Without a pin the handler is disabled and Execute rejects every request as unavailable.
    /// </summary>
    private readonly HostControlControlledCsvPin _pin = pin ?? new(false, null, null, null, null, true, 0L);
    private readonly Action<ControlledCsvStage>? _stage = stage;
    /// <summary>
    /// Set by the first commit that passes the scope checks and never cleared, so later commits get
    /// challenge_spent.
    /// </summary>
    private bool _spent;

    /// <summary>
    /// The epoch must be between 1 and 2^53-1 (9007199254740991), the largest integer a JSON double
    /// holds exactly.
    /// </summary>
    private bool HasPin => ValidId(_pin.AccountKey) && ValidId(_pin.SessionId) &&
        ValidId(_pin.ArtifactId) && ValidId(_pin.HostGeneration) &&
        _pin.AccountEpoch is > 0 and <= (1L << 53) - 1;
    /// <summary>
    /// Advertises the three request types only when Execute's pin and home checks would pass.
    /// </summary>
    public IReadOnlyList<string> Capabilities => _pin.Enabled && HasPin && _pin.UsesDefaultHome
        ? new[] { "library.controlledCsv.commit", "library.controlledCsv.inspect", "library.controlledCsv.read" }
        : Array.Empty<string>();

    /// <summary>
    /// Pin and payload checks run first without the lock; revocation, cancellation, epoch and
    /// one-shot checks run under the shared lock so they are consistent with concurrent revocation.
    /// </summary>
    internal HostControlDataResult Execute(string type, JsonElement payload, string account, long epoch, CancellationToken token)
    {
        if (!_pin.Enabled) return Reject("disabled", HostControlErrorCode.Unavailable);
        if (!HasPin) return Reject("pin_missing", HostControlErrorCode.Unavailable);
        if (!_pin.UsesDefaultHome || account != _pin.AccountKey) return Reject("scope_mismatch");
        if (!HostControlProtocol.ValidateControlledCsvPayload(type, payload)) return Reject("invalid_request", HostControlErrorCode.BadRequest);
        bool commit = type is "library.controlledCsv.commit";
        lock (_sync)
        {
            if (_revoked.Contains(epoch)) return new HostControlDataResult(null, HostControlErrorCode.Revoked);
            if (token.IsCancellationRequested) return new HostControlDataResult(null, HostControlErrorCode.Cancelled);
            if (epoch != _pin.AccountEpoch) return Reject("scope_mismatch");
            if (commit)
            {
                if (payload.GetProperty("sessionId").GetString() != _pin.SessionId ||
                    payload.GetProperty("artifactId").GetString() != _pin.ArtifactId)
                    return Reject("scope_mismatch");
                if (_spent) return Reject("challenge_spent");
                // Spent before capacity, base64 and content checks, so a commit rejected by any
                // later step still uses up the challenge.
                _spent = true;
            }
        }
        try
        {
            if (commit)
            {
                // A visible count of 1000 or more is treated as a full library.
                if (payload.GetProperty("visibleCount").GetInt64() >= 1000)
                    return Reject("capacity_full");
                string base64 = payload.GetProperty("bytesBase64").GetString()!;
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(base64);
                }
                catch (FormatException)
                {
                    return Reject("digest_mismatch");
                }
                // Re-encoding must reproduce the input exactly, so non-canonical base64 such as
                // stray whitespace is rejected even when it decodes to the right bytes.
                return Convert.ToBase64String(bytes) == base64 && ValidContent(bytes)
                    ? Commit(account, epoch, bytes, token)
                    : Reject("digest_mismatch");
            }

            // Disk I/O runs outside the lock; revocation is checked again afterwards because it
            // may have happened during the read.
            Metadata? metadata = Inspect(account, token);
            lock (_sync)
            {
                if (_revoked.Contains(epoch)) return new HostControlDataResult(null, HostControlErrorCode.Revoked);
                token.ThrowIfCancellationRequested();
                if (type is "library.controlledCsv.inspect")
                    return new(
                        new
                        {
                            entry = JsonSerializer.SerializeToElement<object?>(metadata?.Entry(), HostControlProtocol.JsonOptions)
                        });
                // Read returns the fixed content only when the requested id matches the stored
                // metadata id; no stored entry also gives NotFound.
                return metadata is null || payload.GetProperty("id").GetString() != metadata.Id
                    ? Reject("scope_mismatch", HostControlErrorCode.NotFound)
                    : new(
                        new
                        {
                            id = metadata.Id,
                            bytesBase64 = Convert.ToBase64String(Content),
                            byteLength = Content.Length
                        });
            }
        }
        catch (OperationCanceledException)
        {
            return new(null, HostControlErrorCode.Cancelled);
        }
        catch (StorageException)
        {
            return Reject("storage_failed", HostControlErrorCode.Unavailable);
        }
        catch (IOException)
        {
            return Reject("unsafe_storage");
        }
        catch (DecoderFallbackException)
        {
            return Reject("unsafe_storage");
        }
        catch (UnauthorizedAccessException)
        {
            return Reject("unsafe_storage");
        }
    }

    /// <summary>
    /// Under the lock it re-checks revocation, then reads back the staged metadata and content so
    /// only verified files are published. The ref flag turns true only once the no-replace move
    /// succeeds, and both directories are flushed after it.
    /// </summary>
    private HostControlDataResult Publish(string account, long epoch, CancellationToken token, string home, HostControlFiles.DirectoryScope library,
        HostControlFiles.DirectoryScope files, HostControlFiles.DirectoryScope pending, string pendingName, Metadata metadata, ref bool published)
    {
        lock (_sync)
        {
            token.ThrowIfCancellationRequested();
            if (_revoked.Contains(epoch)) return new HostControlDataResult(null, HostControlErrorCode.Revoked);
            _stage?.Invoke(ControlledCsvStage.Publishing);
            token.ThrowIfCancellationRequested();
            ReadMetadata(pending, account, home, token);
            token.ThrowIfCancellationRequested();
            if (!library.PublishDirectoryNoReplace(pendingName, pending, files))
                return Reject("already_saved");
            published = true;
            _stage?.Invoke(ControlledCsvStage.Published);
            files.FlushDirectory();
            library.FlushDirectory();
            _stage?.Invoke(ControlledCsvStage.ParentSynced);
            return new(new
            {
                status = "committed",
                entry = metadata.Entry()
            });
        }
    }

    /// <summary>
    /// Reports the given stage after the bytes are written but before the durable flush, then
    /// validates the file through the open stream.
    /// </summary>
    private void Write(HostControlFiles.DirectoryScope directory, string name, byte[] bytes, ControlledCsvStage stage, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var stream = directory.Create(name);
        try
        {
            stream.Write(bytes);
            _stage?.Invoke(stage);
            token.ThrowIfCancellationRequested();
            // Passing true asks the file system to flush to disk, not only the managed buffer.
            stream.Flush(true);
            directory.ValidateFile(stream, name, false);
        }
        catch (IOException)
        {
            // Rewrapped so Execute reports write failures as storage_failed.
            throw new StorageException();
        }
    }

    /// <summary>
    /// Walks the fixed directory chain without creating anything; a missing level at any depth
    /// means no entry, so null is returned.
    /// </summary>
    private Metadata? Inspect(string account, CancellationToken token)
    {
        using var accountScope = new HostControlFiles.DirectoryScope(_accountRoot(account), false, Array.Empty<string>());
        using var superCode = accountScope.OpenChild("super-code", false, false);
        if (superCode is null) return null;
        using var library = superCode.OpenChild("library", false, false);
        if (library is null) return null;
        using var files = library.OpenChild("files", false, false);
        if (files is null) return null;
        using var controlled = files.OpenChild("controlled-csv", false, false);
        // The super-code directory's canonical path is the home that stored metadata must record.
        return controlled is null ? null : ReadMetadata(controlled, account, superCode.CanonicalPath, token);
    }

    private Metadata ReadMetadata(HostControlFiles.DirectoryScope directory, string account, string home, CancellationToken token)
    {
        // Metadata is capped at 4096 bytes; a larger file fails in ReadFile.
        byte[] bytes = ReadFile(directory, "metadata.json", 4096, token);
        // Throws on invalid UTF-8 instead of substituting replacement characters.
        string text = new UTF8Encoding(false, true).GetString(bytes);
        JsonElement shape = JsonHelper.DeserializeObjectByString<JsonElement>(text);
        if (shape.ValueKind is not JsonValueKind.Object) throw new IOException("Invalid controlled metadata.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in shape.EnumerateObject())
            if (!keys.Add(property.Name) || !MetadataKeys.Contains(property.Name, StringComparer.Ordinal))
                throw new IOException("Invalid controlled metadata fields.");
        // With duplicates and unknown keys already rejected, a count equal to MetadataKeys.Length
        // means every key is present.
        if (keys.Count != MetadataKeys.Length) throw new IOException("Incomplete controlled metadata.");
        Metadata? metadata = JsonHelper.DeserializeObjectByString<Metadata>(text, MetadataOptions);
        if (metadata is null ||
            metadata.Schema != MetadataSchema || metadata.Version != 1 || metadata.Account != account ||
            metadata.Home != home || metadata.SessionId != _pin.SessionId || metadata.ArtifactId != _pin.ArtifactId ||
            metadata.Sha256 != Digest || !Guid.TryParseExact(metadata.Id, "D", out Guid id) || id == Guid.Empty ||
            id.ToString("D") != metadata.Id || metadata.Name != FileName || metadata.FileName != FileName ||
            metadata.MediaType != "text/csv" ||
            metadata.Source != "ai" || metadata.ByteLength != Content.Length || metadata.Revision != 1 ||
            metadata.CreatedAt is <= 0 or > (1L << 53) - 1 || metadata.UpdatedAt != metadata.CreatedAt)
            throw new IOException("Invalid controlled metadata values.");
        // Content lives in a subdirectory named by the metadata id.
        using var content = directory.OpenChild(metadata.Id, false, false) ??
            throw new IOException("Missing controlled content.");
        if (!ValidContent(ReadFile(content, FileName, Content.Length, token))) throw new IOException("Changed controlled content.");
        // Called after both reads so the directory is checked once its files have been verified.
        directory.Validate();
        return metadata;
    }

    /// <summary>
    /// Reads at most limit+1 bytes: with limit 4096, getting 4097 bytes proves the file is too
    /// large without reading the rest.
    /// </summary>
    private static byte[] ReadFile(HostControlFiles.DirectoryScope directory, string name, int limit, CancellationToken token)
    {
        using var stream = directory.Read(name, false) ?? throw new IOException("Missing controlled file.");
        var bytes = new byte[limit + 1];
        int total = 0;
        while (total < bytes.Length)
        {
            token.ThrowIfCancellationRequested();
            int count = stream.Read(bytes, total, bytes.Length - total);
            if (count is 0) break;
            total += count;
        }
        if (total > limit) throw new IOException("Oversized controlled file.");
        directory.ValidateFile(stream, name, false);
        return bytes.AsSpan(0, total).ToArray();
    }

    /// <summary>
    /// Best-effort removal of staged files: the content file, its id directory, the metadata file,
    /// then the staging directory in the library. I/O and access errors are swallowed.
    /// </summary>
    private static void CleanupPending(HostControlFiles.DirectoryScope library, HostControlFiles.DirectoryScope pending, string name, string id)
    {
        try
        {
            using (var child = pending.OpenChild(id, false, false)) child?.Delete(FileName, true);
            using var empty = pending.OpenChild(id, false, false);
            if (empty is not null)
            {
                // The handle is released before the directory it refers to is deleted.
                empty.Dispose();
                pending.DeleteDirectory(id);
            }
            pending.Delete("metadata.json", true);
            library.DeleteDirectory(name);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Requires exact byte equality with Content and also a matching SHA-256 hex digest.
    /// </summary>
    private static bool ValidContent(byte[] bytes) =>
        bytes.AsSpan().SequenceEqual(Content) && Convert.ToHexStringLower(SHA256.HashData(bytes)) == Digest;
    /// <summary>
    /// 1 to 256 characters, with no whitespace or control characters.
    /// </summary>
    private static bool ValidId(string? id) => id is { Length: > 0 and <= 256 } && !id.Any(char.IsWhiteSpace) && !id.Any(char.IsControl);

    /// <summary>
    /// Rejections default to Denied and carry a short reason code.
    /// </summary>
    private static HostControlDataResult Reject(string reason, HostControlErrorCode code = HostControlErrorCode.Denied) =>
        new(null, code) { Reason = reason };

    /// <summary>
    /// Marks write failures so Execute can tell them apart from other I/O errors.
    /// </summary>
    private sealed class StorageException() : IOException();

    /// <summary>
    /// Field names map to the camelCase metadata keys under web defaults.
    /// </summary>
    private sealed record Metadata(string Schema, int Version, string Account, string Home, string SessionId,
        string ArtifactId, string Sha256, string Id, string Name, string FileName, string MediaType, string Source,
        int ByteLength, long CreatedAt, long UpdatedAt, int Revision)
    {
        /// <summary>
        /// Public entry shape; the session id is exposed as sourceChallengeId, and schema, account,
        /// home and digest are left out.
        /// </summary>
        internal object Entry() => new
        {
            id = Id,
            name = Name,
            fileName = FileName,
            source = Source,
            sourceChallengeId = SessionId,
            byteLength = ByteLength,
            createdAt = CreatedAt,
            updatedAt = UpdatedAt,
            revision = Revision
        };
    }
}
