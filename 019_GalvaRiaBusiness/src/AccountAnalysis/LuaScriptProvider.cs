/*
 * Makes sure the account-analysis Lua parse script is on disk and returns its path. Each call asks
 * the server for the latest version number and compares it with the version saved in version.json
 * in the script directory. If they differ, or the script file is absent, it downloads a
 * gzip-compressed tar package, extracts it over that directory and saves the new version. A static
 * semaphore makes concurrent callers of this method run one at a time, so two downloads or
 * extractions never overlap.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Util;

namespace GalvaRia.Business.AccountAnalysis;

internal static class LuaScriptProvider
{
    private const string StateFileName = "version.json";
    private const string ScriptRelativePath = "ParseData/parse.lua";
    private static readonly SemaphoreSlim UpdateLock = new(1, 1);

    internal static async Task<string> GetScriptPathAsync(CancellationToken cancellationToken)
    {
        await UpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            int remoteVersion = await GetRemoteVersionAsync().ConfigureAwait(false);
            string scriptPath = Path.Combine(AppPaths.AccountAnalysisScriptDir, ScriptRelativePath);
            string statePath = Path.Combine(AppPaths.AccountAnalysisScriptDir, StateFileName);
            LuaVersionState state = JsonHelper.ReadJsonFileData<LuaVersionState>(statePath, out _) ?? new LuaVersionState();
            // A remote version of -1 means the version query gave no usable answer, so the local
            // copy is used as it is. For example, stored 3 and remote 4 triggers a download;
            // stored 4 and remote -1 does not, and the check after this block still throws if no
            // script exists.
            if (remoteVersion >= 0 && (state.Version != remoteVersion || !File.Exists(scriptPath)))
            {
                byte[] data = await HttpHelper.GetBytesAsync(HttpEndpoints.Resolve(UrlType.AccountAnalysisLuaDownload, remoteVersion), 30000).ConfigureAwait(false);
                if (data.Length < 1000)
                    throw new InvalidDataException("账户分析 Lua 脚本包无效");
                using MemoryStream input = new(data, false);
                using GZipStream gzip = new(input, CompressionMode.Decompress);
                System.Formats.Tar.TarFile.ExtractToDirectory(gzip, AppPaths.AccountAnalysisScriptDir, overwriteFiles: true);
                // The version is saved only after extraction succeeds, so a failed download or
                // extract leaves the old version recorded and the next call tries again.
                JsonHelper.SaveJsonFile(new LuaVersionState { Version = remoteVersion }, statePath);
            }
            if (!File.Exists(scriptPath))
                throw new FileNotFoundException("账户分析 Lua 脚本不存在", scriptPath);
            return scriptPath;
        }
        finally
        {
            UpdateLock.Release();
        }
    }

    private static async Task<int> GetRemoteVersionAsync()
    {
        System.Text.Json.Nodes.JsonObject response = JsonHelper.ParseObject(await HttpHelper.GetStringAsync(
            HttpEndpoints.Resolve(UrlType.AccountAnalysisLuaVersion)).ConfigureAwait(false)) ?? [];
        // Returns -1 unless the response's code field reads "0" and its data field parses as an
        // int. An unparseable body becomes an empty object, so it also yields -1.
        return response["code"]?.ToString() == "0" && int.TryParse(response["data"]?.ToString(), out int version) ? version : -1;
    }

    private sealed class LuaVersionState
    {
        /// <summary>
        /// A missing or unreadable version.json deserialises to -1, which never equals a usable
        /// remote version (0 or more), so a download is forced.
        /// </summary>
        public int Version { get; set; } = -1;
    }
}
