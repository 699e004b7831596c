/*
 * Builds the pieces of the shell's account menu and manages the lifetime of shell context menus.
 * The pieces are a header with avatar, name and optional level badge; divider rows; a decorated
 * free-quota card; and metric items whose clicks run an action only for the session they were
 * built in. OpenShellMenu attaches opening and closing handlers to a menu before showing it. On
 * closing it clears the window's tracked menu fields and unhooks the move and resize handlers, and
 * those handlers close the account menu. Several brushes copy theme colors when they are built, so
 * OnAccountMenuThemeRefreshed reapplies them through the stored card and icon references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Interface.Settings;
using GalvaRia.UI;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
{
    /// <summary>
    /// Does nothing when no account menu is tracked; the Closed handler attached in OpenShellMenu
    /// is what clears the field afterwards.
    /// </summary>
    private void CloseAccountMenu()
    {
        _accountMenu?.Close();
    }

    /// <summary>
    /// Handlers are attached before Open so the first Opened and Closed events are seen. When
    /// moreFunctions is true the menu is tracked as the bottom tools menu until it closes.
    /// </summary>
    private void OpenShellMenu(FxContextMenu menu, Control source, bool moreFunctions)
    {
        if (moreFunctions) _bottomToolsMenu = menu;
        menu.Opened += (_, _) =>
        {
            // Finds the Decorator that directly wraps this menu inside a Popup; the popup is not
            // reachable from the menu itself here, so it is located through the window's visual
            // descendants.
            var host = this.GetVisualDescendants().OfType<Decorator>()
                .FirstOrDefault(control => ReferenceEquals(control.Child, menu) && control.GetVisualParent() is Popup);
            if (host?.GetVisualParent() is Popup popup) ConfigurePopupShadow(popup);
        };
        menu.Closed += (_, _) =>
        {
            // Clears state only if this menu is still the tracked one, so closing an older menu
            // cannot drop a newer menu's field or handlers.
            if (ReferenceEquals(_accountMenu, menu))
            {
                _accountMenu = null;
                PositionChanged -= OnAccountMenuHostMoved;
                PropertyChanged -= OnAccountMenuWindowPropertyChanged;
            }
            if (moreFunctions && ReferenceEquals(_bottomToolsMenu, menu)) _bottomToolsMenu = null;
        };
        menu.Open(source);
    }

    /// <summary>Room left around a shell menu for its shadow; see OnShellMenuTemplateApplied.</summary>
    private const double ContextMenuShadowDepth = 8;

    /// <summary>
    /// The menu's shadow is painted outside its border, so the popup must not clip it and its host
    /// window must stay transparent around the menu.
    /// </summary>
    private static void ConfigurePopupShadow(Popup popup)
    {
        // The shadow from OnShellMenuTemplateApplied extends past the popup's bounds, so clipping
        // would cut it off.
        popup.ClipToBounds = false;
        if (TopLevel.GetTopLevel(popup.Child) is PopupRoot host)
        {
            // Without a transparent top level and background, the area the shadow spills into
            // would be painted opaque.
            host.TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
            host.Background = Brushes.Transparent;
        }
    }

    /// <summary>A menu row acts only for the session it was built in, and only while that session's user is still signed in.</summary>
    private bool IsSessionCurrent(AccountMenuSession session)
        => ReferenceEquals(_accountMenuSession, session) && session.IsCurrent;

    /// <summary>
    /// Any move of the window closes the account menu instead of repositioning it.
    /// </summary>
    private void OnAccountMenuHostMoved(object? sender, PixelPointEventArgs e)
    {
        CloseAccountMenu();
    }

    private double ResolveAccountMenuMaxHeight()
    {
        // Keeps 96 pixels of the client height free and never returns less than 1. For example, a
        // client height of 700 gives 604, and a height of 50 gives 1.
        return Math.Max(1, ClientSize.Height - 96);
    }

    private void OnAccountMenuWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only client size changes close the menu; every other property change on the window is
        // ignored.
        if (e.Property == ClientSizeProperty) CloseAccountMenu();
    }

    private Control BuildAccountHeader()
    {
        // The level flag is nullable, so a user without permission data still passes a value and
        // the model decides what badge text, if any, follows.
        var levelBadge = AiAccountMenuModel.GetLevelBadge(GalvaRia.Business.Authentication.CurrentUser.UserPermission?.IsLevel2);
        // The three columns hold the avatar, the name, which takes the remaining width and trims
        // with an ellipsis, and the optional badge.
        var header = new FxGrid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var host = new FxBorder
        {
            Padding = new(12),
            MinHeight = 58,
            Child = header
        };
        var avatar = CreateAccountAvatar(34);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(avatar);

        var userName = new FxTextBlock
        {
            Text = AiAccountMenuModel.GetHeaderName(TitleUserDisplayName),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(10, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 14,
            LineHeight = 20
        };
        // The font size key is set after the literal FontSize, so the two together decide the
        // final size through the extension's handling.
        TextBlockExtension.SetFontSizeKey(userName, FontKeys.Normal);
        userName.BindForegroundBrush("Brush.AiShell.AccountMenuPrimaryText");
        userName.FontWeight = FontWeight.Medium;
        Grid.SetColumn(userName, 1);
        header.Children.Add(userName);

        // The badge column is Auto, so when no badge is added the name keeps the full width.
        if (AiAccountMenuModel.ShouldShowLevelBadge(levelBadge))
        {
            var badgeText = new FxTextBlock
            {
                Text = levelBadge.Trim()
            };
            TextBlockExtension.SetFontSizeKey(badgeText, FontKeys.Smaller);
            badgeText.BindForegroundBrush("Brush.AiShell.AccountMenuForeground");
            var badge = new FxBorder
            {
                Padding = new(5, 1),
                CornerRadius = new(4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = badgeText
            };
            BorderExtension.SetBackgroundKey(badge, "Brush.AiShell.AccountMenuBadge");
            Grid.SetColumn(badge, 2);
            header.Children.Add(badge);
        }

        return host;
    }

    private static Control BuildAccountDivider()
    {
        // A 1-pixel line with horizontal margins so it does not reach the menu edges.
        var divider = new FxBorder
        {
            Height = 1,
            Margin = new(12, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        divider.BindBackgroundBrush("Brush.AiShell.AccountMenuDivider");
        // Hosted in a 9-pixel menu item so the line sits in its own row. StaysOpenOnClick keeps a
        // click on the divider from closing the menu.
        return new FxMenuItem
        {
            Header = divider,
            Height = 9,
            Padding = new(0),
            MinHeight = 0,
            MinWidth = 0,
            StaysOpenOnClick = true,
            Classes = { "ai-account-menu-divider-host" }
        };
    }

    private Control CreateAccountAvatar(double size)
    {
        // Shows the user's avatar image when one exists; otherwise it shows an account icon no
        // larger than ActionMenuIconSize, centred in the circle.
        Control content = TitleUserAvatar != null
            ? new Image
            {
                Source = TitleUserAvatar,
                Width = size,
                Height = size,
                Stretch = Stretch.UniformToFill
            }
            : new GalvaRiaIcon
            {
                IconKey = IconKeys.CommonAccount,
                Width = Math.Min(size, ActionMenuIconSize),
                Height = Math.Min(size, ActionMenuIconSize),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        // The corner radius of half the size plus the ellipse clip make the frame round, and the
        // clip also trims the UniformToFill image.
        var border = new FxBorder
        {
            Width = size,
            Height = size,
            CornerRadius = new(size / 2),
            Clip = new EllipseGeometry(new(0, 0, size, size)),
            ClipToBounds = true,
            Child = content
        };
        // Adds a background only behind an image, or when the circle is larger than the icon, so a
        // small icon gets a visible disc around it.
        if (TitleUserAvatar != null || size > ActionMenuIconSize) border.BindBackgroundBrush("Brush.SurfaceTertiary");
        return border;
    }

    private static FxTextBlock CreateAllowanceValue()
    {
        // Starts with no text; callers keep the returned block and set its Text later.
        var value = new FxTextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Uses the shared menu font size key so it matches the title and action text in
        // BuildAllowanceRow.
        TextBlockExtension.SetFontSizeKey(value, MenuFontSizeKey);
        value.BindForegroundBrush("Brush.AiShell.AccountMenuPrimaryText");
        return value;
    }

    private static FxGrid BuildAllowanceRow(string title, string actionLabel, FxTextBlock value, bool actionAvailable)
    {
        var header = new FxGrid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            MinHeight = 34,
            Margin = new(12, 0)
        };
        var titleBlock = new FxTextBlock
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(titleBlock, MenuFontSizeKey);
        titleBlock.BindForegroundBrush("Brush.AiShell.AccountMenuPrimaryText");
        header.Children.Add(titleBlock);

        // Mutates the passed-in block. Because a control can have only one parent, a given value
        // block can sit in just one row.
        value.Margin = new(8, 0);
        Grid.SetColumn(value, 1);
        header.Children.Add(value);

        var action = new FxTextBlock
        {
            Text = actionLabel,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(action, MenuFontSizeKey);
        // Only the colour shows whether the action is available; the click itself is handled by
        // the enclosing menu item.
        action.BindForegroundBrush(actionAvailable ? "Brush.Link" : "Brush.TextDisable");
        Grid.SetColumn(action, 2);
        header.Children.Add(action);
        return header;
    }

    private FxMenuItem BuildAccountMetricItem(AccountMenuSession session, string title, string actionLabel, Control content, Func<Task>? action)
    {
        // With no action the item is disabled, and it returns before any click handler is
        // attached.
        var item = new FxMenuItem
        {
            Header = content,
            IsEnabled = action != null,
            Classes = { "ai-account-menu-content", "ai-account-menu-metric" }
        };
        // Joins the title and action label with a full-width comma to form the accessible name.
        AutomationProperties.SetName(item, $"{title}，{actionLabel}");
        if (action == null) return item;

        item.Click += (_, _) =>
        {
            // A click from a menu built for an earlier session, or after sign-out, is ignored.
            // Otherwise the menu closes before the action starts.
            if (IsSessionCurrent(session))
            {
                CloseAccountMenu();
                action();
            }
        };
        return item;
    }

    private FxMenuItem BuildFreeTaskCard(AccountMenuSession session)
    {
        // Row height matches RailItemSize; the columns hold the icon and the allowance details.
        var quotaRow = new FxGrid
        {
            ColumnDefinitions = new("Auto,*"),
            Height = RailItemSize
        };

        var icon = new FxBorder
        {
            Width = 30,
            Height = 30,
            CornerRadius = new(9),
            Margin = new(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = CreateMenuGlyph([
                "m12 4 2.5 6.5L21 13l-6.5 2.5L12 22l-2.5-6.5L3 13l6.5-2.5Z M4 2v4M2 4h4M20 2v4M18 4h4"
            ], ActionMenuIconSize, 1.5, "Brush.AiShell.AccountMenuQuotaIconForeground"),
            Background = CreateAccountQuotaIconGradient()
        };
        // Kept so the theme refresh handler can rebuild this icon's gradient.
        _accountQuotaIconHost = icon;
        quotaRow.Children.Add(icon);

        // The action text is drawn as a link only when the session's access offers
        // OpenQuotaSettingsAsync, which is the same delegate that enables the item below.
        var detail = BuildAllowanceRow("免费额度", "去查看", session.QuotaValue, session.Access?.OpenQuotaSettingsAsync != null);
        Grid.SetColumn(detail, 1);
        quotaRow.Children.Add(detail);

        // A single 62-pixel row in which every child overlaps: the gradient, two glows and, on
        // top, the quota row.
        var cardFace = new FxGrid
        {
            RowDefinitions = new("62")
        };
        // Must stay the first child, because OnAccountMenuThemeRefreshed finds the gradient as the
        // face's first child.
        cardFace.Children.Add(new FxBorder { Background = CreateAccountQuotaGradient() });
        // A 180x90 glow anchored top-left and pushed 92 left and 50 up, so only its 88x40
        // lower-right part falls inside the card.
        var topGlow = new Ellipse
        {
            Width = 180,
            Height = 90,
            Margin = new(-92, -50, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new(AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaGlowBlue"), 0),
                    new(TransparentVariant("Brush.AiShell.AccountMenuQuotaGlowBlue"), 1)
                }
            }
        };
        cardFace.Children.Add(topGlow);
        // A matching glow pushed 102 right and 58 down from the bottom-right corner, leaving 88x42
        // of its upper-left part visible.
        cardFace.Children.Add(new Ellipse
        {
            Width = 190,
            Height = 100,
            Margin = new(0, 0, -102, -58),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new(AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaGlowPurple"), 0),
                    new(TransparentVariant("Brush.AiShell.AccountMenuQuotaGlowPurple"), 1)
                }
            }
        });
        cardFace.Children.Add(quotaRow);

        var card = new FxBorder
        {
            Margin = new(8, 4),
            CornerRadius = new(9),
            BorderThickness = new(1),
            Child = cardFace
        };
        // The clip is rebuilt on every size change to keep the glows inside the rounded card. The
        // radius of 8 is the card's outer radius of 9 minus its 1-pixel border.
        cardFace.SizeChanged += (_, _) =>
            cardFace.Clip = new RectangleGeometry(new(cardFace.Bounds.Size))
            {
                RadiusX = 8,
                RadiusY = 8
            };
        card.BoxShadow = CreateAccountQuotaShadow();
        card.BindBorderBrush("Brush.AiShell.AccountMenuQuotaBorder");
        // Stored with the icon host so theme changes can refresh its shadow and gradient.
        _accountQuotaCard = card;
        return BuildAccountMetricItem(session, "免费额度", "去查看", card,
            session.Access?.OpenQuotaSettingsAsync);
    }

    private static LinearGradientBrush CreateAccountQuotaGradient()
    {
        // A near-diagonal gradient from just below the top-left to just above the bottom-right.
        return new()
        {
            StartPoint = new(0, 0.1, RelativeUnit.Relative),
            EndPoint = new(1, 0.9, RelativeUnit.Relative),
            GradientStops =
            {
                new(AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaStart"), 0),
                new(AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaEnd"), 1)
            }
        };
    }

    private static LinearGradientBrush CreateAccountQuotaIconGradient()
    {
        return new()
        {
            StartPoint = new(0, 0, RelativeUnit.Relative),
            EndPoint = new(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new(AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaIconStart"), 0),
                new(AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaIconEnd"), 1)
            }
        };
    }

    private static Color TransparentVariant(string brushKey)
    {
        // Keeps the RGB of the theme color and only zeroes the alpha. A glow then fades out in its
        // own hue instead of blending toward another color's channels.
        var color = AiShellThemeResources.GetColor(brushKey);
        return Color.FromArgb(0, color.R, color.G, color.B);
    }

    private static BoxShadows CreateAccountQuotaShadow()
    {
        // Combines a 1-pixel inset highlight along the top edge with a soft outer drop shadow
        // below the card.
        return new BoxShadows(
            new BoxShadow
            {
                OffsetY = 1,
                Color = AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaInsetShadow"),
                IsInset = true
            },
            [new BoxShadow
            {
                OffsetY = 3,
                Blur = 14,
                Color = AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuQuotaShadow")
            }]);
    }

    /// <summary>
    /// Shadows drawn outside the menu's border would be clipped by the presenter. Turning off
    /// clipping, growing the presenter by ContextMenuShadowDepth on every side and shifting it back
    /// by the same amount makes room for them without moving the content. With depth 8 and a
    /// 200x300 viewport, the presenter becomes 216x316 (plus its border), placed at (-8, -8).
    /// </summary>
    private static void OnShellMenuTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        // The first Border child is the presenter; templates without one, or with an empty
        // presenter, are left unchanged.
        if (menu.GetVisualChildren().OfType<Border>().FirstOrDefault() is not { } presenter)
        {
            return;
        }

        if (presenter.Child is not { } viewport)
        {
            return;
        }

        presenter.ClipToBounds = false;

        void Sync()
        {
            // Max(0, …) keeps a negative depth from producing an invalid inset.
            var horizontalInset = Math.Max(0, ContextMenuShadowDepth);
            var verticalInset = Math.Max(0, ContextMenuShadowDepth);
            // The negative margin grows the presenter past the menu and shifts it back; the padding
            // gives the viewport the same room again, so the rows keep their place and size and
            // follow the items as they change, with no size fed back into the presenter.
            presenter.Margin = new Thickness(-horizontalInset, -verticalInset);
            presenter.Padding = new Thickness(horizontalInset, verticalInset);
        }

        Sync();
    }

    private void OnAccountMenuThemeRefreshed(object? sender, EventArgs e)
    {
        // Theme colors were copied into these brushes at build time, so a refresh must reassign
        // them. Menu surfaces are recognised by their corner radius of 8.
        if (_accountMenu != null)
        {
            foreach (var surface in _accountMenu.GetVisualDescendants().OfType<Border>()
                .Where(border => border.CornerRadius == new CornerRadius(8)))
            {
                surface.BoxShadow = new(new()
                {
                    OffsetY = 8,
                    Blur = 24,
                    Color = AiShellThemeResources.GetColor("Brush.AiShell.AccountMenuOuterShadow")
                });
            }
        }

        // Relies on the card's child being the face grid and its first child being the gradient
        // border added first in BuildFreeTaskCard.
        if (_accountQuotaCard?.Child is Grid quotaFace && quotaFace.Children.FirstOrDefault() is Border accountQuota)
            accountQuota.Background = CreateAccountQuotaGradient();
        if (_accountQuotaCard != null)
            _accountQuotaCard.BoxShadow = CreateAccountQuotaShadow();
        if (_accountQuotaIconHost != null)
            _accountQuotaIconHost.Background = CreateAccountQuotaIconGradient();
    }

    internal static Control CreateMenuGlyph(IEnumerable<string> pathData, double size, double strokeWidth,
        string brushKey = "Brush.TextSecondary")
    {
        // Path data is drawn in a 24x24 coordinate space, and the Viewbox scales it uniformly to
        // the requested size.
        var canvas = new Canvas { Width = 24, Height = 24 };
        foreach (var data in pathData)
        {
            var path = new Path
            {
                Data = Geometry.Parse(data),
                StrokeThickness = strokeWidth,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            };
            // Bound as a dynamic resource, so the stroke follows theme switches without rebuilding
            // the glyph.
            path.Bind(Shape.StrokeProperty, new DynamicResourceExtension(brushKey));
            canvas.Children.Add(path);
        }
        // Excluded from hit testing so pointer input falls through to the menu item that contains
        // the glyph.
        return new Viewbox { Width = size, Height = size, IsHitTestVisible = false, Child = canvas };
    }
}
