/*
 * Keeps one preference object per scope id. Ids can be normalized from possibly null input, and
 * CopyPreferenceIfMissing copies between scopes, reporting the outcome as a bool.
 */
namespace GalvaRia.Interface.Persistence;
public interface IScopedUserPreferenceStore<TPreference>
    where TPreference : class
{
    TPreference GetPreference(string scopeId);

    void SavePreference(string scopeId, TPreference preference);

    bool CopyPreferenceIfMissing(string sourceScopeId, string targetScopeId);

    string NormalizeScopeId(string? scopeId);
}
