/*
 * Stores one preference object per scope id. It can copy a preference between scopes when the
 * target has none, and it normalizes scope ids.
 */
namespace GalvaRia.Interface.Persistence;

public interface IScopedUserPreferenceStore<TPreference>
    where TPreference : class
{
    TPreference GetPreference(string scopeId);

    void SavePreference(string scopeId, TPreference preference);

    bool CopyPreferenceIfMissing(string sourceScopeId, string targetScopeId);

    string NormalizeScopeId(string scopeId);
}
