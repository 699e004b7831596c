/*
 * A TabItem bound to the "avalonia.items.tab" theme component that keeps the stock TabItem styles
 * and template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Automation.Peers;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MarkupDynamicResource = Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension;

namespace GalvaRia.UI
{
    public class FxTabItem : TabItem
    {
        public FxTabItem()
        {
            FxComponentThemeBinder.Bind(this, "avalonia.items.tab");
        }

        protected override Type StyleKeyOverride => typeof(TabItem);
    }
}
