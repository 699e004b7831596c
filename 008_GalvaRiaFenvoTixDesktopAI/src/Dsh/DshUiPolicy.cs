namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Redaction safety — factors that set the UI snapshot publication policy.</summary>
internal sealed record DshUiProbe(
    string ControlType,
    string Name,
    string AutomationId,
    bool IsPassword,
    string WindowType,
    string WindowTitle,
    IReadOnlyList<string> AncestorTypes);

/// <summary>
/// Checks run in a fixed order and the first match decides the block, so moving a step changes
/// which error code a node reports.
/// </summary>
internal static class DshUiPolicy
{
    /// <summary>
    /// Compared exactly and ordinally; any other window, including one with no GalvaRia type, ends
    /// as NotAllowed at step 5.
    /// </summary>
    private static readonly string[] AllowedWindowTypes = ["GalvaRia.Product.Shell.AiShellWindow"];

    /// <summary>First-party namespace roots that may be published.</summary>
    private static readonly string[] AllowedNamespaces =
        ["GalvaRia.UI", "GalvaRia.Product", "GalvaRia.Workspace", "GalvaRia.Widgets", "GalvaRia.CompositeControl"];

    /// <summary>Denylist word that blocks even within permitted root namespaces.</summary>
    private static readonly string[] DeniedSegmentWords =
        ["Trade", "Position", "Settings", "Login", "Diagnostics", "Update", "TitleBarMenu", "Push"];

    /// <summary>
    /// Matched as a case-sensitive substring of any namespace segment after the root, so
    /// GalvaRia.UI.Positions counts as trade.
    /// </summary>
    private static readonly string[] TradeSegmentWords = ["Trade", "Position"];
    /// <summary>
    /// Matched as a substring of the full type name, so any type whose name contains WebView is
    /// treated as a panel.
    /// </summary>
    private static readonly string[] PanelTypes =
        ["GalvaRiaBrowserView", "NativeWebView", "WebView", "DshCopilotPopoutWindow", "DshShellPanel"];

    /// <summary>
    /// Matched case-insensitively as substrings of Name and WindowTitle, so a longer label
    /// containing one of these words is also blocked.
    /// </summary>
    private static readonly string[] TradeWords =
        ["下单", "买入", "卖出", "开仓", "平仓", "撤单", "委托", "转账", "划转",
         "出入金", "银期", "保证金划", "资金划", "确认交易", "交易登录", "交易密码",
         "条件单", "止损", "止盈", "清仓", "反手", "追价", "结算单", "风险测评", "适当性", "签署"];

    // 买/卖/撤 only as an exact label (longer labels such as 扫单卖 are legitimate).
    private static readonly string[] TradeExactNames = ["买", "卖", "撤", "开户"];

    /// <summary>
    /// Substring match, so any AutomationId or Name containing "pwd" anywhere is blocked as a
    /// password field.
    /// </summary>
    private static readonly string[] PasswordWords =
        ["password", "passwd", "pwd", "密码", "口令"];

    /// <summary>Whole-axis evaluation for one node. First match wins.</summary>
    public static DshUiBlock Classify(DshUiProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // 1. Skip wholesale a window/parent in the DSH panel class — DSH data is untrusted.
        if (IsPanel(probe.WindowType) || probe.AncestorTypes.Any(IsPanel) || IsPanel(probe.ControlType))
        {
            return DshUiBlock.DshPanel;
        }

        // 2. Password must precede the trade-word check (交易密码 contains both 交易/密码).
        if (probe.IsPassword
            || ContainsAny(probe.AutomationId, PasswordWords)
            || ContainsAny(probe.Name, PasswordWords)
            || probe.ControlType.Contains("Password", StringComparison.OrdinalIgnoreCase))
        {
            return DshUiBlock.Password;
        }

        // 3. Skip wholesale a window in a trade namespace.
        if (IsTradeType(probe.WindowType) || ContainsAny(probe.WindowTitle, TradeWords))
        {
            return DshUiBlock.TradeWindow;
        }

        // 4. Skip a control/parent in a trade namespace, by label/id.
        if (IsTradeType(probe.ControlType)
            || probe.AncestorTypes.Any(IsTradeType)
            || ContainsAny(probe.Name, TradeWords)
            || (probe.Name is { } trimmed && TradeExactNames.Contains(trimmed.Trim(), StringComparer.Ordinal))
            || HasIdToken(probe.AutomationId, "trade", "order", "transfer"))
        {
            return DshUiBlock.TradeControl;
        }

        // 5. Root-allowlist (type names) — expand only by demand.
        if (!AllowedWindowTypes.Contains(probe.WindowType, StringComparer.Ordinal)
            || !IsAllowedType(probe.ControlType)
            || !probe.AncestorTypes.All(IsAllowedType))
        {
            return DshUiBlock.NotAllowed;
        }

        return DshUiBlock.None;
    }

