using System.Text.Json;
using GalvaRia.Ai.Runtime;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class HostControlControlledCsv
{
    /// <summary>
    /// Stages the sample and its metadata in a pending directory of the library, then publishes
    /// that directory as files/controlled-csv without replacing an existing one. Anything not
    /// published is cleaned up.
    /// </summary>
    private HostControlDataResult Commit(string account, long epoch, byte[] bytes, CancellationToken token)
    {
        using var accountScope = new HostControlFiles.DirectoryScope(_accountRoot(account), false, Array.Empty<string>());
        // super-code must already exist. Only library and files below it are created.
        using var superCode = accountScope.OpenChild("super-code", false, false) ??
            throw new IOException("The verified Home is unavailable.");
        using var library = superCode.OpenChild("library", true, false);
        using var files = library.OpenChild("files", true, false);
        // The leading dot and the random suffix keep each attempt's staging directory separate.
        string pendingName = ".controlled-csv-" + Guid.NewGuid().ToString("N");
        string id = Guid.NewGuid().ToString("D");
        // One timestamp fills both time fields of the new entry.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var metadata = new Metadata(MetadataSchema, 1, account, superCode.CanonicalPath, _pin.SessionId!,
            _pin.ArtifactId!, Digest, id, FileName, FileName, "text/csv", "ai", Content.Length, now, now, 1);
        using var pending = library.OpenChild(pendingName, true, true);
        // Publish sets this through ref once the directory is in place. Until then, the finally
        // removes the staging.
        bool published = false;
        try
        {
            _stage?.Invoke(ControlledCsvStage.Pending);
            using (var content = pending.OpenChild(id, true, true))
                Write(content, FileName, bytes, ControlledCsvStage.Writing, token);
            Write(pending, "metadata.json", JsonSerializer.SerializeToUtf8Bytes(metadata, MetadataOptions),
                ControlledCsvStage.Written, token);
            return Publish(account, epoch, token, superCode.CanonicalPath, library, files, pending, pendingName,
                metadata, ref published);
        }
        finally
        {
            if (!published) CleanupPending(library, pending, pendingName, id);
        }
    }
}
