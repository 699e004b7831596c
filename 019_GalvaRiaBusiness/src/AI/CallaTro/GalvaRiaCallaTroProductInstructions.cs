/*
 * Copies the embedded instructions resource into the data directory as CALLATRO.md and returns
 * that path. LoadContent reads the resource and EnsureWritten writes it to disk, but only when the
 * file is missing or its text differs from the resource.
 */
using System.Text;

namespace GalvaRia.Business.AI.CallaTro;

/// <summary>
/// Materializes GalvaRia-owned CallaTro identity without writing or overwriting CallaTro's MEMORY.md.
/// </summary>
internal static class GalvaRiaCallaTroProductInstructions
{
    internal const string FileName = "CALLATRO.md";
    internal const string ResourceName = "GalvaRia.Business.AI.CallaTro.GalvaRiaCallaTroProductInstructions.md";

    internal static string EnsureWritten(string dataDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, FileName);
        var content = LoadContent();
        // An ordinal comparison means any byte-level text difference triggers a rewrite, while
        // identical content leaves the file untouched.
        if (!File.Exists(path) ||
            !string.Equals(File.ReadAllText(path, Encoding.UTF8), content, StringComparison.Ordinal))
        {
            File.WriteAllText(path, content, new UTF8Encoding(false));
        }

        return path;
    }

    internal static string LoadContent()
    {
        // Throws if the resource name does not match an embedded resource.
        using var stream = typeof(GalvaRiaCallaTroProductInstructions).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Embedded CallaTro product instructions resource not found: " + ResourceName);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
