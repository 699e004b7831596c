/*
 * Forwards UI tracking calls to an ICbasReporter. The reporter is looked up from ServiceLocator on
 * every call, and any failure is logged instead of thrown. The key overloads turn a CbasVirtualKey
 * and modifier flags into a CbasKeyInput before forwarding. CbasMenuActionTracker walks a
 * ContextMenu tree and builds a path of item headers for each item. It subscribes each item's
 * Click to Cbas.ReportAction and tags the item with a style class, so attaching to the same menu
 * again adds no second handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Interface.Cbas;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;


namespace GalvaRia.Business;

/// <summary>
/// 通用埋点工具类。
/// 在交互处调用对应的埋点方法。
/// </summary>
public static class Cbas
{
    /// <summary>
    /// 记录普通操作埋点（鼠标/按钮事件路径）。
    /// </summary>
    public static void ReportAction(string pageName, params string[] actionNames)
    {
        InvokeReporter(reporter => reporter.ReportAction(pageName, actionNames), nameof(ReportAction));
    }

    /// <summary>
    /// 通过 <see cref="CbasKeyInput"/> 记录键盘快捷键操作埋点。
    /// </summary>
    public static void ReportKeyAction(
        string pageName,
        CbasKeyInput keyInput,
        params string[] actionNames)
    {
        InvokeReporter(reporter => reporter.ReportKeyAction(pageName, keyInput, actionNames), nameof(ReportKeyAction));
    }

    /// <summary>
    /// 通过 <see cref="CbasMouseInput"/> 记录鼠标操作埋点。
    /// </summary>
    public static void ReportMouseAction(
        string pageName,
        CbasMouseInput mouseInput,
        params string[] actionNames)
    {
        InvokeReporter(reporter => reporter.ReportMouseAction(pageName, mouseInput, actionNames), nameof(ReportMouseAction));
    }

    /// <summary>
    /// 通过 CBAS 虚拟键码记录一次普通按键操作。
    /// </summary>
    public static void ReportKeyAction(string pageName, CbasVirtualKey key, params string[] actionNames)
    {
        // Goes through CreateKeyInput with every modifier false, then through the CbasKeyInput
        // overload, so all key reports share one reporter path.
        ReportKeyAction(pageName, CreateKeyInput(key), actionNames);
    }

    /// <summary>
    /// 通过 CBAS 虚拟键码记录一次带修饰键的按键操作。
    /// </summary>
    public static void ReportKeyAction(
        string pageName,
        CbasVirtualKey key,
        bool ctrlPress,
        bool shiftPress,
        bool altPress,
        params string[] actionNames)
    {
        ReportKeyAction(pageName, CreateKeyInput(key, ctrlPress, shiftPress, altPress), actionNames);
    }

    /// <summary>
    /// 记录普通操作只埋一次点。
    /// </summary>
    public static void ReportActionOnce(string onceMark, string pageName, params string[] actionNames)
    {
        InvokeReporter(reporter => reporter.ReportActionOnce(onceMark, pageName, actionNames), nameof(ReportActionOnce));
    }

    /// <summary>
    /// 按虚拟键记录只埋一次点。
    /// </summary>
    public static void ReportKeyActionOnce(
        string onceMark,
        string pageName,
        CbasVirtualKey key,
        params string[] actionNames)
    {
        // Wraps the key the same way as the non-once overload, with no modifiers, and leaves the
        // once-only behaviour for onceMark to the reporter.
        ReportKeyActionOnce(onceMark, pageName, CreateKeyInput(key), actionNames);
    }

    /// <summary>
    /// 通过 <see cref="CbasKeyInput"/> 记录只埋一次点的键盘操作。
    /// </summary>
    public static void ReportKeyActionOnce(
        string onceMark,
        string pageName,
        CbasKeyInput keyInput,
        params string[] actionNames)
    {
        InvokeReporter(reporter => reporter.ReportKeyActionOnce(onceMark, pageName, keyInput, actionNames),
            nameof(ReportKeyActionOnce));
    }

    /// <summary>
    /// 通过 <see cref="CbasMouseInput"/> 仅埋一次点的鼠标操作。
    /// </summary>
    public static void ReportMouseActionOnce(string onceMark, string pageName,
        CbasMouseInput mouseInput,
        params string[] actionNames)
    {
        InvokeReporter(reporter => reporter.ReportMouseActionOnce(onceMark, pageName, mouseInput, actionNames),
            nameof(ReportMouseActionOnce));
    }

    /// <summary>
    /// 记录状态埋点。
    /// </summary>
    public static void ReportStatus(string pageName, params string[] pathSegments)
    {
        InvokeReporter(reporter => reporter.ReportStatus(pageName, pathSegments), nameof(ReportStatus));
    }

    /// <summary>
    /// 将当前缓存的埋点事件合并发送。
    /// </summary>
    public static void FlushCached()
    {
        InvokeReporter(reporter => reporter.FlushCached(), nameof(FlushCached));
    }

    /// <summary>
    /// 立即清空当前队列中的埋点事件。
    /// </summary>
    public static void FlushBufferedNow()
    {
        InvokeReporter(reporter => reporter.FlushBufferedNow(), nameof(FlushBufferedNow));
    }

    /// <summary>
    /// 设置是否立即发送埋点。
    /// </summary>
    public static void SetImmediateSending(bool enabled)
    {
        InvokeReporter(reporter => reporter.SetImmediateSending(enabled), nameof(SetImmediateSending));
    }

    /// <summary>
    /// Every public method funnels through here, so its failure handling applies to all of them. A
    /// call made before ICbasReporter is registered is dropped with a warning, not queued.
    /// </summary>
    private static void InvokeReporter(Action<ICbasReporter> action, string actionName)
    {
        try
        {
            var reporter = ServiceLocator.TryGetService<ICbasReporter>();
            if (reporter is null)
            {
                LogHelper.Quote.LogWarn($"{nameof(Cbas)}.{actionName}: ICbasReporter 未注册，已跳过本次埋点调用。");
                return;
            }

            // Exceptions from the lookup or from the reporter call land in the catch below and are
            // not rethrown to the caller.
            action(reporter);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"{nameof(Cbas)}.{actionName}: 执行埋点调用失败: {ex}");
        }
    }

    /// <summary>
    /// KeyValue is the enum's underlying integer written as a decimal string. For example, a key
    /// whose value is 13 gives "13".
    /// </summary>
    private static CbasKeyInput CreateKeyInput(CbasVirtualKey key, bool ctrlPress = false, bool shiftPress = false,
        bool altPress = false)
    {
        return new CbasKeyInput
        {
            CtrlPress = ctrlPress,
            ShiftPress = shiftPress,
            AltPress = altPress,
            KeyValue = ((int)key).ToString(),
        };
    }
}

/// <summary>
/// 为 Avalonia 菜单项统一挂载 CBAS 点击埋点。
/// 当菜单项本身没有业务事件或命令，但 UI 结构本身已经表达出菜单操作语义时，
/// 使用此工具可以避免为每个点击项重复手写 Click.埋点。
/// </summary>
public static class CbasMenuActionTracker
{
    /// <summary>
    /// Style class used as a per-item marker showing a Click handler is already attached. It lives
    /// on the MenuItem itself, so it lasts as long as the control does.
    /// </summary>
    private const string HookedClass = "cbas-menu-action-hooked";

    /// <summary>
    /// 为 ContextMenu 中的菜单项统一挂载只按 MenuItem 维度记录的点击埋点。
    /// 返回原始菜单以方便链式调用。
    /// <code>
    /// conMenu = CbasMenuActionTracker.Attach(conMenu, "产品列表", "产品列表", "右键菜单");
    /// </code>
    /// </summary>
    /// <typeparam name="T">The inferred type. Either ContextMenu or its child.</typeparam>
    /// <param name="menu">The top ContextMenu.</param>
    /// <param name="pageName">The page name in CBAS.</param>
    /// <param name="pathPrefix">The path leading to the menu items.</param>
    /// <returns>The origin control. Always T.</returns>
    public static T Attach<T>(T menu, string pageName, params string[] pathPrefix) where T:ContextMenu
    {
        // A menu with no items is returned unchanged. pathPrefix is passed on as the root path,
        // which a string array satisfies as IReadOnlyList.
        if (menu.Items is null || !menu.Items.Any()) return menu;
        foreach (var item in menu.Items)
            AttachMenuItem(item, pageName, pathPrefix);

        return menu;
    }

    private static void AttachMenuItem(object? item, string pageName, IReadOnlyList<string> parentPath)
    {
        // Entries that are not MenuItem, such as separators or plain controls, are skipped along
        // with anything nested under them.
        if (item is not MenuItem menuItem)
            return;

        var header = NormalizeMenuHeader(menuItem.Header);
        // Each item gets its own copy of the parent path, so siblings do not append into a shared
        // list.
        List<string> actionPath = [..parentPath];
        // If the header is blank, the item gets no handler and its children inherit the parent
        // path without an extra segment. With prefix [A, B], header "Export" and child "CSV", the
        // child reports [A, B, Export, CSV].
        if (!string.IsNullOrWhiteSpace(header))
        {
            actionPath.Add(header);
            AttachClick(menuItem, pageName, actionPath);
        }

        foreach (var childItem in menuItem.Items)
            AttachMenuItem(childItem, pageName, actionPath);
    }

    private static void AttachClick(MenuItem menuItem, string pageName, IReadOnlyList<string> actionPath)
    {
        // Guards against subscribing twice when Attach runs again on the same menu.
        if (menuItem.Classes.Contains(HookedClass))
            return;

        menuItem.Classes.Add(HookedClass);
        // Copies the path into an array that the handler captures. It is then passed directly as
        // the params array of ReportAction.
        var pathSnapshot = new string[actionPath.Count];
        for (var i = 0; i < actionPath.Count; i++)
            pathSnapshot[i] = actionPath[i];

        menuItem.Click += (_, _) => Cbas.ReportAction(pageName, pathSnapshot);
    }

    private static string NormalizeMenuHeader(object? header)
    {
        // A string header is trimmed. A TextBlock with null Text gives an empty string. Any other
        // object uses ToString, and null gives an empty string, which leaves the item unhooked.
        return header switch
        {
            string text => text.Trim(),
            TextBlock textBlock => textBlock.Text?.Trim() ?? string.Empty,
            _ => header?.ToString()?.Trim() ?? string.Empty
        };
    }
}