    /// <summary>Error code from a Block (used by Get/Resolve).</summary>
    public static string ErrorFor(DshUiBlock block) => block switch
    {
        DshUiBlock.Password => "host_ui_blocked_password",
        DshUiBlock.TradeWindow => "host_ui_blocked_trade_window",
        DshUiBlock.TradeControl => "host_ui_blocked_trade_control",
        DshUiBlock.DshPanel => "host_ui_blocked_dsh_panel",
        DshUiBlock.NotAllowed => "host_ui_blocked_not_allowed",
        _ => "host_ui_blocked",
    };

    // ── factors ──
    // A non-GalvaRia type (Avalonia.* and the like) always passes.

    private static bool IsAllowedType(string typeName)
    {
        var ns = NamespaceOf(typeName);
        if (!IsGalvaRiaNamespace(ns))
        {
            // An empty namespace (a type name with no dot) also lands here and passes.
            return true;
        }

        // The boundary must be the root namespace itself or its next segment —
        // a sibling that only shares the prefix (GalvaRia.UIUtil) is not the root.
        return AllowedNamespaces.Any(root => ns == root || ns.StartsWith(root + ".", StringComparison.Ordinal))
               && !HasSegmentWord(ns, DeniedSegmentWords);
    }

    private static bool IsGalvaRiaNamespace(string ns) =>
        ns == "GalvaRia" || ns.StartsWith("GalvaRia.", StringComparison.Ordinal);

    // Generic, array and nested-type suffixes are cut off before taking the namespace.
    private static string NamespaceOf(string typeName)
    {
        // "GalvaRia.UI.Grid`1[[System.String]]" is cut to "GalvaRia.UI.Grid", giving "GalvaRia.UI";
        // "GalvaRia.UI.Host+Inner" gives "GalvaRia.UI".
        var plus = typeName.IndexOfAny(['`', '[', '+']);
        var bare = plus < 0 ? typeName : typeName[..plus];
        var dot = bare.LastIndexOf('.');
        return dot < 0 ? string.Empty : bare[..dot];
    }

    private static bool HasSegmentWord(string ns, string[] words)
    {
        // Skip(1) drops the "GalvaRia" root. The match is case-sensitive, so "GalvaRia.UI.Updates"
        // is denied but "GalvaRia.UI.updates" is not.
        return ns.Split('.').Skip(1).Any(segment => words.Any(word => segment.Contains(word, StringComparison.Ordinal)));
    }

    // AutomationId tokens split on non-alphanumerics and camelCase humps ("Shell.Hotkey.TradeLogin",
    // "positionCountLabel").
    private static bool HasIdToken(string id, params string[] tokens)
    {
        return !string.IsNullOrEmpty(id) && IdWords(id).Any(part => tokens.Contains(part, StringComparer.OrdinalIgnoreCase));
    }

    private static IEnumerable<string> IdWords(string id)
    {
        var start = 0;
        // Running to id.Length lets the final token be emitted.
        for (var i = 0; i <= id.Length; i++)
        {
            if (i == id.Length || !char.IsAsciiLetterOrDigit(id[i])
                || (i > start && char.IsAsciiLetterLower(id[i - 1]) && char.IsAsciiLetterUpper(id[i])))
            {
                if (i > start)
                {
                    yield return id[start..i];
                }

                // After a hump split the current letter starts the next token; after a separator
                // the token starts one past it.
                start = i < id.Length && char.IsAsciiLetterOrDigit(id[i]) ? i : i + 1;
            }
        }
    }

