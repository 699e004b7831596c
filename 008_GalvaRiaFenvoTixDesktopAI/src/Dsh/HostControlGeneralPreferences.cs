/*
 * Provides the general-preferences backend for the desktop AI window on macOS: a global quick-hide
 * hotkey registered through Carbon, login-item autostart through SMAppService, hide-to-tray on
 * minimize, and the update mode. Attach binds to one window and installs the Carbon event handler,
 * then loads the saved shortcut and registers it. ExecuteAsync reads a JSON request with "key" and
 * "value", runs each change through the caller's commit function and answers with a Snapshot of
 * the current settings. The hotkey handle, its id counter, the recording timer and the
 * change-in-progress flag are shared state that together decide when the saved shortcut may be
 * registered again, and Dispose undoes Attach on the UI thread.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.CompositeControl.Update;
using GalvaRia.Logging;
using GalvaRia.Product;
using GalvaRia.Product.Shell;
using GalvaRia.UI;
using GalvaRia.Util.Paths;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

sealed class HostControlGeneralPreferences : IDisposable
{
    private const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const uint HotKeySignature = 0x464E4149;
    private const uint KeyboardEventClass = 0x6B657962;
    private const uint DirectObjectParameter = 0x2D2D2D2D;
    private const uint HotKeyIdType = 0x686B6964;
    /// <summary>
    /// Held in a field so the delegate passed to InstallEventHandler stays reachable while the
    /// native handler can call it; a delegate passed without a lasting reference could be garbage
    /// collected.
    /// </summary>
    private readonly EventCallback _callback;
    private Window? _owner;
    private nint _handler;
    private nint _hotKey;
    /// <summary>
    /// Raised for each registration; OnHotKey ignores events whose id differs, so events from an
    /// earlier registration are dropped.
    /// </summary>
    private uint _hotKeyId;
    /// <summary>
    /// True while the quick-hide confirmation dialog is open, so another hotkey press does not open
    /// a second dialog.
    /// </summary>
    private bool _confirming;
    /// <summary>
    /// True while a new shortcut is being saved; it blocks a second change, the start of recording,
    /// and restores from LoadShortcutAsync and EndShortcutRecording.
    /// </summary>
    private bool _changingShortcut;
    /// <summary>
    /// Non-null while a shortcut is being recorded; the hotkey stays released for that time, and
    /// the timer ends recording after one minute if the UI does not end it first.
    /// </summary>
    private System.IDisposable? _recordingTimeout;
    /// <summary>
    /// Set once in the constructor; 0 means autostart is unsupported and autoStart requests are
    /// Denied.
    /// </summary>
    private readonly nint _loginService;
    [DllImport(Carbon)]
    private static extern nint GetApplicationEventTarget();
    [DllImport(Carbon)]
    private static extern int InstallEventHandler(nint target, EventCallback callback, uint count, ref EventType type, nint data, out nint handler);
    [DllImport(Carbon)]
    private static extern int RegisterEventHotKey(uint code, uint modifiers, EventHotKey id, nint target, uint options, out nint hotKey);
    [DllImport(Carbon)]
    private static extern int GetEventParameter(nint evt, uint name, uint type, nint actualType, uint size, nint actualSize, out EventHotKey id);
    [DllImport(Carbon)]
    private static extern int RemoveEventHandler(nint handler);
    [DllImport(Carbon)]
    private static extern int UnregisterEventHotKey(nint hotKey);
    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint GetClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint Selector(string name);
    /// <summary>
    /// objc_msgSend is bound several times, each with the return and argument types of the
    /// selectors it is used with.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendBool(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendWithError(nint receiver, nint selector, out nint error);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendAction(nint receiver, nint selector, nint sender);
    internal HostControlGeneralPreferences()
    {
        _callback = OnHotKey;
        // The login service is obtained only on macOS 13 or later, when InstancePaths.Root is
        // null, when running from inside an .app bundle and when ServiceManagement loads.
        if (OperatingSystem.IsMacOSVersionAtLeast(13)
            && InstancePaths.Root is null
            && AppContext.BaseDirectory.Contains(".app/Contents/", StringComparison.Ordinal)
            && NativeLibrary.TryLoad("/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", out var _))
        {
            _loginService = Send(GetClass("SMAppService"), Selector("mainAppService"));
        }
    }
    internal void Attach(Window owner)
    {
        // Attaching the same window again does nothing; a different window first goes through
        // Dispose, which removes the previous handler and hotkey before a new handler is
        // installed.
        if (owner == _owner) return;
        Dispose();
        if (owner == null) return;
        _owner = owner;
        owner.PropertyChanged += OnOwnerPropertyChanged;
        owner.Closed += OnOwnerClosed;
        EventType type = new(KeyboardEventClass, 5);
        // The shortcut is loaded only when the handler was installed, because TryRegisterShortcut
        // refuses while _handler is 0. Carbon exists only on macOS; elsewhere _handler stays 0.
        if (OperatingSystem.IsMacOS() && InstallEventHandler(GetApplicationEventTarget(), _callback, 1, ref type, 0, out _handler) == 0)
            LoadShortcutAsync(owner);
    }
    private async Task LoadShortcutAsync(Window owner)
    {
        try
        {
            // Preferences load off the UI thread; after the await, every condition is checked
            // again because the window, a recording or a shortcut change may have started
            // meanwhile.
            await Task.Run(() => AiGeneralPreferences.Current);
            if (owner == _owner && _recordingTimeout is null && !_changingShortcut && _hotKey == 0) RestoreShortcut();
        }
        catch (Exception ex) { LogHelper.Quote.LogWarn($"[AI Preferences] load failed: {ex.GetType().Name}"); }
    }
    private bool TryRegisterShortcut(string shortcut, uint id, out nint registration)
    {
        registration = 0;
        // The id is paired with the fixed signature so that OnHotKey can recognize events from
        // this registration.
        return _handler != 0 && TryParseShortcut(shortcut, out var code, out var modifiers) && RegisterEventHotKey(code, modifiers, new(HotKeySignature, id), GetApplicationEventTarget(), 0, out registration) == 0;
    }
    internal static bool TryParseShortcut(string shortcut, out uint code, out uint modifiers)
    {
        code = modifiers = 0;
        // Expects uppercase names joined by '+', modifiers first: "CTRL+ALT+K" splits into CTRL,
        // ALT and K, giving modifiers 4096|2048 = 6144 and code 40. A repeated modifier such as
        // "CTRL+CTRL+K" fails because its bit is already set, and an unknown modifier gives 0 and
        // fails.
        if (shortcut is not { Length: >= 3 and <= 32 }) return false;
        var parts = shortcut.Split('+');
        foreach (var part in parts.AsSpan(0, parts.Length - 1))
        {
            var value = part switch { "SUPER" => 256u, "SHIFT" => 512u, "ALT" => 2048u, "CTRL" => 4096u, _ => 0u };
            if (value == 0 || (modifiers & value) != 0) return false;
            modifiers |= value;
        }
        // Without any '+' the loop runs zero times and modifiers stays 0, so each shortcut needs
        // at least one modifier.
        if (modifiers == 0) return false;
        // Unknown key names map to uint.MaxValue, which the return treats as failure.
        code = parts[^1] switch
        {
            "A" => 0u, "B" => 11u, "C" => 8u, "D" => 2u, "E" => 14u, "F" => 3u, "G" => 5u, "H" => 4u,
            "I" => 34u, "J" => 38u, "K" => 40u, "L" => 37u, "M" => 46u, "N" => 45u, "O" => 31u, "P" => 35u,
            "Q" => 12u, "R" => 15u, "S" => 1u, "T" => 17u, "U" => 32u, "V" => 9u, "W" => 13u, "X" => 7u,
            "Y" => 16u, "Z" => 6u,
            "0" => 29u, "1" => 18u, "2" => 19u, "3" => 20u, "4" => 21u, "5" => 23u, "6" => 22u, "7" => 26u, "8" => 28u, "9" => 25u,
            "F1" => 122u, "F2" => 120u, "F3" => 99u, "F4" => 118u, "F5" => 96u, "F6" => 97u, "F7" => 98u, "F8" => 100u,
            "F9" => 101u, "F10" => 109u, "F11" => 103u, "F12" => 111u, "F13" => 105u, "F14" => 107u, "F15" => 113u,
            "F16" => 106u, "F17" => 64u, "F18" => 79u, "F19" => 80u, "F20" => 90u,
            "SPACE" => 49u, "TAB" => 48u, "ENTER" => 36u, "ESCAPE" => 53u, "BACKSPACE" => 51u,
            "DELETE" => 117u, "HOME" => 115u, "END" => 119u, "PAGEUP" => 116u, "PAGEDOWN" => 121u,
            "UP" => 126u, "DOWN" => 125u, "LEFT" => 123u, "RIGHT" => 124u,
            _ => uint.MaxValue,
        };
        return code != uint.MaxValue;
    }
    private void ReleaseShortcut()
    {
        // Repeat calls do nothing once the handle is 0.
        if (_hotKey == 0) return;
        UnregisterEventHotKey(_hotKey);
        _hotKey = 0;
    }
    internal void EndShortcutRecording()
    {
        if (_recordingTimeout is null) return;
        _recordingTimeout.Dispose();
        _recordingTimeout = null;
        // A shortcut change in progress installs its own hotkey, so the saved shortcut is restored
        // only when no change is running.
        if (!_changingShortcut) RestoreShortcut();
    }
    private void RestoreShortcut()
    {
        // Each restore takes a fresh id, and it registers the already loaded value without reading
        // the store again.
        if (_hotKey == 0 && TryRegisterShortcut(AiGeneralPreferences.Loaded.QuickHideShortcut, ++_hotKeyId, out var registration)) _hotKey = registration;
    }
    private async Task<HostControlDataResult> ChangeShortcutAsync(string shortcut, bool updateSupported,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken token)
    {
        if (!TryParseShortcut(shortcut, out _, out _))
            return new(null, HostControlErrorCode.BadRequest);
        if (_changingShortcut)
            return new(null, HostControlErrorCode.OperationFailed);
        // The same shortcut is already registered, so nothing is registered or saved.
        if (shortcut == AiGeneralPreferences.Loaded.QuickHideShortcut && _hotKey != 0)
            return commit(() => Snapshot(updateSupported));
        var owner = _owner;
        // The candidate is registered under the next id without touching _hotKeyId or _hotKey, so
        // the old hotkey keeps working until the new one is saved, and a combination that cannot
        // be registered fails before anything is saved.
        var id = _hotKeyId + 1;
        nint candidate = 0;
        var hotKeyResult = commit(() =>
        {
            if (!TryRegisterShortcut(shortcut, id, out candidate))
                return new HostControlDataResult(null, HostControlErrorCode.OperationFailed);
            return new HostControlDataResult(null, null);
        });
        if (hotKeyResult.Error is not null)
            return hotKeyResult;
        _changingShortcut = true;
        try
        {
            // The save runs off the UI thread; the token only keeps it from starting.
            var persisted = await Task.Run(() => commit(() =>
            {
                (AiGeneralPreferences.Current with { QuickHideShortcut = shortcut }).Save();
                return new HostControlDataResult(null, null);
            }), token);
            if (persisted.Error is not null) return persisted;
            // If the window was detached or replaced during the save, the new shortcut stays saved
            // but is not adopted, and the finally block unregisters the candidate.
            if (owner is null || owner != _owner)
                return new(null, HostControlErrorCode.Unavailable);
            // The old hotkey is released and the candidate adopted with its id; clearing candidate
            // keeps the finally block from unregistering it.
            ReleaseShortcut();
            _hotKeyId = id;
            _hotKey = candidate;
            candidate = 0;
            // This runs while _changingShortcut is still true, so ending the recording does not
            // register the saved shortcut on top of the new one.
            EndShortcutRecording();
            return commit(() => Snapshot(updateSupported));
        }
        finally
        {
            // On every failure path the candidate is unregistered; if still attached with no
            // hotkey and no recording, the loaded shortcut comes back.
            if (candidate != 0) UnregisterEventHotKey(candidate);
            _changingShortcut = false;
            if (_owner is not null && _recordingTimeout is null && _hotKey == 0) RestoreShortcut();
        }
    }
    internal async Task<HostControlDataResult> ExecuteAsync(JsonElement payload, bool updateSupported,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken token)
    {
        // Captured so a detach or a different window during the awaits below ends in Unavailable.
        var owner = _owner;
        if (owner is null) return new(null, HostControlErrorCode.Unavailable);
        if (payload.TryGetProperty("key", out var keyElement) && keyElement.GetString() is { } key)
        {
            // A request that has a key but no "value" property makes GetProperty throw.
            var next = payload.GetProperty("value");
            if (key == "quickHideShortcut")
            {
                return next.ValueKind == JsonValueKind.String
                    ? await ChangeShortcutAsync(next.GetString()!, updateSupported, commit, token)
                    : new(null, HostControlErrorCode.BadRequest);
            }
            if (key == "shortcutRecording")
            {
                // True releases the hotkey and starts or restarts the one-minute timer; false ends
                // recording and may restore the shortcut.
                if (next.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return new(null, HostControlErrorCode.BadRequest);
                return commit(() =>
                {
                    if (next.GetBoolean())
                    {
                        if (_handler == 0 || _changingShortcut) return new(null, HostControlErrorCode.Unavailable);
                        _recordingTimeout?.Dispose();
                        ReleaseShortcut();
                        _recordingTimeout = DispatcherTimer.RunOnce(EndShortcutRecording, TimeSpan.FromMinutes(1));
                    }
                    else EndShortcutRecording();
                    return Snapshot(updateSupported);
                });
            }
            // Checked before the remaining branches: updateMode must be "notify" or "download-ask"
            // and every other key a boolean, so autoStart, hideToTray and quickHidePrompt can call
            // GetBoolean. An unknown key with a boolean passes here and is Denied below.
            if (key == "updateMode" && (next.ValueKind != JsonValueKind.String
                || next.GetString() is not ("notify" or "download-ask"))
                || key != "updateMode" && next.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return new(null, HostControlErrorCode.BadRequest);
            if (key == "autoStart")
            {
                return _loginService == 0
                    ? new(null, HostControlErrorCode.Denied)
                    : commit(() =>
                    {
                        var enabled = next.GetBoolean();
                        var status = LoginStatus;
                        // Registers only when the status is not 1 or 2, which Snapshot reports as
                        // enabled, and unregisters only when it is, so repeating a request does
                        // not call the service again.
                        var change = enabled ? status is not (1 or 2) : status is 1 or 2;
                        if (change && !SendWithError(_loginService, Selector(enabled ? "registerAndReturnError:" : "unregisterAndReturnError:"), out _))
                            return new(null, HostControlErrorCode.Unavailable);
                        return Snapshot(updateSupported);
                    });
            }
            // updateMode is refused here, after validation, when the caller reports updates as
            // unsupported.
            if (key is not ("hideToTray" or "quickHidePrompt" or "updateMode")
                || key == "updateMode" && !updateSupported)
                return new(null, HostControlErrorCode.Denied);
            var result = await Task.Run(() => commit(() =>
            {
                if (key == "updateMode") UpdatePreferencesStore.Update(prev => prev with
                {
                    AutoBackgroundDownload = next.GetString() == "download-ask",
                });
                else
                {
                    var current = AiGeneralPreferences.Current;
                    (key switch
                    {
                        "hideToTray" => current with { HideToTray = next.GetBoolean() },
                        "quickHidePrompt" => current with { QuickHidePrompt = next.GetBoolean() },
                        _ => current,
                    }).Save();
                }
                return new HostControlDataResult(null, null);
            }), token);
            if (result.Error is not null) return result;
        }
        else
            await Task.Run(static () =>
            {
                _ = AiGeneralPreferences.Current;
                _ = UpdatePreferencesStore.Load();
            }, token);
        // A cancellation during the awaits above surfaces here as an exception instead of a
        // result.
        token.ThrowIfCancellationRequested();
        return owner != _owner ? new(null, HostControlErrorCode.Unavailable)
            : commit(() => Snapshot(updateSupported));
    }
    private HostControlDataResult Snapshot(bool updateSupported)
    {
        // UpdateAvailable and UpdateDownloading are always false in this snapshot, and a status of
        // 2 counts as enabled but needing approval.
        var value = AiGeneralPreferences.Loaded;
        var login = LoginStatus;
        return new(new
        {
            AutoStart = login is 1 or 2,
            AutoStartSupported = _loginService != 0,
            AutoStartRequiresApproval = login == 2,
            HideToTray = value.HideToTray,
            UpdateMode = UpdatePreferencesStore.Load().AutoBackgroundDownload ? "download-ask" : "notify",
            UpdateSupported = updateSupported,
            UpdateAvailable = false,
            UpdateDownloading = false,
            QuickHidePrompt = value.QuickHidePrompt,
            QuickHideShortcut = value.QuickHideShortcut,
            QuickHideShortcutRegistered = _hotKey != 0,
        }, null);
    }
    /// <summary>
    /// Sends the status selector on every read, so each snapshot reflects the service's current
    /// state.
    /// </summary>
    private long LoginStatus => _loginService == 0 ? 0 : Send(_loginService, Selector("status")).ToInt64();
    private void OnOwnerClosed(object? sender, EventArgs e) => Dispose();
    private void OnOwnerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Reacts only to a change into Minimized while HideToTray is on.
        if (sender is not Window owner || e.Property != Window.WindowStateProperty
            || owner.WindowState != WindowState.Minimized || !AiGeneralPreferences.Loaded.HideToTray) return;
        var previous = e.GetOldValue<WindowState>();
        // The hide runs on a later dispatcher turn and first checks that this window is still
        // attached and still minimized. The state is set back to the previous one, or to Normal
        // when that was also Minimized, so the window is not minimized when shown again.
        Dispatcher.UIThread.Post(() =>
        {
            if (owner != _owner || owner.WindowState != WindowState.Minimized) return;
            owner.Hide();
            owner.WindowState = previous == WindowState.Minimized ? WindowState.Normal : previous;
        });
    }
    private int OnHotKey(nint call, nint evt, nint data)
    {
        // Events that fail to read or do not match the current signature, id and live handle get a
        // nonzero status instead of 0.
        if (GetEventParameter(evt, DirectObjectParameter, HotKeyIdType, 0, 8, 0, out var id) != 0
            || id.Signature != HotKeySignature || id.Id != _hotKeyId || _hotKey == 0) return -9874;
        // Called from the native callback; the toggle is posted to the UI thread and checks the id
        // and handle again, since a change may have happened before it runs.
        Dispatcher.UIThread.Post(() => { if (id.Id == _hotKeyId && _hotKey != 0) ToggleQuickHide(); });
        return 0;
    }
    /// <summary>
    /// Starts the toggle without waiting; ToggleHiddenObservedAsync logs any exception by its type
    /// name only.
    /// </summary>
    internal void ToggleQuickHide() => _ = ToggleHiddenObservedAsync();
    private async Task ToggleHiddenObservedAsync()
    {
        try { await ToggleHiddenAsync(); }
        catch (Exception ex) { LogHelper.Quote.LogWarn($"[AI Preferences] quick hide failed: {ex.GetType().Name}"); }
    }
    private async Task ToggleHiddenAsync()
    {
        var owner = _owner;
        if (owner is null || _confirming) return;
        var app = Send(GetClass("NSApplication"), Selector("sharedApplication"));
        // When the app is hidden, the window is invisible or minimized, the hotkey restores and
        // raises the window instead of hiding.
        if (SendBool(app, Selector("isHidden")) || !owner.IsVisible || owner.WindowState == WindowState.Minimized)
        {
            SendAction(app, Selector("unhide:"), 0);
            WindowActivationHelper.BringToFront(owner);
            return;
        }
        // The dialog message shows the shortcut with modifier names turned into macOS symbols, so
        // "CTRL+ALT+K" reads "⌃+⌥+K"; a false dialog result returns without hiding.
        if (AiGeneralPreferences.Loaded.QuickHidePrompt)
        {
            _confirming = true;
            try
            {
                var cancel = new FxButton { Content = "取消" };
                var confirm = new FxButton { Content = "隐藏" };
                var dialog = new GalvaRiaDialogWindow
                {
                    Title = "快速隐藏",
                    HeaderText = "快速隐藏",
                    Width = 320,
                    SizeToContent = SizeToContent.Height,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DialogContent = new FxTextBlock
                    {
                        Text = $"隐藏星途 AI？再次按 {AiGeneralPreferences.Loaded.QuickHideShortcut.Replace("CTRL", "⌃").Replace("ALT", "⌥").Replace("SHIFT", "⇧").Replace("SUPER", "⌘")} 可恢复。"
                    },
                    FooterContent = new FxStackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Children = { cancel, confirm }
                    }
                };
                cancel.Click += (_, _) => dialog.Close(false);
                confirm.Click += (_, _) => dialog.Close(true);
                WindowActivationHelper.BringToFront(owner);
                if (!await dialog.ShowDialog<bool>(owner)) return;
            }
            finally { _confirming = false; }
        }
        // The whole application is hidden only if this window is still attached after the dialog.
        if (owner == _owner) SendAction(app, Selector("hide:"), 0);
    }
    public void Dispose()
    {
        // Off the UI thread Dispose posts itself and returns at once, so the cleanup has not
        // happened yet when it returns.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Dispose);
            return;
        }
        // Every step checks or clears its own state, so repeated calls find everything zeroed and
        // do nothing.
        if (_owner is { } owner)
        {
            owner.PropertyChanged -= OnOwnerPropertyChanged;
            owner.Closed -= OnOwnerClosed;
            _owner = null;
        }
        _recordingTimeout?.Dispose();
        _recordingTimeout = null;
        ReleaseShortcut();
        if (_handler != 0)
        {
            RemoveEventHandler(_handler);
            _handler = 0;
        }
    }
    /// <summary>
    /// Both structs are two uints passed to Carbon by value or by reference in the native layout.
    /// </summary>
    private readonly record struct EventType(uint Class, uint Kind);
    private readonly record struct EventHotKey(uint Signature, uint Id);
    /// <summary>
    /// Matches the native callback signature that InstallEventHandler invokes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EventCallback(nint call, nint evt, nint data);
}
