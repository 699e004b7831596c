using System.Runtime.CompilerServices;
using Avalonia.Media;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Only Url is required; every other setting has a default. CapturePopupWindows false leaves a
/// page's new-window requests unrouted: the engine opens no window and this view routes none. Record equality compares each member,
/// so delegate and list members match only when they are the same instances.
/// </summary>
public sealed record GalvaRiaBrowserOptions(
    string Url,
    string? Title = null,
    string? Source = null,
    string? Scenario = null,
    double WindowWidth = 0,
    double WindowHeight = 0,
    double MinWindowWidth = 0,
    double MinWindowHeight = 0,
    GalvaRiaBrowserSurfaceStyle SurfaceStyle = GalvaRiaBrowserSurfaceStyle.Default,
    GalvaRiaDiscoverySkinMode DiscoverySkinMode = GalvaRiaDiscoverySkinMode.Auto,
    GalvaRiaWebBridgeMode BridgeMode = GalvaRiaWebBridgeMode.Auto,
    bool ShowTitleBar = true,
    bool AllowResize = true,
    GalvaRiaBrowserBridgeCallbacks? BridgeCallbacks = null,
    GalvaRiaWebBridgeDebugOptions? DebugOptions = null,
    bool AutoOpenDevTools = false,
    string? UserAgent = null,
    GalvaRiaHostedWebApplication? HostedApplication = null,
    bool EmbeddedLogin = false,
    Func<GalvaRiaWebPageBridge>? PageBridgeFactory = null,
    Func<Avalonia.Controls.TopLevel, bool, Task<IReadOnlyList<Avalonia.Platform.Storage.IStorageFile>>>? PickWebFiles = null,
    Action<GalvaRiaWebContentRecoveryEvent>? OnContentRecovery = null,
    Func<GalvaRiaWebMediaCaptureRequest, Task<GalvaRiaWebMediaCaptureDecision>>? DecideMediaCapture = null,
    IReadOnlyList<CalreVioWebPagePatch>? PagePatches = null,
    GalvaRiaBrowserWindowChromeStyle WindowChromeStyle = GalvaRiaBrowserWindowChromeStyle.Standard,
    string? ReuseWindowKey = null,
    string? ReuseNavigationCompletedScript = null,
    string? InitialNavigationCompletedScript = null,
    GalvaRiaBrowserNavigationPolicy? NavigationPolicy = null,
    GalvaRiaBrowserUserScript? UserScript = null,
    GalvaRiaBrowserSessionPolicy? SessionPolicy = null,
    Action<GalvaRiaBrowserView, string>? ClientProtocolHandler = null,
    bool CapturePopupWindows = true)
{
    // Declared outside the positional list, so it is set with an object initializer or a with
    // expression and is left out of Deconstruct.
    public bool EnableThemePalette { get; init; }
    // Internal, so callers outside this assembly cannot supply backtest data.
    internal IndicatorBacktestBridgeData? IndicatorBacktestData { get; init; }
    public GalvaRiaEmbeddedSmsAgreement? EmbeddedSmsAgreement { get; init; }
}