    private static bool IsPanel(string typeName) => PanelTypes.Any(panel => typeName.Contains(panel, StringComparison.Ordinal));

    private static bool IsTradeType(string typeName)
    {
        var ns = NamespaceOf(typeName);
        return IsGalvaRiaNamespace(ns) && HasSegmentWord(ns, TradeSegmentWords);
    }

    private static bool ContainsAny(string? text, string[] words)
    {
        return !string.IsNullOrEmpty(text) && words.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
}

internal sealed record DshUiEntry(DshUiNode Node, object? Target, string Fingerprint);

internal enum DshUiResolveStatus { Ok, NoSnapshot, StaleIndex, IndexNotFound, NotInteractive }

internal sealed record DshUiResolution(DshUiResolveStatus Status, DshUiEntry? Entry = null)
{
    public string? Error => Status switch
    {
        DshUiResolveStatus.NoSnapshot => "host_ui_no_snapshot",
        DshUiResolveStatus.StaleIndex => "host_ui_stale_index",
        DshUiResolveStatus.IndexNotFound => "host_ui_index_not_found",
        DshUiResolveStatus.NotInteractive => "host_ui_not_interactive",
        _ => null,
    };
}

internal sealed record DshUiSnapshot(long Generation, DateTimeOffset Created, IReadOnlyList<DshUiEntry> Entries);

/// <summary>Snapshot storage. A new Publish replaces the previous one completely — no entry survives it.</summary>
internal sealed class DshUiSnapshotStore
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _lifetime;
    private readonly Lock _gate = new();
    /// <summary>
    /// Not reset by Clear, so a generation number is never reused; the first publish is 1, and 0
    /// means nothing is published.
    /// </summary>
    private long _generation;
    private DshUiSnapshot? _current;

    public DshUiSnapshotStore(Func<DateTimeOffset>? clock = null, TimeSpan? lifetime = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _lifetime = lifetime ?? TimeSpan.FromSeconds(120);
    }

    /// <summary>Replace atomically within the lock. Entries are renumbered from 1.</summary>
    public DshUiSnapshot Publish(IReadOnlyList<(DshUiNode Node, object? Target, string Fingerprint)> items)
    {
        using (_gate.EnterScope())
        {
            var entries = items
                .Select((item, offset) => new DshUiEntry(item.Node with { Index = offset + 1 }, item.Target, item.Fingerprint))
                .ToArray();
            _current = new DshUiSnapshot(++_generation, _clock(), entries);
            return _current;
        }
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            _current = null;
        }
    }

    /// <summary>
    /// A null generation skips the generation check. liveFingerprint runs outside the lock, against
    /// the snapshot read under it.
    /// </summary>
    public DshUiResolution Resolve(int index, long? generation, Func<object, string> liveFingerprint)
    {
        DshUiSnapshot? snap;
        using (_gate.EnterScope())
        {
            snap = _current;
        }

        if (snap is null)
        {
            return new DshUiResolution(DshUiResolveStatus.NoSnapshot);
        }

        if (generation is { } g && g != snap.Generation)
        {
            return new DshUiResolution(DshUiResolveStatus.StaleIndex);
        }

        // Lifetime is a fallback — the generation is the primary invalidation.
        // The lifetime is not refreshed on use (no sliding expiration).
        if (_clock() - snap.Created > _lifetime)
        {
            return new DshUiResolution(DshUiResolveStatus.StaleIndex);
        }

        if (index < 1 || index > snap.Entries.Count)
        {
            return new DshUiResolution(DshUiResolveStatus.IndexNotFound);
        }

        var entry = snap.Entries[index - 1];
        if (entry.Target is null)
        {
            // The entry is still returned so the caller can report which node it was.
            return new DshUiResolution(DshUiResolveStatus.NotInteractive, entry);
        }

        // Invalidate if the node no longer matches the fingerprint taken when it was read.
        if (!string.Equals(liveFingerprint(entry.Target), entry.Fingerprint, StringComparison.Ordinal))
        {
            return new DshUiResolution(DshUiResolveStatus.StaleIndex, entry);
        }

        return new DshUiResolution(DshUiResolveStatus.Ok, entry);
    }

    public long CurrentGeneration
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _current?.Generation ?? 0;
            }
        }
    }
}
