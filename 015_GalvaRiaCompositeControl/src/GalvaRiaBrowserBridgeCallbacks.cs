/*
 * Declares immutable records for opening a browser view, where only Url must be given; a pairing
 * of an indicator id with a payload string; and a web login callback.
 */
namespace GalvaRia.CompositeControl;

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
	GalvaRiaBrowserWindowChromeStyle WindowChromeStyle = GalvaRiaBrowserWindowChromeStyle.Standard,
	string? ReuseWindowKey = null,
	string? ReuseNavigationCompletedScript = null,
	string? InitialNavigationCompletedScript = null)
{
	/// <summary>
	/// Declared outside the positional parameters and internal, so it stays out of the public
	/// constructor and deconstruction and is set only within this assembly through an object
	/// initializer or a with expression.
	/// </summary>
	internal IndicatorBacktestBridgeData? IndicatorBacktestData { get; init; }
}

internal sealed record IndicatorBacktestBridgeData(
	string IndicatorId,
	string Payload);

/// <summary>
/// Only Type is required; the other text fields default to empty strings rather than null, and
/// ModifyPasswordCue defaults to true.
/// </summary>
public sealed record GalvaRiaWebLoginCallback(
	string Type,
	string Account = "",
	string Password = "",
	string ExpireTimestamp = "",
	bool ModifyPasswordCue = true);
