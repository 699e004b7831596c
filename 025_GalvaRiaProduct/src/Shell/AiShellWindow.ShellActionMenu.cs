/*
 * Builds and opens the shell's popup menu anchored to a control, in one of two modes. In account
 * mode it shows a disabled header, a points row and a free-task card whose values start as
 * placeholders and are filled in by a background refresh through the shared `_accountMenuSession`.
 * In more-functions mode it is a narrower menu of extra actions, optionally ending with a feedback
 * entry. Both modes keep the menu in `_accountMenu`, style it with local selector rules keyed on
 * CSS-like classes, build action groups divided by separators, and hand the menu to
 * `OpenShellMenu`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using GalvaRia.Interface.Settings;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.ServiceBase;
using GalvaRia.Http;
using GalvaRia.Model.MessageCenter;
using Avalonia.Markup.Xaml.MarkupExtensions;
using AvaloniaGrid = Avalonia.Controls.Grid;
using AvaloniaBorder = Avalonia.Controls.Border;
using AvaloniaButton = Avalonia.Controls.Button;
using AvaloniaCanvas = Avalonia.Controls.Canvas;
using AvaloniaContentControl = Avalonia.Controls.ContentControl;
using AvaloniaMenu = Avalonia.Controls.Menu;
using AvaloniaTextBox = Avalonia.Controls.TextBox;
using AvaloniaTextBlock = Avalonia.Controls.TextBlock;
using AvaloniaStackPanel = Avalonia.Controls.StackPanel;
using AvaloniaToggleButton = Avalonia.Controls.Primitives.ToggleButton;
using AvaloniaPoint = Avalonia.Point;
using SizeValue = Avalonia.Size;
using ThicknessValue = Avalonia.Thickness;
using RectangleValue = Avalonia.Rect;
using RoutedEventArgs = Avalonia.Interactivity.RoutedEventArgs;

using IoFile = System.IO.File;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
{
    private void OpenShellActionMenu(Control anchor, bool moreFunctions,
        AiAccountMenuAccess? diagnosticsAccess = null)
    {
        // Nothing opens after the window has closed or while an AI dialog is showing, so a menu
        // never sits on top of a modal flow.
        if (_closed || _aiDialogOpen) return;
        // Any account menu and message-center popup are closed before `_accountMenu` is replaced
        // below.
        CloseAccountMenu();
        CloseMessageCenterPopup();
        // Width is the window width less 76, at least 1 and at most 168 or 280 depending on mode;
        // for example, a 300-wide window gives 224 in account mode but 168 for more functions, and
        // a 60-wide window gives 1.
        var menuWidth = Math.Clamp(Bounds.Width - 76, 1, moreFunctions ? 168 : 280);
        _accountMenu = new FxContextMenu { Variant = FxContextMenuVariant.Default, Width = menuWidth, MinWidth = menuWidth,
            Padding = new Thickness(0), CornerRadius = new CornerRadius(8), ClipToBounds = false,
            MaxHeight = ResolveAccountMenuMaxHeight() };
        // Once the menu is inside its Popup, the popup leaves the overlay layer, and a click
        // outside that dismisses it does not pass through to the controls beneath.
        _accountMenu.AttachedToLogicalTree += (sender, _) =>
        {
            if (sender is ContextMenu menu && menu.Parent is Popup popup)
            {
                popup.ShouldUseOverlayLayer = false;
                popup.OverlayDismissEventPassThrough = false;
            }
        };
        _accountMenu.SetBackgroundKey("Brush.Menu.Background");
        _accountMenu.SetBorderBrushKey("Brush.AiShell.AccountMenuBorder");
        _accountMenu.SetForegroundKey("Brush.AiShell.AccountMenuForeground");
        _accountMenu.TemplateApplied += OnShellMenuTemplateApplied;
        _accountMenu.Classes.Add("ai-account-menu-r168");
        // Submenu popups opened from items inside this menu still use the overlay layer, unlike
        // the root menu's popup.
        _accountMenu.Styles.Add(new Style(selector => selector.OfType<MenuItem>().Template()
            .OfType<Popup>())
            { Setters = { new Setter(Popup.ShouldUseOverlayLayerProperty, true) } });
        // Gives the menu's template border its rounded corners, one-pixel outline and a drop
        // shadow offset 8 downward, with its colour taken from the theme at open time.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<ContextMenu>()
            .Class("ai-account-menu-r168")
            .Template()
            .OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BoxShadowProperty, new BoxShadows(new BoxShadow
                {
                    OffsetY = 8,
                    Blur = TabCloseWidth,
                    Color = AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuOuterShadow")
                }))
            }
        });
        // Removes the items presenter's margin so rows and dividers reach the menu border.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<ContextMenu>()
            .Class("ai-account-menu-r168")
            .Template()
            .OfType<ItemsPresenter>()
            .Name("PART_ItemsPresenter"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0))
            }
        });
        // Rows marked as content (the header and metric rows) drop the default item padding,
        // minimum sizes and background, so the embedded panel controls its own layout.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-content"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });
        // The toggle and icon slots of content rows are hidden and collapsed to zero width so they
        // reserve no space to the left of the header.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-content")
            .Template()
            .OfType<ContentControl>()
            .Name("PART_ToggleIconPresenter"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
                new Setter(Layoutable.WidthProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d)
            }
        });
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-content")
            .Template()
            .OfType<ContentControl>()
            .Name("PART_IconPresenter"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
                new Setter(Layoutable.WidthProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d)
            }
        });
        // Stretching the header across columns 0 to 4 of the item template lets custom content use
        // the row's full width instead of only the header column.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-content")
            .Template()
            .OfType<ContentPresenter>()
            .Name("PART_HeaderPresenter"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 5)
            }
        });
        // The submenu chevron and the input-gesture text are hidden on content rows because these
        // rows have neither.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-content")
            .Template()
            .OfType<Avalonia.Controls.Shapes.Path>()
            .Name("PART_ChevronPath"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
                new Setter(Layoutable.WidthProperty, 0d)
            }
        });
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-content")
            .Template()
            .OfType<AvaloniaTextBlock>()
            .Name("PART_InputGestureText"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
                new Setter(Layoutable.WidthProperty, 0d)
            }
        });
        // Selected panel-host rows keep a transparent background, so moving focus over the header
        // or card shows no highlight.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("fx-context-menu-panel-host")
            .Class(":selected")
            .Template()
            .OfType<Border>()
            .Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent)
            }
        });
        // A focused metric row uses the hover brush as a dynamic resource, so it follows theme
        // changes while the menu is open.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-metric")
            .Class(":focus")
            .Template()
            .OfType<Border>()
            .Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension(MenuHoverBrushKey))
            }
        });
        // Divider rows carry no margin, padding, minimum size or background, so only the divider's
        // own content sets their height.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-divider-host"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });
        // Action rows get 12 units of horizontal padding and a minimum height of 34.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0)),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });
        // These rules match only items that also carry the transparent-popup class: action rows
        // get square corners, and selected panel-host and divider rows stay transparent.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("fx-avalonia-popup-contextMenu-transparent")
            .Class("ai-account-menu-action")
            .Template()
            .OfType<Border>()
            .Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0))
            }
        });
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("fx-avalonia-popup-contextMenu-transparent")
            .Class("fx-context-menu-panel-host")
            .Class(":selected")
            .Template()
            .OfType<Border>()
            .Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent)
            }
        });
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("fx-avalonia-popup-contextMenu-transparent")
            .Class("ai-account-menu-divider-host")
            .Class(":selected")
            .Template()
            .OfType<Border>()
            .Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent)
            }
        });
        // Divider rows get the same full-width header and hidden toggle and icon slots as content
        // rows.
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-divider-host")
            .Template()
            .OfType<ContentPresenter>()
            .Name("PART_HeaderPresenter"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 5)
            }
        });
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-divider-host")
            .Template()
            .OfType<ContentControl>()
            .Name("PART_ToggleIconPresenter"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
                new Setter(Layoutable.WidthProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d)
            }
        });
        _accountMenu.Styles.Add(new Style(selector => selector
            .OfType<MenuItem>()
            .Class("ai-account-menu-divider-host")
            .Template()
            .OfType<ContentControl>()
            .Name("PART_IconPresenter"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
                new Setter(Layoutable.WidthProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d)
            }
        });
        // The menu opens below the anchor with its right edge aligned to it.
        _accountMenu.Placement = PlacementMode.RightEdgeAlignedBottom;
        // The window's property changes and moves are hooked while the menu is built, letting the
        // handlers keep the open menu in step with the host window.
        PropertyChanged += OnAccountMenuWindowPropertyChanged;
        PositionChanged += OnAccountMenuHostMoved;

        // Only account mode gets the header, points row and free-task card.
        if (!moreFunctions)
        {
            var header = FxMenuItem.CreatePanelHost(BuildAccountHeader());
            header.Classes.Add("ai-account-menu-content");
            header.Variant = FxContextMenuVariant.Default;
            // The header is disabled so it cannot be clicked or run as a menu command.
            header.IsEnabled = false;
            _accountMenu.Items.Add(header);

            // Diagnostics access, when passed, replaces the window's usual account access for this
            // menu. The session is stored in a field so the async refresh started at the end can
            // write into these same text controls.
            var session = new AccountMenuSession(diagnosticsAccess ?? _accountMenuAccess);
            _accountMenuSession = session;
            // With no access, the formatter's null output is shown at once; with access,
            // placeholder text stays until the refresh supplies real values.
            session.PointsValue.Text = session.Access == null
                ? AiAccountMenuModel.FormatPointsBalance(null)
                : "加载中…";
            session.QuotaValue.Text = session.Access == null
                ? AiAccountMenuModel.FormatFreeQuotaPercent(null)
                : "加载中…";
            // The recharge action is null when there is no access; the row builder gets both the
            // action and a flag telling whether it exists.
            var rechargeAction = session.Access?.OpenRechargeAsync;
            var pointsRow = BuildAccountMetricItem(session, "云帆AI积分", "去充值",
                BuildAllowanceRow("云帆AI积分", "去充值", session.PointsValue, rechargeAction != null), rechargeAction);
            _accountMenu.Items.Add(pointsRow);
            _accountMenu.Items.Add(BuildFreeTaskCard(session));
        }

        // More-functions mode shows the single `MoreItems` group; account mode shows every group
        // from the menu model.
        var groups = moreFunctions
            ? new[] { AiAccountMenuModel.MoreItems }
            : _accountMenuModel.Groups;
        // The switch-account item reference is cleared before items are rebuilt, so it never
        // points at a row from an earlier menu.
        _switchAccountMenuItem = null;
        // First pass collects every item that has an action for this anchor; `IsVisible` then
        // receives this set to decide which items appear.
        var wiredActions = new HashSet<AiAccountMenuItem>();
        foreach (var item in groups.SelectMany(group => group))
        {
            if (GetAccountAction(item, anchor) != null) wiredActions.Add(item);
        }
        foreach (var group in groups)
        {
            // Groups with no visible items are skipped entirely, so they produce no empty section
            // and no extra divider.
            var items = group.Where(item => AiAccountMenuModel.IsVisible(item, wiredActions)).ToList();
            if (items.Count == 0) continue;
            // A divider is added only when the menu already has rows, so it goes between sections
            // and never at the top. In account mode the first group therefore gets one after the
            // free-task card; in more-functions mode the first group gets none.
            if (_accountMenu.Items.Count > 0) _accountMenu.Items.Add(BuildAccountDivider());
            for (var i = 0; i < items.Count; i++)
                AddAccountActionItem(items[i], anchor);
        }
        // The feedback entry appears only in more-functions mode and only when a feedback callback
        // is set, after its own divider if the menu has rows.
        if (moreFunctions && OpenUserFeedbackAction is { } openUserFeedback)
        {
            if (_accountMenu.Items.Count > 0) _accountMenu.Items.Add(BuildAccountDivider());
            var feedbackItem = new FxMenuItem
            {
                Header = "反馈",
                Icon = new GalvaRiaIcon { IconKey = IconKeys.CommonFeedback, Width = ActionMenuIconSize, Height = ActionMenuIconSize }
            };
            feedbackItem.Classes.Add("ai-account-menu-action");
            AutomationProperties.SetName(feedbackItem, "反馈");
            // The menu closes before the feedback callback runs, so whatever that callback opens
            // is not covered by the menu.
            feedbackItem.Click += (_, _) => { CloseAccountMenu(); openUserFeedback(); };
            _accountMenu.Items.Add(feedbackItem);
        }
        // The menu is shown only after all items are added, so it opens with its full set of rows.
        OpenShellMenu(_accountMenu, anchor, moreFunctions);
        // The refresh is started without being awaited and only in account mode; it fills the
        // session's placeholder values after the menu is already open.
        if (!moreFunctions) _ = RefreshAccountMenuAsync();
    }
}
