/*
 * Holds two fixed, read-only lists of method names, one of window operations and one of utility
 * operations, each built once as a static property.
 */
using System.Collections.Generic;

namespace GalvaRia.CompositeControl;

internal static class GalvaRiaLegacyExternalBridge
{
    /// <summary>
    /// Lists handlewindow and handleWindow as separate entries, so the list holds seven names.
    /// </summary>
    public static IReadOnlyList<string> MethodNames { get; } =
    [
        "closeWebDlg",
        "setWindowRect",
        "minimizeWindow",
        "maximizeWindow",
        "moveWindowByMessage",
        "handlewindow",
        "handleWindow"
    ];
}

internal static class GalvaRiaLegacyUtilBridge
{
    public static IReadOnlyList<string> MethodNames { get; } =
    [
        "getHxVer",
        "getSkinName",
        "getConnectInfo",
        "isGuestAccount",
        "openURL",
        "openURL2",
        "pictureViewer",
        "OpenQuestionDlg"
    ];
}
