/*
 * NativeControlHost subclass whose constructor binds it to the shared layout theme key, adding no
 * other behaviour.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 原生控件宿主封装。
/// </summary>
public class FxNativeControlHost : NativeControlHost
{
    public FxNativeControlHost()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.Layout);
    }
}
