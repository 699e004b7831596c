/*
 * Holds general window preferences, stored as JSON in the config directory, with one cached
 * instance per process guarded by a lock. Current reads the file once and caches the result, using
 * the defaults when the read fails or yields null. Save persists this instance and makes it the
 * cached one.
 */
using System.IO;
using System.Text.Json;
using GalvaRia.Business.Paths;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

public sealed record AiGeneralPreferences
{
    private static readonly Lock Gate = new();
    private static volatile AiGeneralPreferences? _current;
    private static readonly AiGeneralPreferences Default = new();

    public bool HideToTray { get; init; }
    public bool QuickHidePrompt { get; init; } = true;
    public string QuickHideShortcut { get; init; } = "CTRL+ALT+Z";

    private static string PathName => Path.Combine( AppPaths.ConfigDir, "ai-general-preferences.json" );

    /// <summary>
    /// Never reads the file, so it returns the defaults until Current or Save has filled the cache.
    /// </summary>
    public static AiGeneralPreferences Loaded => _current ?? Default;

    public static AiGeneralPreferences Current
    {
        get
        {
            using var _ = Gate.EnterScope();
            return _current ??= !JsonHelper.TryReadJsonFileData<AiGeneralPreferences>( PathName, out var value ) ? Default : value ?? Default;
        }
    }

    public void Save()
    {
        using var _ = Gate.EnterScope();
        string path = PathName, temp = path + ".tmp";
        try
        {
            File.WriteAllText( temp, JsonHelper.SerializeObjectByModelOrThrow( this ) );
            // Writing to a temporary file and then replacing the target keeps the old file intact
            // if serialization or writing fails. The cache changes only after the move succeeds.
            File.Move( temp, path, true );
            _current = this;
        }
        finally
        {
            // Removes a leftover temporary file when the write or the move threw.
            if ( File.Exists( temp ) ) File.Delete( temp );
        }
    }
}
