/*
 * Decorator subclass whose constructor binds it to the shared layout theme key.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 装饰器控件封装。
/// </summary>
public class FxDecorator : Decorator
{
    public FxDecorator()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.Layout);
    }
}
