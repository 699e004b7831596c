/*
 * Sends color-resolution failures to the quote log as warnings; the static set is never cleared,
 * so each pair is reported once per process.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 颜色链路诊断工具：把"本应是 bug 但选择静默失败"的路径集中上报到 quote log。
/// 对每个 (context, key) 配对只上报一次，避免日志风暴。
/// </summary>
internal static class ComponentLibraryColorDiagnostics
{
    private static readonly HashSet<string> ReportedKeys = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object SyncRoot = new();

    public static void ReportResolutionFailure(string context, string key, string? detail = null)
    {
        // The lock covers only the set check and logging runs outside it. Keys match ignoring
        // case, so "A|x" and "a|X" count as one.
        var compositeKey = context + "|" + key;
        lock (SyncRoot)
        {
            if (!ReportedKeys.Add(compositeKey))
                return;
        }

        LogHelper.Quote.LogWarn(detail is null
            ? $"[ComponentLibraryColor] {context}: {key}"
            : $"[ComponentLibraryColor] {context}: {key} ({detail})");
    }
}
