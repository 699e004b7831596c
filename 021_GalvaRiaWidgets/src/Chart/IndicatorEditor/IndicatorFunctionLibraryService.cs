/*
 * Loads the editor's function library, trying a remote endpoint first and a local JSON file
 * second, and keeps the first non-empty list in a process-wide cache. LoadAsync returns the cache
 * or joins one shared loading task under CacheGate, so concurrent callers trigger a single load.
 * LoadCoreAsync fetches and parses the data, falls back to the local file when the remote list is
 * missing or empty, and then clears the loading task. If both sources yield nothing, a later call
 * retries. Parsing accepts several key spellings and JSON layouts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 麦语言函数库服务。
/// </summary>
internal static class IndicatorFunctionLibraryService
{
    /// <summary>
    /// Guards both _cache and _loadingTask; every read and write of these fields takes this lock.
    /// </summary>
    private static readonly object CacheGate = new();
    private const int RequestTimeoutMs = 4000;
    private static IReadOnlyList<IndicatorFunctionDefinition>? _cache;
    /// <summary>
    /// Non-null only while a load is running; LoadCoreAsync sets it back to null when it finishes.
    /// </summary>
    private static Task<IReadOnlyList<IndicatorFunctionDefinition>>? _loadingTask;

    /// <summary>
    /// 加载函数库。
    /// </summary>
    public static async Task<IReadOnlyList<IndicatorFunctionDefinition>> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        // This check runs before the cache lookup, so a canceled token throws even when the cache
        // is already filled.
        cancellationToken.ThrowIfCancellationRequested();

        Task<IReadOnlyList<IndicatorFunctionDefinition>> task;
        lock (CacheGate)
        {
            if (_cache is not null)
            {
                return _cache;
            }

            // The first caller starts the load; callers that arrive while it runs share the same
            // task.
            _loadingTask ??= LoadCoreAsync();
            task = _loadingTask;
        }

        // Canceling WaitAsync only ends this caller's wait; the shared load keeps running and can
        // still fill the cache.
        return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This method takes no cancellation token, so the load runs to completion whatever a caller's
    /// token does; only the request timeout bounds the HTTP call.
    /// </summary>
    private static async Task<IReadOnlyList<IndicatorFunctionDefinition>> LoadCoreAsync()
    {
        IReadOnlyList<IndicatorFunctionDefinition>? functions = null;
        try
        {
            string response = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(UrlType.IndicatorFunctionUrl),
                timeout: RequestTimeoutMs).ConfigureAwait(false);
            JsonObject? root = JsonHelper.ParseObject(response);
            // The status may sit under any of four keys, and only 0 counts as success. A missing
            // or unparsable status reads as -1, so the code falls through to the local file.
            if (root is not null &&
                ReadInt(root, "code", "status_code", "Code", "StatusCode") == 0)
            {
                functions = ParseFunctions(root);
            }
        }
        catch (Exception e)
        {
            LogHelper.Quote.LogWarn("[IndicatorFunctionLibraryService] 麦语言函数库加载失败: error=" +
                  e.Message);
        }

        // An empty remote list is handled like a failure and also triggers the local fallback.
        if (functions is null || functions.Count == 0)
        {
            functions = LoadLocalFallback();
        }

        lock (CacheGate)
        {
            // An empty result is returned to the waiting callers but is not cached, so the next
            // LoadAsync starts a new load.
            if (functions.Count > 0)
            {
                _cache = functions;
            }

            // This is cleared under the same lock as the cache write, so a later caller sees
            // either the cache or no task and starts a new load.
            _loadingTask = null;
            return functions;
        }
    }

    private static IReadOnlyList<IndicatorFunctionDefinition> LoadLocalFallback()
    {
        string filePath = AppPaths.GetMyLanguageFuncLibPath();
        // A missing file yields an empty list instead of an exception.
        if (!File.Exists(filePath))
        {
            return Array.Empty<IndicatorFunctionDefinition>();
        }

        try
        {
            string json = File.ReadAllText(filePath);
            // The file may be a bare array of functions or an object that wraps one; the array
            // form is tried first.
            if (JsonHelper.ParseArray(json) is { } rootArray)
            {
                return ParseFunctions(rootArray);
            }

            return JsonHelper.ParseObject(json) is { } rootObject
                       ? ParseFunctions(rootObject)
                       : Array.Empty<IndicatorFunctionDefinition>();
        }
        catch (Exception e)
        {
            LogHelper.Quote.LogWarn("[IndicatorFunctionLibraryService] 本地麦语言函数库解析失败: error=" +
                  e.Message);
            return Array.Empty<IndicatorFunctionDefinition>();
        }
    }

    private static IReadOnlyList<IndicatorFunctionDefinition> ParseFunctions(JsonObject root)
    {
        // Keys are tried in order: a top-level functions or Functions array, then data or Data as
        // an array, then a functions array nested inside a data object. The first match wins, and
        // each failed cast yields null so the next key is tried.
        JsonArray? functions = root["functions"] as JsonArray ??
                               root["Functions"] as JsonArray ??
                               root["data"] as JsonArray ??
                               root["Data"] as JsonArray ??
                               (root["data"] as JsonObject)?["functions"] as
                                   JsonArray ??
                               (root["data"] as JsonObject)?["Functions"] as
                                   JsonArray ??
                               (root["Data"] as JsonObject)?["functions"] as
                                   JsonArray ??
                               (root["Data"] as JsonObject)?["Functions"] as
                                   JsonArray;
        return functions is not null
                   ? ParseFunctions(functions)
                   : Array.Empty<IndicatorFunctionDefinition>();
    }

    private static IReadOnlyList<IndicatorFunctionDefinition> ParseFunctions(
        JsonArray functions)
    {
        var result = new List<IndicatorFunctionDefinition>();
        foreach (JsonNode? node in functions)
        {
            // Entries that are not objects, or that have no non-blank name, are skipped and do not
            // stop the loop.
            if (node is not JsonObject value)
            {
                continue;
            }

            string name = ReadString(value, "Name", "name");
            if (name.Length == 0)
            {
                continue;
            }

            // A missing or unparsable value comes back as -1 and is clamped to 0 below, so
            // BracketFunction is never negative.
            int bracket
                = ReadInt(value, "bracket_function", "bracketFunction",
                          "BracketFunction");
            result.Add(new IndicatorFunctionDefinition(
                           name,
                           ReadString(value, "Category",
                                      "category"),
                           ReadString(value, "short_define",
                                      "shortDefine", "ShortDefine"),
                           ReadString(value, "func_define",
                                      "funcDefine", "FuncDefine"),
                           ReadString(value, "Instruction",
                                      "instruction"),
                           ReadString(value, "Remark", "remark"),
                           ReadString(value, "Example", "example"),
                           ReadString(value, "param_desp",
                                      "paramDesp", "parameterDescription",
                                      "ParameterDescription"),
                           bracket < 0 ? 0 : bracket));
        }

        return result;
    }

    private static string ReadString(JsonObject value, params string[] names)
    {
        foreach (string name in names)
        {
            // Blank or whitespace-only values count as missing, so the next spelling is tried. For
            // example, "Name": " " with "name": "MA" gives "MA". Non-string values are turned into
            // text through ToString.
            string text = value[name]?.ToString()?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return string.Empty;
    }

    private static int ReadInt(JsonObject value, params string[] names)
    {
        foreach (string name in names)
        {
            // A native integer is read first, then the value's text is parsed, so both 0 and "0"
            // give 0. A fractional value fails both checks.
            if (value[name] is JsonValue jsonValue &&
                jsonValue.TryGetValue<int>(out int number))
            {
                return number;
            }

            if (int.TryParse(value[name]?.ToString(), out number))
            {
                return number;
            }
        }

        // The value -1 means that no listed key held an integer.
        return -1;
    }
}
