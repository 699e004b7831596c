/*
 * Opens or downloads a file under an AI root's super-code folder after confining the request to a
 * preview root or to the user's protected content folder. WithFile does the checking: it rejects
 * relative or dot-segment paths and unlisted extensions, and refuses reparse points or
 * non-directories along the path. It opens the file through a directory scope and requires the
 * canonical path and the handle's device, inode and link count to agree. It caps size at 64 MiB
 * and, for attachments, rehashes content against the digest embedded in the path. Open hands the
 * canonical path to a caller's opener, while SaveAsync copies verified bytes to a user-chosen
 * location through a temporary file.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GalvaRia.Ai.Runtime;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Traversal closed, size capped inside the open file, and hash equal to the expected digest.</summary>
internal static class HostControlPreview
{
    /// <summary>
    /// Uses the stricter preview extension list and never reads the stream; a false result from the
    /// opener becomes ApplicationFailed rather than an exception.
    /// </summary>
    internal static HostControlDataResult Open(string path, (string AiRoot, string LogonId)? account, Func<string, bool> open, Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken token) => WithFile(path, account, false, (file, canonical) => open(canonical) ? new HostControlDataResult(new { opened = true }) : new(null, HostControlErrorCode.ApplicationFailed), commit, token);
    internal static async Task<HostControlDataResult> SaveAsync(Window owner, string path, string sha256, (string AiRoot, string LogonId)? account, Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken token)
    {
        // Fails before any file access when the platform offers no save dialog.
        if (!owner.StorageProvider.CanSave) return new(null, HostControlErrorCode.Terminal);
        byte[] digest = Convert.FromHexString(sha256);
        // Passes no commit, so WithFile runs its final identity checks inline on this thread-pool
        // thread.
        var snapshot = await Task.Run(() => WithFile(path, account, true, (file, _) =>
        {
            long size = file.Length;
            // 64L * 1024 * 1024 is 67,108,864 bytes, the same ceiling WithFile enforces.
            if (size > 64L * 1024 * 1024) return new HostControlDataResult(null, HostControlErrorCode.TooLarge);
            var bytes = new byte[size];
            // Rewinds because WithFile hashes attachments through this stream, leaving it at the
            // end.
            file.Position = 0;
            file.ReadExactly(bytes);
            token.ThrowIfCancellationRequested();
            // FixedTimeEquals also returns false on a length mismatch, so a caller digest that is
            // not 32 bytes yields BadRequest.
            return !CryptographicOperations.FixedTimeEquals(digest, SHA256.HashData(bytes)) ? new HostControlDataResult(null, HostControlErrorCode.BadRequest) : new(bytes);
        }, null, token), token);
        if (snapshot.Error != null) return snapshot;
        var options = new FilePickerSaveOptions { Title = "下载到本机", SuggestedFileName = Path.GetFileName(path), DefaultExtension = Path.GetExtension(path).TrimStart('.'), ShowOverwritePrompt = true };
        // Only the dialog launch runs inside commit; the payload is the picker's Task, awaited
        // outside it.
        var picker = commit(() => new HostControlDataResult(owner.StorageProvider.SaveFilePickerAsync(options)));
        if (picker.Error != null) return picker;
        var target = await (Task<IStorageFile>)picker.Payload!;
        try
        {
            token.ThrowIfCancellationRequested();
            // A null target means the dialog was dismissed, which is reported as saved = false
            // rather than an error.
            if (target == null) return new HostControlDataResult(new { saved = false });
            // Needs a local filesystem path with a parent folder, since the copy is written beside
            // the destination.
            if (target.TryGetLocalPath() is not { } destination || Path.GetDirectoryName(destination) is not { } folder) return new(null, HostControlErrorCode.ApplicationFailed);
            return await Task.Run(async () =>
            {
                // Placing the temporary file in the destination folder lets the later move be a
                // rename on the same volume.
                var temporary = Path.Combine(folder, ".galvaria-download-" + Guid.NewGuid().ToString("N"));
                var created = false;
                try
                {
                    // CreateNew fails if the name already exists, and on Unix the file is created
                    // readable and writable by the owner only.
                    await using (var output = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Options = FileOptions.Asynchronous, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    {
                        // Set only after creation succeeds, so the cleanup below never deletes a
                        // file this call did not create.
                        created = true;
                        await output.WriteAsync((byte[])snapshot.Payload!, token);
                    }
                    // After a successful move the temporary name no longer exists, and File.Delete
                    // does not throw for a missing file.
                    return commit(() =>
                    {
                        File.Move(temporary, destination, true);
                        return new HostControlDataResult(new { saved = true });
                    });
                }
                finally { if (created) File.Delete(temporary); }
            }, token);
        }
        finally { target?.Dispose(); }
    }
    /// <summary>
    /// Runs every path, identity and size check, then invokes use with the open stream and
    /// canonical path, mapping cancellation, missing files and I/O or access failures to error
    /// codes.
    /// </summary>
    private static HostControlDataResult WithFile(string path, (string AiRoot, string LogonId)? account, bool saving, Func<FileStream, string, HostControlDataResult> use, Func<Func<HostControlDataResult>, HostControlDataResult>? commit, CancellationToken token)
    {
        // Splits only on the platform separator, so "/r/a/../b" is rejected outright before
        // normalization could hide the "..".
        if (account is not (var aiRoot, var logonId) || string.IsNullOrWhiteSpace(logonId) ||
            !Path.IsPathFullyQualified(path) || path.Split(Path.DirectorySeparatorChar).Any(part => part is "." or ".."))
            return new(null, HostControlErrorCode.BadRequest);
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (saving ? !IsDownloadableExtension(extension) : !HostControlPreviewContract.IsAllowedExtension(extension)) return new(null, HostControlErrorCode.BadRequest);
        try
        {
            token.ThrowIfCancellationRequested();
            var requested = Path.GetFullPath(path);
            var home = Path.Combine(Path.GetFullPath(aiRoot), "super-code");
            // Appending the separator keeps a root such as "docs" from matching "docs2/x".
            var root = SuperCodeRuntimePaths.PreviewRoots.FirstOrDefault(part => requested.StartsWith(Path.Combine(home, part) + Path.DirectorySeparatorChar, StringComparison.Ordinal));
            // The protected folder is keyed by the lowercase hex SHA-256 of the trimmed logon id.
            ReadOnlySpan<string> scope = [home, "business", "users", "user_" + Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(logonId.Trim()))), "library", "content", "files"];
            var protectedRoot = Path.Combine(scope);
            // A path outside every preview root must lie under that user's protected folder.
            if (root == null && !requested.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return new(null, HostControlErrorCode.BadRequest);
        var relative = Path.GetRelativePath(home, requested);
        var parts = relative.Split(Path.DirectorySeparatorChar);
        byte[]? attachmentDigest = null;
        if (parts[0] == "attachments")
        {
            // Expects attachments/v1/files/ab/<64 lowercase hex>/name, six parts, where "ab" is
            // the digest's first two characters.
            if (parts.Length != 6 || parts[1] != "v1" || parts[2] != "files" || parts[4].Length != 64 || parts[3] != parts[4][..2] || parts[4].Any(c => c is < '0' or > '9' and not (>= 'a' and <= 'f'))) return new(null, HostControlErrorCode.BadRequest);
            attachmentDigest = Convert.FromHexString(parts[4]);
        }
        var authorizedHome = Path.GetFullPath(aiRoot);
        // Checks aiRoot/super-code and then each parent directory of the file in turn.
        foreach (var part in new[] { "super-code" }.Concat(parts[..^1]))
        {
            authorizedHome = Path.Combine(authorizedHome, part);
            var attributes = File.GetAttributes(authorizedHome);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0) return new(null, HostControlErrorCode.BadRequest);
        }
        using var directory = new HostControlFiles.DirectoryScope(aiRoot, false, ["super-code", .. parts[..^1]]);
        using var file = directory.Read(parts[^1], attachmentDigest != null);
        if (file == null) return new(null, HostControlErrorCode.NotFound);
        // Comparing against a path built from the canonical root rejects requests whose resolution
        // passes through a link elsewhere.
        var canonical = UnixFileIdentity.CanonicalPath(requested);
        var requiredDirectory = Path.Combine(UnixFileIdentity.CanonicalPath(aiRoot), "super-code", relative);
        if (canonical != requiredDirectory) return new(null, HostControlErrorCode.BadRequest);
        if (file.Length > 64L * 1024 * 1024) return new(null, HostControlErrorCode.TooLarge);
        token.ThrowIfCancellationRequested();
        // Without a commit the final checks and use run directly.
        return (commit ?? (action => action()))(() =>
        {
            directory.ValidateFile(file, parts[^1], attachmentDigest != null);
            var descriptor = UnixFileIdentity.FromHandle(file.SafeFileHandle);
            var named = UnixFileIdentity.FromPath(canonical);
            // Path and handle must still name the same regular file with the same link count.
            if (!named.IsRegular || named.Device != descriptor.Device || named.Inode != descriptor.Inode ||
                named.Links != descriptor.Links) return new(null, HostControlErrorCode.BadRequest);
            if (descriptor.Size > 64L * 1024 * 1024) return new(null, HostControlErrorCode.TooLarge);
            if (attachmentDigest != null)
            {
                token.ThrowIfCancellationRequested();
                file.Position = 0;
                var digest = SHA256.HashData(file);
                token.ThrowIfCancellationRequested();
                directory.ValidateFile(file, parts[^1], true);
                var current = UnixFileIdentity.FromHandle(file.SafeFileHandle);
                // Identity is reread after hashing and compared both to the earlier handle state
                // and to the path, catching changes made while hashing.
                if (descriptor != current || current != UnixFileIdentity.FromPath(canonical) || !CryptographicOperations.FixedTimeEquals(digest, attachmentDigest)) return new(null, HostControlErrorCode.BadRequest);
            }
            return use(file, canonical);
        });
        }
        catch (OperationCanceledException) { return new(null, HostControlErrorCode.Cancelled); }
        catch (FileNotFoundException) { return new(null, HostControlErrorCode.NotFound); }
        catch (DirectoryNotFoundException) { return new(null, HostControlErrorCode.NotFound); }
        catch (IOException) { return new(null, HostControlErrorCode.BadRequest); }
        catch (UnauthorizedAccessException) { return new(null, HostControlErrorCode.BadRequest); }
    }
    /// <summary>
    /// Downloads accept extra text, markup, script and archive extensions on top of the preview
    /// list.
    /// </summary>
    private static bool IsDownloadableExtension(string extension) => HostControlPreviewContract.IsAllowedExtension(extension) || extension is "markdown" or "tsv" or "htm" or "svg" or "xml" or "yml" or "css" or "log" or "zip" or "html" or "yaml" or "js" or "ts";
}
