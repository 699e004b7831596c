/*
 * Opens a fixed-size modal dialog for reordering exchanges, centred on its owner window. The list
 * editing and footer come from `OptionTMarketSortDialogContent`, which receives the current order,
 * the default order and the callback that applies a chosen order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.OptionT
{
    internal sealed class OptionTMarketSortDialog : GalvaRiaModalDialogWindow
    {
        private const string DialogTitle = "交易所排序";
        private const double DialogWidth = 360;
        private const double DialogHeight = 350;

        public OptionTMarketSortDialog(
            IReadOnlyList<string> currentOrder,
            IReadOnlyList<string> defaultOrder,
            Action<IEnumerable<string>> applyOrder)
            : base(DialogTitle, null, DialogWidth, DialogHeight)
        {
            // All three arguments are required; null throws before any window setup.
            ArgumentNullException.ThrowIfNull(currentOrder);
            ArgumentNullException.ThrowIfNull(defaultOrder);
            ArgumentNullException.ThrowIfNull(applyOrder);

            // Setting equal min and max sizes keeps the dialog from being resized.
            MinWidth = DialogWidth;
            MaxWidth = DialogWidth;
            MinHeight = DialogHeight;
            MaxHeight = DialogHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var content = new OptionTMarketSortDialogContent(currentOrder, defaultOrder, applyOrder);
            ConfigureStandardDialogContent(content, content.CreateFooterConfig(), content);
        }
    }
}
