using GalvaRia.Business.Paths;
using GalvaRia.Util;
using Microsoft.AspNetCore.DataProtection;

namespace GalvaRia.Business.AI;

/// <summary>
/// Keeps named secrets, such as the AI API key, out of the settings JSON. Each value is encrypted
/// with ASP.NET Core data protection (keys under the AI config folder) and stored by name in
/// AppPaths.GetAiSecretStorePath(). A blank value removes the entry; a value that can no longer be
/// decrypted reads as null.
/// </summary>
public sealed class AISecretStore
{
    private readonly object _syncRoot = new();
    private readonly IDataProtector _protector;

    public AISecretStore()
    {
        var keysDirectory = new DirectoryInfo(Path.Combine(AppPaths.GetAiConfigDir(), "keys"));
        _protector = DataProtectionProvider.Create(keysDirectory).CreateProtector("GalvaRia.AI.SecretStore");
    }

    public void SaveSecret(string name, string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_syncRoot)
        {
            var secrets = ReadAll();
            if (string.IsNullOrEmpty(value))
            {
                secrets.Remove(name);
            }
            else
            {
                secrets[name] = _protector.Protect(value);
            }

            JsonHelper.SaveJsonFile(secrets, AppPaths.GetAiSecretStorePath());
        }
    }

    public string? LoadSecret(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_syncRoot)
        {
            if (!ReadAll().TryGetValue(name, out var protectedValue))
            {
                return null;
            }

            try
            {
                return _protector.Unprotect(protectedValue);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }
    }

    private static Dictionary<string, string> ReadAll()
    {
        var secrets = JsonHelper.ReadJsonFileData<Dictionary<string, string>>(AppPaths.GetAiSecretStorePath(), out _);
        return new Dictionary<string, string>(secrets, StringComparer.Ordinal);
    }
}
