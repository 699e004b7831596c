/*
 * Image subclass bound in its constructor to the media image theme key.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 图片控件封装。
/// </summary>
public class FxImage : Image
{
    public FxImage()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.MediaImage);
    }
}
