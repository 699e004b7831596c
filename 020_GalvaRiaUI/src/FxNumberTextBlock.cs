namespace GalvaRia.UI;

/// <summary>
/// 数字文本：始终使用数字字体（FontKeys.JALSAVANJinRongTi）并带 <see cref="NumericTextFontAutoBinder.NumericTextClass"/>
/// 样式类，不依赖文本内容是否被识别为数字。
/// </summary>
public class FxNumberTextBlock : FxTextBlock
{
    public FxNumberTextBlock()
    {
        Classes.Add(NumericTextFontAutoBinder.NumericTextClass);
        // The theme binder writes the component font family over styles, so the number font is
        // bound here and kept out of the binder's reach.
        FxComponentThemeBinder.SetPreserveFontFamilyBinding(this, true);
        Bind(FontFamilyProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
    }

    /// <summary>
    /// The auto binder may drop the class when the text stops looking numeric; it is put back.
    /// </summary>
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TextProperty && !Classes.Contains(NumericTextFontAutoBinder.NumericTextClass))
        {
            Classes.Add(NumericTextFontAutoBinder.NumericTextClass);
        }
    }
}
