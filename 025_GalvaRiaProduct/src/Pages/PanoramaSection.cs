/*
 * Builds a bordered card with a fixed-height header row above a stretching, clipped Body. The
 * header grid holds the title with an optional info icon, Extra, a star spacer, Meta and Actions
 * in five columns. The two methods rearrange that grid after construction.
 */
using Avalonia;
using Avalonia.Controls;

using Avalonia.Layout;
using GalvaRia.UI;
namespace GalvaRia.Product.Pages;

internal sealed class PanoramaSection:FxBorder{
    private readonly FxGrid _header;
    internal FxTextBlock Title{get;}
    internal FxTextBlock Meta{get;}
    internal FxContentControl Extra{get;}
    internal FxStackPanel Actions{get;}
    internal FxContentControl Body{get;}
    internal PanoramaSection(string title,string?description=null){Meta=PanoramaUi.Text("",FontKeys.Micro,"Brush.TextTertiary",false);Extra=new FxContentControl{VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(0)};Actions=new FxStackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};Body=new FxContentControl{Padding=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch,ClipToBounds=true};Title=PanoramaUi.Text(title,FontKeys.Normal,null,true);
        this.SetBackgroundKey("Brush.SurfaceSecondary");
        this.SetBorderBrushKey("Brush.Border12");
        this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        BorderThickness=new Thickness(1);
        // The bottom margin equals the large corner radius, so content ends above the rounded
        // bottom edge.
        Body.SetMarginMetrics("0","0","0",ComponentMetricKeys.RadiusLg);
        var a=new FxGrid{Height=40,Margin=new Thickness(12,0,8,0),ColumnDefinitions=new(
"Auto,Auto,*,Auto,Auto")};_header=
a;
        // The info icon gets the description and a no-op action, and is kept out of keyboard
        // focus.
        var b=new FxStackPanel{Orientation=Orientation.Horizontal,Spacing=6,VerticalAlignment=VerticalAlignment.Center};b.Children.Add(Title);if(description!=null){var info=PanoramaUi.Icon(IconKeys.CommonInfo,description,()=>{});info.Focusable=false;b.Children.Add(info);}a.Children.Add(b);
        Grid.SetColumn(Extra,1);a.Children.Add(Extra);Meta.Margin=new Thickness(8,0,0,0);Grid.SetColumn(Meta,3);a.Children.Add(Meta);
        Actions.SetSpacingMetric(ComponentMetricKeys.GapXs);Grid.SetColumn(Actions,4);a.Children.Add(Actions);
        var body=new FxGrid{RowDefinitions=new("Auto,*")};body.Children.Add(a);Grid.SetRow(Body,1);body.Children.Add(Body);Child=body;
    }
    /// <summary>
    /// Stacked mode makes a 68-pixel header from a 32 and a 28 row, moving Actions to the second
    /// row across all five columns, left-aligned. Unstacked mode restores the 40-pixel single row.
    /// </summary>
    internal void SetStackedHeader(bool stacked){_header.Height=stacked?68:40;_header.RowDefinitions=new(stacked?"32,28":"Auto");Grid.SetRow(Actions,stacked?1:0);Grid.SetColumn(Actions,stacked?0:4);Grid.SetColumnSpan(Actions,stacked?5:1);Actions.HorizontalAlignment=stacked?HorizontalAlignment.Left:HorizontalAlignment.Right;}
    /// <summary>
    /// Swaps the spacer and Extra widths: Extra's column becomes star and the spacer collapses to
    /// zero, so Extra fills the free header space.
    /// </summary>
    internal void UseFlexibleExtra(){_header.ColumnDefinitions=new("Auto,*,0,Auto,Auto");Extra.MinWidth=0;Extra.HorizontalContentAlignment=HorizontalAlignment.Stretch;Extra.Margin=new Thickness(8,0);}
}
