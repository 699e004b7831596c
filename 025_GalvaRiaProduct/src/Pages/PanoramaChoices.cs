/*
 * Builds a horizontal strip of toggle buttons that acts as a single-choice selector, tracking the
 * chosen item in Selected and raising Changed when it changes. The segmented flag gives a padded,
 * filled track with no gaps and slightly shorter buttons, and picks a different active background.
 */
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;
namespace GalvaRia.Product.Pages;

internal sealed class PanoramaChoices:FxBorder{
    /// <summary>
    /// Keyed by item text with ordinal comparison. A repeated item replaces the earlier button
    /// here, though both buttons stay in the strip.
    /// </summary>
    private readonly Dictionary<string,FxToggleButton> _buttons=new(StringComparer.Ordinal);
    internal string Selected{get;private set;}
    /// <summary>
    /// Selected starts as the given value even if no item matches it, in which case no button is
    /// checked.
    /// </summary>
    internal PanoramaChoices(string label,string[]items,string selected,bool segmented=false){VerticalAlignment=VerticalAlignment.Center;var strip=new FxStackPanel{Orientation=Orientation.Horizontal,Spacing=segmented?0:2};Child=strip;Padding=new(segmented?2:0);this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);this.SetBackgroundKey(segmented?"Brush.SurfaceQuaternaryTrans":"Brush.Transparent");Selected=selected;AutomationProperties.SetName(this,label);
        foreach(var item in items){var b=new FxToggleButton{Content=item,Variant=FxToggleButtonVariant.Toggle,Height=segmented?22:24,MinHeight=segmented?22:24,MinWidth=0,Padding=new(8,0),IsChecked=item==selected,BorderThickness=new(0),HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center};
            b.Bind(FxToggleButton.NormalBackgroundProperty,new DynamicResourceExtension("Brush.Transparent"));b.Bind(FxToggleButton.HoverBackgroundProperty,new DynamicResourceExtension("Brush.Interactive.HoverSurface"));b.Bind(FxToggleButton.ActiveBackgroundProperty,new DynamicResourceExtension(segmented?"Brush.SurfaceSecondary":"Brush.SurfaceQuaternaryTrans"));b.Bind(FxToggleButton.ActiveHoverBackgroundProperty,new DynamicResourceExtension(segmented?"Brush.SurfaceSecondary":"Brush.SurfaceQuaternaryTrans"));b.Bind(FxToggleButton.NormalForegroundProperty,new DynamicResourceExtension("Brush.TextTertiary"));b.Bind(FxToggleButton.ActiveForegroundProperty,new DynamicResourceExtension("Brush.TextPrimary"));
            b.Bind(FxToggleButton.NormalBorderBrushProperty,new DynamicResourceExtension("Brush.Transparent"));b.Bind(FxToggleButton.ActiveBorderBrushProperty,new DynamicResourceExtension("Brush.Transparent"));
            b.SetFontSizeKey(FontKeys.Smaller);b.BindThemeTokens(() => b.CornerRadius = new Avalonia.CornerRadius(ComponentMetricKeys.RadiusSm.EvaluateMetricExpression()));
            // The click handler resyncs every tracked button so only the clicked one is checked,
            // which also keeps an already selected button checked. Changed fires only when the
            // item differs from Selected.
            AutomationProperties.SetName(b,$"{label} {item}");b.Click+=(_,_)=>{foreach(var pair in _buttons)pair.Value.IsChecked=pair.Key==item;if(Selected==item)return;Selected=item;Changed?.Invoke(item);};_buttons[item]=b;strip.Children.Add(b);
            
        }
    }
    internal event Action<string>? Changed;
    /// <summary>
    /// Looks the button up by item text, so an unknown item throws KeyNotFoundException.
    /// </summary>
    internal void SetLabel(string item,string label)=>_buttons[item].Content=label;
}
