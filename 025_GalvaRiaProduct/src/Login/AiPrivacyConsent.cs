/*
 * Records and checks whether the AI privacy consent was accepted, using a small JSON record that
 * holds the acceptance time in Unix seconds. Reading and writing both catch every exception and
 * log only its type name.
 */
using System.Text.Json;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.Login;

public static class AiPrivacyConsent
{
    private static string FilePath => Path.Combine(AppPaths.ConfigDir, "ai-product", "auth",
        "privacy-consent.json");

    public static bool IsAccepted()
    {
        try
        {
            string path = AiLoginPreferences.StartupAuthPath("privacy-consent.json");
            // Consent counts only if the file exists, parses, and holds a timestamp above zero. A
            // null result or a zero value yields false.
            return File.Exists(path) && JsonHelper.DeserializeObjectByString<ConsentRecord>(File.ReadAllText(path), null) is { AcceptedAtUnixSeconds: > 0 };
        }
        catch (Exception ex) { LogHelper.Quote.LogWarn($"[AiLogin] Privacy consent unavailable: {ex.GetType().Name}"); return false; }
    }

    public static void RecordAccepted()
    {
        // If the save fails, the error is logged and swallowed, so the caller gets no signal.
        try { JsonHelper.SaveJsonFileAllType(new ConsentRecord { AcceptedAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }, FilePath, null); }
        catch (Exception ex) { LogHelper.Quote.LogWarn($"[AiLogin] Privacy consent not saved: {ex.GetType().Name}"); }
    }

    private sealed class ConsentRecord { public long AcceptedAtUnixSeconds { get; set; } }
}
