/*
 * Shows a macOS menu-bar status item by sending Objective-C messages through objc_msgSend
 * P/Invoke, and keeps its title in step with quote text runs. TryCreate runs Install, which
 * creates the item, points its button at a native target object, loads the icon, subscribes to
 * appearance changes and sets a placeholder title. UpdateTitle builds an attributed string of
 * icon, spacer and styled runs, shortens the first name run until the width fits, then resizes the
 * item. Native callbacks reach the live instance through the static s_current, and Dispose removes
 * the item and releases the native objects it holds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia;
using GalvaRia.Logging;

namespace GalvaRia.Workspace.MiniAssist.Native;

/// <summary>
/// macOS 菜单栏状态项（NSStatusItem），通过 Objective-C 运行时创建与释放，不引入编译期 Objective-C 依赖。
/// 菜单栏文字由 button.attributedTitle 以多段富文本呈现；点击经 button.action 原生回调转到 C# delegate。
/// 全部标识符使用 ASCII；富文本颜色仅来自传入的运行段色值。
/// </summary>
public sealed partial class MacMenuBarStatusItem : System.IDisposable
{
    /// <summary>
    /// P/Invoke sources: the Objective-C runtime library supplies objc_msgSend and the class and
    /// selector functions, and libSystem supplies dlsym.
    /// </summary>
    private const string LibObjC = "libobjc.A.dylib";
    private const string LibSystem = "libSystem.dylib";

    // 菜单栏胶囊初始占位宽度；文本长度据此测量并随合约更新而伸缩
    private const double InitialStatusItemWidth = 230;
    private const double MaxStatusItemWidth = 280;
    private const double CapsuleHorizontalPadding = 6;

    // 标题内容的最大度量宽度，超出时逐字缩短合约名
    private const double TitleContentMaxWidth = 268;

    // 品牌图宽高（AppKit point），同时作为附件盒 bounds 尺寸
    private const double StatusIconSize = 18;

    // 原生金融字体族（JALSAVANJinRongTi）
    private const double NameFontSize = 13;
    /// <summary>
    /// Size used for every run style other than Name and Badge, whether the named financial font
    /// loads or the medium-weight system font is used in its place.
    /// </summary>
    private const double QuoteFontSize = 13;
    /// <summary>
    /// Badge text is drawn at this size into a BadgeWidth x BadgeHeight (26 x 12 point) image whose
    /// rounded-rect fill uses BadgeCornerRadius; BadgeHeight is also added to the measured width in
    /// UpdateStatusItemLength.
    /// </summary>
    private const double BadgeFontSize = 9;
    private const double BadgeWidth = 26;
    private const double BadgeHeight = 12;
    private const double BadgeCornerRadius = 2;
    /// <summary>
    /// Looked up with fontWithName:size:; when that yields nil, ResolveRunFont uses the system font
    /// at NSFontWeightMedium instead.
    /// </summary>
    private const string NativeFinancialMediumFontName = "JALSAVANJinRongTi-Medium";
    /// <summary>
    /// Mirrors the AppKit weight constant of the same name and is passed to
    /// systemFontOfSize:weight: in ResolveRunFont.
    /// </summary>
    private const double NSFontWeightMedium = 0.23;

    // NSLineBreakByClipping：显式裁剪，禁止 cell / view 的截断样式介入（避免 …）
    private const nint NSLineBreakByClipping = 2;

    /// <summary>
    /// Name for the target object's runtime class; that object is sent handleClick: by the button
    /// and handleAppearanceChanged: by the notification center.
    /// </summary>
    private const string TargetClassName = "GalvaRiaMiniAssistStatusTarget";
    /// <summary>
    /// Distributed notification posted when the system light/dark interface style changes; observed
    /// in SubscribeAppearanceChanged.
    /// </summary>
    private const string AppearanceChangedNotificationName = "AppleInterfaceThemeChangedNotification";

    // NSWindowCollectionBehavior：加入所有 Space + 允许出现在全屏空间之上
    private const nint NSWindowCollectionBehaviorCanJoinAllSpaces = 1 << 0;
    /// <summary>
    /// Only ever cleared, never set, by TryConfigurePanelWindowSpaces.
    /// </summary>
    private const nint NSWindowCollectionBehaviorFullScreenPrimary = 1 << 7;
    private const nint NSWindowCollectionBehaviorFullScreenAuxiliary = 1 << 8;

    /// <summary>
    /// Instance that native callbacks are routed to; set by TryCreate after Install returns, and
    /// cleared by Dispose only while it still points at the disposing instance, so an older
    /// instance cannot unhook a newer one.
    /// </summary>
    private static MacMenuBarStatusItem? s_current;
    private static nint s_targetClass;
    /// <summary>
    /// Process-wide paragraph style built on first use by GetClippingParagraphStyle and kept for
    /// the process, shared by every title.
    /// </summary>
    private static nint s_clippingParagraphStyle;
    /// <summary>
    /// Each attribute key has a pair: the key pointer read through dlsym, and a flag set before the
    /// first lookup so a failed lookup is not retried; a Zero key makes the matching TryGet method
    /// return false.
    /// </summary>
    private static nint s_foregroundColorKey;
    private static bool s_foregroundColorKeyResolved;
    private static nint s_backgroundColorKey;
    private static bool s_backgroundColorKeyResolved;
    private static nint s_fontKey;
    private static bool s_fontKeyResolved;
    private static nint s_baselineOffsetKey;
    private static bool s_baselineOffsetKeyResolved;
    private static nint s_paragraphStyleKey;
    private static bool s_paragraphStyleKeyResolved;

    /// <summary>
    /// Retained in Install and released in Dispose; _button is read from it without a retain.
    /// </summary>
    private nint _statusItem;
    private nint _button;
    /// <summary>
    /// Owned instance from new, released in Dispose after it has been removed as an observer.
    /// </summary>
    private nint _target;
    /// <summary>
    /// Kept so Dispose removes the observer from the same center it was added to.
    /// </summary>
    private nint _appearanceNotificationCenter;
    /// <summary>
    /// Owned image from alloc/initWithContentsOfFile:, Zero when the file is missing or fails to
    /// load; each title build wraps it in a fresh attachment.
    /// </summary>
    private nint _iconImage;
    /// <summary>
    /// Retained badge segment plus the run and optical center it was drawn for;
    /// BuildBadgeAttachmentSegment reuses it only when both still match.
    /// </summary>
    private nint _badgeAttachmentSegment;
    private MenuBarTextRun _badgeAttachmentRun;
    private double _badgeAttachmentOpticalCenter;
    /// <summary>
    /// Guards the run comparison before any badge has been built, while _badgeAttachmentRun still
    /// holds its default value.
    /// </summary>
    private bool _hasBadgeAttachmentRun;
    private System.Action? _onClick;
    /// <summary>
    /// Snapshot of the last non-empty runs, replayed by RefreshAppearance; reset to empty when the
    /// placeholder is shown so no stale quote is rebuilt.
    /// </summary>
    private IReadOnlyList<MenuBarTextRun> _lastRuns = [];
    private bool _disposed;

    /// <summary>
    /// Private so every instance comes from TryCreate, which installs the native item and sets
    /// s_current.
    /// </summary>
    private MacMenuBarStatusItem()
    {
    }

    /// <summary>
    /// Checked first by TryCreate, so on other platforms no native call is attempted.
    /// </summary>
    public static bool IsSupported => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Returns null instead of throwing, both off macOS and when any native step in Install throws;
    /// the exception is logged. Only after Install returns is the item made s_current and handed to
    /// the caller.
    /// </summary>
    public static MacMenuBarStatusItem? TryCreate(System.Action onClick)
    {
        if (!IsSupported)
        {
            return null;
        }

        try
        {
            var item = new MacMenuBarStatusItem { _onClick = onClick };
            item.Install();
            s_current = item;
            return item;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 菜单栏状态项创建失败，回退悬浮窗: {exception}");
            return null;
        }
    }

    /// <summary>
    /// Order matters: the target must exist before SubscribeAppearanceChanged, which skips
    /// subscribing when _target is Zero, and ConfigureStatusIcon must run before SetPlainTitle so
    /// the placeholder already carries the icon.
    /// </summary>
    private void Install()
    {
        var statusBar = objc_msgSend(objc_getClass("NSStatusBar"), Sel("systemStatusBar"));
        // statusItemWithLength: returns an object the caller does not own; the retain here is
        // balanced by the release in Dispose.
        _statusItem = objc_msgSend_double(statusBar, Sel("statusItemWithLength:"), InitialStatusItemWidth);
        objc_msgSend(_statusItem, Sel("retain"));

        _button = objc_msgSend(_statusItem, Sel("button"));
        // EnsureTargetClass supplies the class, and new gives an owned instance kept in _target.
        _target = objc_msgSend(EnsureTargetClass(), Sel("new"));
        objc_msgSend(_button, Sel("setTarget:"), _target);
        // When clicked, the button sends handleClick: to _target.
        objc_msgSend(_button, Sel("setAction:"), Sel("handleClick:"));

        var cell = objc_msgSend(_button, Sel("cell"));
        // A single-line cell with clipping line breaks keeps an over-long title from wrapping or
        // ending in an ellipsis; ApplySingleLineParagraphStyle sets the same mode on the text
        // itself.
        if (cell != nint.Zero)
        {
            objc_msgSend_bool(cell, Sel("setUsesSingleLineMode:"), true);
            objc_msgSend_nint(cell, Sel("setLineBreakMode:"), NSLineBreakByClipping);
        }

        ConfigureStatusIcon();
        SubscribeAppearanceChanged();
        ConfigureMenuBarSurface();
        // Placeholder shown until the first non-empty UpdateTitle; UpdateTitle also returns to it
        // when given no runs.
        SetPlainTitle("期货通");
    }

    /// <summary>
    /// 顶栏透明层：按钮图层不裁剪、无圆角、无边框，背景与边框色取自胶囊调色板。
    /// </summary>
    private void ConfigureMenuBarSurface()
    {
        try
        {
            // The button must be layer-backed before layer returns an object; if it still returns
            // nil, the surface is left unchanged.
            objc_msgSend_bool(_button, Sel("setWantsLayer:"), true);
            var layer = objc_msgSend(_button, Sel("layer"));
            if (layer == nint.Zero)
            {
                return;
            }

            objc_msgSend_double(layer, Sel("setCornerRadius:"), 0);
            objc_msgSend_bool(layer, Sel("setMasksToBounds:"), false);

            // ResolveCapsulePalette gives zero for every fill and border component in both
            // appearances, so the layer ends up transparent; the colors go through CreateCGColor
            // because the layer takes CGColor values.
            var palette = ResolveCapsulePalette(IsDarkAppearance());
            var background = CreateCGColor(palette.FillR, palette.FillG, palette.FillB, palette.FillA);
            if (background != nint.Zero)
            {
                objc_msgSend(layer, Sel("setBackgroundColor:"), background);
            }

            objc_msgSend_double(layer, Sel("setBorderWidth:"), 0);
            var borderColor = CreateCGColor(palette.BorderR, palette.BorderG, palette.BorderB, palette.BorderA);
            if (borderColor != nint.Zero)
            {
                objc_msgSend(layer, Sel("setBorderColor:"), borderColor);
            }
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 菜单栏透明表面配置失败: {exception}");
        }
    }

    #region 品牌图（菜单栏文本之前）

    /// <summary>
    /// 产品图标固定从菜单栏头部起排布，由原生 NSTextAttachment 承载。
    /// 通过 AppKit 的 initWithContentsOfFile: 加载；失败则显示纯文字。
    /// </summary>
    private void ConfigureStatusIcon()
    {
        // A missing file leaves _iconImage Zero, and every title then starts with the spacer
        // alone.
        var path = AppIconProvider.ResolveMiniAssistIconPath();
        if (!System.IO.File.Exists(path))
        {
            return;
        }

        try
        {
            var image = objc_msgSend(
                objc_msgSend(objc_getClass("NSImage"), Sel("alloc")),
                Sel("initWithContentsOfFile:"),
                NSString(path));
            if (image == nint.Zero)
            {
                return;
            }

            // Template mode lets AppKit recolor the image from the button's tint, which
            // ApplyStatusIconTint sets to labelColor where supported; the size is fixed at 18 x 18
            // points whatever the file's pixel size.
            objc_msgSend_bool(image, Sel("setTemplate:"), true);
            objc_msgSend_size_arg(image, Sel("setSize:"), new NSSize(StatusIconSize, StatusIconSize));
            ApplyStatusIconTint();
            // Assigned only after loading succeeded; the owned reference is released in Dispose.
            _iconImage = image;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 菜单栏品牌图配置失败: {exception}");
        }
    }

    /// <summary>
    /// 构建内嵌品牌图的 attributed 段，并设置附件盒与文本的视觉中心对齐。
    /// </summary>
    private nint BuildIconAttachmentSegment(nint referenceFont)
    {
        if (_iconImage == nint.Zero)
        {
            return nint.Zero;
        }

        // Starts as default so finally releases only an attachment that was allocated; the
        // attributed string holds its own reference, so releasing here leaves the returned segment
        // valid.
        nint attachment = default;
        try
        {
            attachment = objc_msgSend(
                objc_msgSend(objc_getClass("NSTextAttachment"), Sel("alloc")),
                Sel("init"));
            if (attachment == nint.Zero)
            {
                return nint.Zero;
            }

            objc_msgSend(attachment, Sel("setImage:"), _iconImage);

            // 附件盒视觉中心对齐文本视觉中心，避免整个图标上方或下方留空
            var opticalCenter = ResolveFontOpticalCenter(referenceFont);
            // Bounds are measured from the baseline: with an optical center of 4.65 the box spans
            // y = 4.65 - 9 = -4.35 to 13.65, putting the icon's middle on the text's visual
            // middle. A Zero font gives center 0, placing the icon's middle on the baseline.
            var bounds = new NSRect(new NSPoint(0, opticalCenter - StatusIconSize / 2), new NSSize(StatusIconSize, StatusIconSize));
            objc_msgSend_void_rect_arg(attachment, Sel("setBounds:"), bounds);

            // The segment comes from a convenience constructor and is not owned, so callers append
            // it without releasing it.
            return objc_msgSend(
                objc_getClass("NSAttributedString"),
                Sel("attributedStringWithAttachment:"),
                attachment);
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 构建菜单栏内嵌品牌图分段失败: {exception}");
            return nint.Zero;
        }
        finally
        {
            if (attachment != nint.Zero)
            {
                objc_msgSend(attachment, Sel("release"));
            }
        }
    }

    /// <summary>
    /// 品牌图与文本之间以两个空格留白。
    /// </summary>
    private void AppendIconAndSpacer(nint mutable, nint referenceFont)
    {
        // Appends nothing for the icon when no image was loaded; the spacer is still added.
        var iconSegment = BuildIconAttachmentSegment(referenceFont);
        if (iconSegment != nint.Zero)
        {
            objc_msgSend(mutable, Sel("appendAttributedString:"), iconSegment);
        }

        nint fontAttributes = nint.Zero;
        nint spacer = nint.Zero;
        try
        {
            // With the reference font the two spaces take that font's width, matching the gap to
            // the name text; without a font or font key they use the default font.
            if (referenceFont != nint.Zero && TryGetFontKey(out var fontKey))
            {
                fontAttributes = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
                objc_msgSend(fontAttributes, Sel("setObject:forKey:"), referenceFont, fontKey);
                spacer = objc_msgSend(
                    objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                    Sel("initWithString:attributes:"),
                    NSString("  "),
                    fontAttributes);
            }
            else
            {
                spacer = objc_msgSend(
                    objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                    Sel("initWithString:"),
                    NSString("  "));
            }

            if (spacer != nint.Zero)
            {
                objc_msgSend(mutable, Sel("appendAttributedString:"), spacer);
            }
        }
        finally
        {
            // The spacer comes from alloc/init and is owned here; appending copies its content
            // into the target string, so it is released on every path.
            if (spacer != nint.Zero)
            {
                objc_msgSend(spacer, Sel("release"));
            }
        }
    }

    #endregion

    #region 标题构建

    /// <summary>
    /// Rebuilds and applies the title from runs; after Dispose, or when the button is missing, it
    /// does nothing. Exceptions are logged and the previous title stays on screen.
    /// </summary>
    public void UpdateTitle(IReadOnlyList<MenuBarTextRun> runs)
    {
        if (_disposed || _button == nint.Zero)
        {
            return;
        }

        if (runs.Count == 0)
        {
            // Clearing the snapshot stops RefreshAppearance from rebuilding an old quote.
            _lastRuns = [];
            SetPlainTitle("期货通");
            return;
        }

        nint attributed = default;
        try
        {
            // Copied to an array so later changes to the caller's list cannot alter what
            // RefreshAppearance replays.
            _lastRuns = runs.ToArray();
            attributed = BuildFittedTitle(runs);
            if (attributed != nint.Zero)
            {
                // The length is set from the fitted string before the title, so the item is sized
                // for the text it is about to show.
                UpdateStatusItemLength(attributed);
                objc_msgSend(_button, Sel("setAttributedTitle:"), attributed);
            }
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 菜单栏文本更新失败: {exception}");
        }
        finally
        {
            // BuildFittedTitle hands back an owned string and the button keeps its own reference,
            // so it is released here whether or not setting the title succeeded.
            if (attributed != nint.Zero)
            {
                objc_msgSend(attributed, Sel("release"));
            }
        }
    }

    /// <summary>
    /// Builds the full title, then, if a Name run exists, shortens only the first Name run one
    /// character at a time until the measured width, icon and spacer included, is at most 268
    /// points. Example: a too-wide name ABCDE becomes ABCD…, then ABC…, and so on; the loop stops
    /// at A… because the base must keep more than one character, so the result can still exceed
    /// 268. Returns an owned string or Zero.
    /// </summary>
    private nint BuildFittedTitle(IReadOnlyList<MenuBarTextRun> runs)
    {
        var attributed = BuildTitleAttributedString(runs);
        var nameIndex = -1;
        for (var index = 0; index < runs.Count; index++)
        {
            if (runs[index].Style == MenuBarTextStyle.Name)
            {
                nameIndex = index;
                break;
            }
        }

        if (nameIndex < 0)
        {
            return attributed;
        }

        var fittedName = runs[nameIndex].Text;
        // TrimEnd strips the ellipsis added in the previous round, or one already in the source
        // text, before counting, so each round removes exactly one real character.
        while (attributed != nint.Zero && MeasureAttributedWidth(attributed) > TitleContentMaxWidth && fittedName.TrimEnd('…').Length > 1)
        {
            var baseName = fittedName.TrimEnd('…');
            fittedName = baseName[..^1] + "…";
            // Every candidate string is owned; the one being replaced is released before the
            // rebuild so only the final string survives.
            objc_msgSend(attributed, Sel("release"));
            var source = runs[nameIndex];
            // The copy keeps all other runs and every color and style field of the Name run; only
            // its text changes.
            var candidate = new List<MenuBarTextRun>(runs)
            {
                [nameIndex] = new(
                    fittedName,
                    source.HasColor,
                    source.R,
                    source.G,
                    source.B,
                    source.HasBackground,
                    source.BackgroundR,
                    source.BackgroundG,
                    source.BackgroundB,
                    source.BackgroundA,
                    source.Style)
            };
            attributed = BuildTitleAttributedString(candidate);
        }

        return attributed;
    }

    /// <summary>
    /// 按运行段构建标题富文本；属性查找键经 dlsym 解析后缓存，不重复解析。
    /// </summary>
    private nint BuildTitleAttributedString(IReadOnlyList<MenuBarTextRun> runs)
    {
        // Owned string built from runs; on exception the partly built string is released and Zero
        // is returned, which callers treat as nothing to show.
        nint attributed = default;
        try
        {
            // The palette and keys are read once per build; each key is cached process-wide after
            // its first lookup.
            var palette = ResolveCapsulePalette(IsDarkAppearance());
            nint foregroundKey;
            bool hasForegroundKey = TryGetForegroundColorKey(out foregroundKey);

            nint backgroundKey;
            bool hasBackgroundKey = TryGetBackgroundColorKey(out backgroundKey);

            nint fontKey;
            bool hasFontKey = TryGetFontKey(out fontKey);

            nint baselineKey;
            bool hasBaselineKey = TryGetBaselineOffsetKey(out baselineKey);

            // 品牌图与其他段的视觉中心均以合约名字体为基准
            var nameFont = hasFontKey ? ResolveRunFont(MenuBarTextStyle.Name) : nint.Zero;
            var nameOpticalCenter = ResolveFontOpticalCenter(nameFont);

            attributed = objc_msgSend(
                objc_msgSend(objc_getClass("NSMutableAttributedString"), Sel("alloc")),
                Sel("init"));

            // The icon and spacer always come first, aligned against the name font.
            AppendIconAndSpacer(attributed, nameFont);

            foreach (var run in runs)
            {
                // A badge run becomes the cached image attachment; if that build fails, the run
                // falls through and is rendered as ordinary text with its background color. The
                // cached segment belongs to the instance and is not released here.
                if (run.Style == MenuBarTextStyle.Badge)
                {
                    var badgeSegment = BuildBadgeAttachmentSegment(run, nameFont);
                    if (badgeSegment != nint.Zero)
                    {
                        objc_msgSend(attributed, Sel("appendAttributedString:"), badgeSegment);
                        continue;
                    }
                }

                var text = NSString(run.Text);
                nint attributedText = default;
                try
                {
                    // A foreground color is attached whenever the key resolves: the run's own sRGB
                    // color at alpha 1 if HasColor, otherwise the default label color.
                    var shouldAttachColor = hasForegroundKey && foregroundKey != nint.Zero;
                    // Background color is attached only for runs that ask for it, using their own
                    // alpha.
                    var shouldAttachBackground = run.HasBackground && hasBackgroundKey && backgroundKey != nint.Zero;
                    var font = hasFontKey ? ResolveRunFont(run.Style) : nint.Zero;
                    var shouldAttachFont = font != nint.Zero;

                    // With nothing to attach, a plain string is built so the run still appears.
                    if (shouldAttachColor || shouldAttachBackground || shouldAttachFont)
                    {
                        var attrs = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
                        if (shouldAttachColor)
                        {
                            var c = run.HasColor
                                ? objc_msgSend_color(objc_getClass("NSColor"), Sel("colorWithSRGBRed:green:blue:alpha:"), run.R, run.G, run.B, 1.0)
                                : ResolveDefaultTextColor(palette);
                            if (c != nint.Zero)
                            {
                                objc_msgSend(attrs, Sel("setObject:forKey:"), c, foregroundKey);
                            }
                        }

                        if (shouldAttachBackground)
                        {
                            var bgColor = objc_msgSend_color(
                                objc_getClass("NSColor"),
                                Sel("colorWithSRGBRed:green:blue:alpha:"),
                                run.BackgroundR,
                                run.BackgroundG,
                                run.BackgroundB,
                                run.BackgroundA);
                            objc_msgSend(attrs, Sel("setObject:forKey:"), bgColor, backgroundKey);
                        }

                        if (shouldAttachFont)
                        {
                            objc_msgSend(attrs, Sel("setObject:forKey:"), font, fontKey);
                            // Name runs set the reference, so only other styles get a baseline
                            // shift. Example: name center 4.65 and quote font center 4.20 give
                            // +0.45, raising the quote text so both visual centers line up; shifts
                            // of 0.01 or less are skipped.
                            if (hasBaselineKey && run.Style != MenuBarTextStyle.Name)
                            {
                                var baselineOffset = nameOpticalCenter - ResolveFontOpticalCenter(font);
                                if (System.Math.Abs(baselineOffset) > 0.01)
                                {
                                    var offsetValue = objc_msgSend_double(objc_getClass("NSNumber"), Sel("numberWithDouble:"), baselineOffset);
                                    if (offsetValue != nint.Zero)
                                    {
                                        objc_msgSend(attrs, Sel("setObject:forKey:"), offsetValue, baselineKey);
                                    }
                                }
                            }
                        }

                        attributedText = objc_msgSend(
                            objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                            Sel("initWithString:attributes:"),
                            text,
                            attrs);
                    }
                    else
                    {
                        attributedText = objc_msgSend(
                            objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                            Sel("initWithString:"),
                            text);
                    }

                    if (attributedText != nint.Zero)
                    {
                        objc_msgSend(attributed, Sel("appendAttributedString:"), attributedText);
                    }
                }
                finally
                {
                    // Each run's attributed text is owned and its content is copied on append, so
                    // it is released every iteration, including when the append was skipped.
                    if (attributedText != nint.Zero)
                    {
                        objc_msgSend(attributedText, Sel("release"));
                    }
                }
            }

            // Applied last so the clipping paragraph style covers the whole string, icon and badge
            // included.
            ApplySingleLineParagraphStyle(attributed);

            return attributed;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 菜单栏标题构建失败: {exception}");
            if (attributed != nint.Zero)
            {
                objc_msgSend(attributed, Sel("release"));
            }

            return nint.Zero;
        }
    }

    /// <summary>
    /// 以 NSTextAttachment 包装的夜盘标识并返回 attributed 段；
    /// 若构造失败则返回 Zero，调用方降级为纯文字。
    /// </summary>
    private nint BuildBadgeAttachmentSegment(MenuBarTextRun run, nint referenceFont)
    {
        // The returned segment belongs to the cache, not the caller. It is reused when the same
        // run (compared with ==) is drawn against an optical center within 0.01, so repeated quote
        // updates with an unchanged badge skip redrawing; any other difference rebuilds it.
        var opticalCenter = ResolveFontOpticalCenter(referenceFont);
        if (_badgeAttachmentSegment != nint.Zero &&
            _hasBadgeAttachmentRun &&
            _badgeAttachmentRun == run &&
            System.Math.Abs(_badgeAttachmentOpticalCenter - opticalCenter) <= 0.01)
        {
            return _badgeAttachmentSegment;
        }

        // Drops the old cached segment before building, so a failed build leaves an empty cache
        // and the next call tries again.
        ReleaseBadgeAttachmentSegment();

        nint image = default;
        nint attachment = default;
        nint attributedText = default;
        // Tracks whether lockFocus is active so finally can end drawing if an exception is thrown
        // between lockFocus and unlockFocus.
        var focus = false;
        try
        {
            var imageAlloc = objc_msgSend(objc_getClass("NSImage"), Sel("alloc"));
            image = objc_msgSend_size_object(imageAlloc, Sel("initWithSize:"), new NSSize(BadgeWidth, BadgeHeight));
            if (image == nint.Zero)
            {
                return nint.Zero;
            }

            // lockFocus makes the image the current drawing target, so setFill, fill and
            // drawAtPoint: below all paint into it.
            objc_msgSend(image, Sel("lockFocus"));
            focus = true;

            var fillColor = objc_msgSend_color(
                objc_getClass("NSColor"),
                Sel("colorWithSRGBRed:green:blue:alpha:"),
                run.BackgroundR,
                run.BackgroundG,
                run.BackgroundB,
                run.BackgroundA);
            objc_msgSend(fillColor, Sel("setFill"));
            var roundedRect = objc_msgSend_rect_double_double(
                objc_getClass("NSBezierPath"),
                Sel("bezierPathWithRoundedRect:xRadius:yRadius:"),
                new NSRect(new NSPoint(0, 0), new NSSize(BadgeWidth, BadgeHeight)),
                BadgeCornerRadius,
                BadgeCornerRadius);
            objc_msgSend(roundedRect, Sel("fill"));

            var attrs = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
            if (TryGetForegroundColorKey(out var foregroundKey))
            {
                // Badge text is black when the run has no color; alpha is fixed at 1.
                var textColor = objc_msgSend_color(
                    objc_getClass("NSColor"),
                    Sel("colorWithSRGBRed:green:blue:alpha:"),
                    run.HasColor ? run.R : 0,
                    run.HasColor ? run.G : 0,
                    run.HasColor ? run.B : 0,
                    1.0);
                objc_msgSend(attrs, Sel("setObject:forKey:"), textColor, foregroundKey);
            }

            if (TryGetFontKey(out var fontKey))
            {
                // ResolveRunFont gives the bold system font at 9 points for badges.
                var badgeFont = ResolveRunFont(MenuBarTextStyle.Badge);
                if (badgeFont != nint.Zero)
                {
                    objc_msgSend(attrs, Sel("setObject:forKey:"), badgeFont, fontKey);
                }
            }

            attributedText = objc_msgSend(
                objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                Sel("initWithString:attributes:"),
                NSString(run.Text),
                attrs);
            if (attributedText == nint.Zero)
            {
                return nint.Zero;
            }

            var size = objc_msgSend_size_ret(attributedText, Sel("size"));
            // Centers the text in the 26 x 12 box, clamped at 0 so oversized text starts at the
            // edge rather than at a negative point. Example: text 20 x 11 gives (3, 0.5).
            var textPoint = new NSPoint(
                System.Math.Max(0, (BadgeWidth - size.Width) / 2),
                System.Math.Max(0, (BadgeHeight - size.Height) / 2));
            objc_msgSend_point_arg(attributedText, Sel("drawAtPoint:"), textPoint);

            // Drawing must end before the image goes into an attachment; focus is cleared so
            // finally does not unlock a second time.
            objc_msgSend(image, Sel("unlockFocus"));
            focus = false;

            var attachmentAlloc = objc_msgSend(objc_getClass("NSTextAttachment"), Sel("alloc"));
            attachment = objc_msgSend(attachmentAlloc, Sel("init"));
            if (attachment == nint.Zero)
            {
                return nint.Zero;
            }

            objc_msgSend(attachment, Sel("setImage:"), image);
            // Same alignment as the icon: with center 4.65 the badge box runs from y = -1.35 to
            // 10.65, its middle on the text's visual middle.
            var opticalOffset = opticalCenter - (BadgeHeight / 2);
            var attachmentBounds = new NSRect(new NSPoint(0, opticalOffset), new NSSize(BadgeWidth, BadgeHeight));
            objc_msgSend_void_rect_arg(attachment, Sel("setBounds:"), attachmentBounds);

            var segment = objc_msgSend(
                objc_getClass("NSAttributedString"),
                Sel("attributedStringWithAttachment:"),
                attachment);
            if (segment == nint.Zero)
            {
                return nint.Zero;
            }

            // The convenience-constructed segment is not owned, so it is retained for the cache;
            // ReleaseBadgeAttachmentSegment balances this retain.
            objc_msgSend(segment, Sel("retain"));
            _badgeAttachmentSegment = segment;
            _badgeAttachmentRun = run;
            _badgeAttachmentOpticalCenter = opticalCenter;
            _hasBadgeAttachmentRun = true;
            return segment;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 构建菜单栏夜盘标识附件失败: {exception}");
            return nint.Zero;
        }
        finally
        {
            // The owned image, attachment and text are released on every path; the retained
            // segment keeps its own references to what it shows.
            if (focus && image != nint.Zero)
            {
                objc_msgSend(image, Sel("unlockFocus"));
            }

            if (attributedText != nint.Zero)
            {
                objc_msgSend(attributedText, Sel("release"));
            }

            if (attachment != nint.Zero)
            {
                objc_msgSend(attachment, Sel("release"));
            }

            if (image != nint.Zero)
            {
                objc_msgSend(image, Sel("release"));
            }
        }
    }

    /// <summary>
    /// Releases the cache's retain and resets every cache field, so the next badge build starts
    /// from scratch; calling it again with an empty cache changes nothing.
    /// </summary>
    private void ReleaseBadgeAttachmentSegment()
    {
        if (_badgeAttachmentSegment != nint.Zero)
        {
            objc_msgSend(_badgeAttachmentSegment, Sel("release"));
        }

        _badgeAttachmentSegment = nint.Zero;
        _badgeAttachmentRun = default;
        _badgeAttachmentOpticalCenter = 0;
        _hasBadgeAttachmentRun = false;
    }

    /// <summary>
    /// 标题整体应用单行裁剪段落样式。
    /// </summary>
    private static void ApplySingleLineParagraphStyle(nint mutable)
    {
        // Returns without change for a Zero string, an unresolved key, a style that failed to
        // build or a zero-length string, which has no range to style.
        if (mutable == nint.Zero)
        {
            return;
        }

        if (!TryGetParagraphStyleKey(out var paragraphKey))
        {
            return;
        }

        var paragraphStyle = GetClippingParagraphStyle();
        var length = objc_msgSend(mutable, Sel("length"));
        if (paragraphStyle == nint.Zero || length <= 0)
        {
            return;
        }

        objc_msgSend_attr_range(
            mutable,
            Sel("addAttribute:value:range:"),
            paragraphKey,
            paragraphStyle,
            new NSRange(0, length));
    }

    #endregion

    #region 定位

    /// <summary>
    /// 实测菜单栏胶囊在 screen 坐标系下的屏幕位置与宽度。
    /// </summary>
    public bool TryGetScreenAnchor(out MiniAssistMenuBarAnchor anchor)
    {
        // anchor stays default on every false return.
        anchor = default;
        if (_disposed || _button == nint.Zero)
        {
            return false;
        }

        try
        {
            var window = objc_msgSend(_button, Sel("window"));
            if (window == nint.Zero)
            {
                return false;
            }

            // A zero-width button frame is treated as no anchor.
            if (!TryGetRect(_button, Sel("frame"), out var buttonFrame) || buttonFrame.Size.Width <= 0)
            {
                return false;
            }

            // The button frame is in its window's coordinates; convertRectToScreen: moves it into
            // global screen points with AppKit's bottom-left origin.
            if (!TryConvertRectToScreen(window, buttonFrame, out var screenRect) ||
                screenRect.Size.Width <= 0)
            {
                return false;
            }

            var screen = objc_msgSend(window, Sel("screen"));
            // 0.5 is used when the screen or its frame cannot be read.
            var fraction = 0.5;
            if (screen != nint.Zero &&
                TryGetRect(screen, Sel("frame"), out var screenFrame) &&
                screenFrame.Size.Width > 0)
            {
                // Horizontal position of the button's center across its screen, clamped to 0..1.
                // Example: screen at x 0, width 1440, and button at x 1200, width 160, give (1200
                // + 80 - 0) / 1440 ≈ 0.889.
                fraction = System.Math.Clamp(
                    (screenRect.Origin.X + screenRect.Size.Width / 2 - screenFrame.Origin.X) /
                    screenFrame.Size.Width,
                    0,
                    1);
            }

            // ResolveScreenIndex yields -1 when the screen is unknown.
            anchor = new MiniAssistMenuBarAnchor(
                screenRect.Origin.X,
                screenRect.Size.Width,
                fraction,
                ResolveScreenIndex(screen));

            return true;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 读取菜单栏胶囊位置失败: {exception}");
            return false;
        }
    }

    /// <summary>
    /// 解析 screen 在 NSScreen.screens 数组中的下标；screen 来自状态项按钮所在窗口的当前屏幕。
    /// 无法解析（nil 指针、数组缺失、下标越界）返回 -1。
    /// </summary>
    private static int ResolveScreenIndex(nint screen)
    {
        if (screen == nint.Zero)
        {
            return -1;
        }

        try
        {
            var screens = objc_msgSend(objc_getClass("NSScreen"), Sel("screens"));
            if (screens == nint.Zero)
            {
                return -1;
            }
            // indexOfObject: returns NSNotFound for a screen missing from the list; that value is
            // not below count, so it maps to -1 like a negative result.
            var index = objc_msgSend_ret_nint(screens, Sel("indexOfObject:"), screen);
            var count = objc_msgSend_ret_nint(screens, Sel("count"));
            return index >= 0 && index < count ? (int)index : -1;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 解析菜单栏胶囊所在屏幕下标失败: {exception}");
            return -1;
        }
    }

    /// <summary>
    /// 将面板窗口按菜单栏状态项所在屏幕定位；
    /// 定位借助 AppKit 的屏幕 frame 与 visibleFrame。
    /// 状态项按钮所在窗口的 screen 即菜单栏胶囊所在的屏幕。
    /// </summary>
    public bool TryPositionWindowBelowStatusItem(nint nsWindow, double panelWidth, double panelHeight, double margin)
    {
        if (_disposed || _button == nint.Zero || nsWindow == nint.Zero)
        {
            return false;
        }

        try
        {
            var window = objc_msgSend(_button, Sel("window"));
            if (window == nint.Zero ||
                !TryGetRect(_button, Sel("frame"), out var buttonFrame) ||
                !TryConvertRectToScreen(window, buttonFrame, out var screenRect))
            {
                return false;
            }

            // Stays null when the screen or its visible frame cannot be read, and the placement
            // helper then receives null.
            Rect? visibleFrame = null;
            var screen = objc_msgSend(window, Sel("screen"));
            if (screen != nint.Zero && TryGetRect(screen, Sel("visibleFrame"), out var visible))
            {
                // AppKit coordinates are copied into the Avalonia Rect unchanged, with no flip of
                // the y axis.
                visibleFrame = ToAvaloniaRect(visible);
            }

            var origin = MiniAssistPanelPlacement.ResolveMacMenuBarPanelOrigin(
                visibleFrame,
                ToAvaloniaRect(screenRect),
                panelWidth,
                panelHeight,
                margin);

            // The returned point becomes the AppKit frame origin, the window's lower-left corner
            // in screen coordinates.
            objc_msgSend_point_arg(nsWindow, Sel("setFrameOrigin:"), new NSPoint(origin.X, origin.Y));
            return true;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 按菜单栏所在屏幕定位面板失败: {exception}");
            return false;
        }
    }

    /// <summary>
    /// 单击菜单栏胶囊时把焦点交给面板窗口。
    /// 仅在应用未激活、或 key 窗口位于其他屏幕时才调用 activateIgnoringOtherApps:。
    /// </summary>
    public bool TryActivateWindowForUserClick(nint nsWindow)
    {
        if (_disposed || nsWindow == nint.Zero)
        {
            return false;
        }

        try
        {
            var application = objc_msgSend(objc_getClass("NSApplication"), Sel("sharedApplication"));
            if (application == nint.Zero)
            {
                LogHelper.Quote.LogWarn("[MiniAssist.Activation] NSApplication unavailable while activating panel window.");
                return false;
            }

            // Both checks read state before makeKeyAndOrderFront:, which can change the key
            // window; activation is requested only when the app is inactive or another of its
            // windows is key on a different screen.
            var applicationActive = objc_msgSend_ret_bool(application, Sel("isActive"));
            var crossesKeyScreen = PanelCrossesKeyWindowScreen(application, nsWindow);
            objc_msgSend(nsWindow, Sel("makeKeyAndOrderFront:"), nint.Zero);
            if (!applicationActive || crossesKeyScreen)
            {
                objc_msgSend_bool(application, Sel("activateIgnoringOtherApps:"), true);
            }

            return true;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist.Activation] panel window activation failed: {exception}");
            return false;
        }
    }

    /// <summary>
    /// 让面板加入所有系统 Space，并允许显示在全屏空间之上。
    /// </summary>
    public bool TryConfigurePanelWindowSpaces(nint nsWindow)
    {
        if (_disposed || nsWindow == nint.Zero)
        {
            return false;
        }

        try
        {
            // Example: current 0x80 gives (0x80 & ~0x80) | 0x1 | 0x100 = 0x101; a window already
            // at 0x101 is left alone and nothing is logged, so repeated calls change nothing.
            var current = objc_msgSend_ret_nint(nsWindow, Sel("collectionBehavior"));
            // 清除 FullScreenPrimary 位，加入 CanJoinAllSpaces 与 FullScreenAuxiliary
            var wanted = (current & ~NSWindowCollectionBehaviorFullScreenPrimary)
                         | NSWindowCollectionBehaviorCanJoinAllSpaces
                         | NSWindowCollectionBehaviorFullScreenAuxiliary;
            if (current != wanted)
            {
                objc_msgSend_nint(nsWindow, Sel("setCollectionBehavior:"), wanted);
                LogHelper.Quote.LogInfo($"[MiniAssist] 面板 collectionBehavior 0x{current:X} -> 0x{wanted:X}（加入所有 Space，支持跨屏菜单栏弹出）");
            }

            return true;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 配置面板 Space 行为失败: {exception}");
            return false;
        }
    }

    /// <summary>
    /// True only when another window is key and both windows report screens whose frames differ;
    /// screens are compared by frame, not by pointer. A missing screen, an unreadable frame or the
    /// panel itself being key gives false.
    /// </summary>
    private static bool PanelCrossesKeyWindowScreen(nint application, nint nsWindow)
    {
        var keyWindow = objc_msgSend(application, Sel("keyWindow"));
        if (keyWindow == nint.Zero || keyWindow == nsWindow)
        {
            return false;
        }

        var keyScreen = objc_msgSend(keyWindow, Sel("screen"));
        var panelScreen = objc_msgSend(nsWindow, Sel("screen"));
        return keyScreen != nint.Zero &&
               panelScreen != nint.Zero &&
               TryGetRect(keyScreen, Sel("frame"), out var keyFrame) &&
               TryGetRect(panelScreen, Sel("frame"), out var panelFrame) &&
               (keyFrame.Origin.X != panelFrame.Origin.X ||
                keyFrame.Origin.Y != panelFrame.Origin.Y ||
                keyFrame.Size.Width != panelFrame.Size.Width ||
                keyFrame.Size.Height != panelFrame.Size.Height);
    }

    #endregion

    /// <summary>
    /// Shows fixed text after the icon and spacer, in the default label color and the name font.
    /// Without the foreground key it falls back to setTitle:, which shows no icon and leaves the
    /// item length as it was.
    /// </summary>
    private void SetPlainTitle(string text)
    {
        if (!TryGetForegroundColorKey(out var foregroundKey))
        {
            objc_msgSend(_button, Sel("setTitle:"), NSString(text));
            return;
        }

        nint attributed = default;
        nint attrText = default;
        try
        {
            // TryGetFontKey only decides here whether a font is resolved; the key itself is
            // fetched again below.
            var font = TryGetFontKey(out _) ? ResolveRunFont(MenuBarTextStyle.Name) : nint.Zero;
            attributed = objc_msgSend(
                objc_msgSend(objc_getClass("NSMutableAttributedString"), Sel("alloc")),
                Sel("init"));
            AppendIconAndSpacer(attributed, font);

            var fontAttributes = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
            var placeholderText = ResolveDefaultTextColor(ResolveCapsulePalette(IsDarkAppearance()));
            if (placeholderText != nint.Zero)
            {
                objc_msgSend(fontAttributes, Sel("setObject:forKey:"), placeholderText, foregroundKey);
            }

            if (font != nint.Zero && TryGetFontKey(out var fontKey))
            {
                objc_msgSend(fontAttributes, Sel("setObject:forKey:"), font, fontKey);
            }

            attrText = objc_msgSend(
                objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                Sel("initWithString:attributes:"),
                NSString(text),
                fontAttributes);
            objc_msgSend(attributed, Sel("appendAttributedString:"), attrText);
            // Sized before the title is set, the same order as in UpdateTitle.
            UpdateStatusItemLength(attributed);
            objc_msgSend(_button, Sel("setAttributedTitle:"), attributed);
        }
        finally
        {
            // Both strings come from alloc/init and are owned, so both are released whatever
            // happened above.
            if (attrText != nint.Zero)
            {
                objc_msgSend(attrText, Sel("release"));
            }

            if (attributed != nint.Zero)
            {
                objc_msgSend(attributed, Sel("release"));
            }
        }
    }

    private void SubscribeAppearanceChanged()
    {
        try
        {
            // The distributed center delivers notifications posted by other processes, such as the
            // system theme change; the center is kept so Dispose removes the observer from it.
            _appearanceNotificationCenter = objc_msgSend(objc_getClass("NSDistributedNotificationCenter"), Sel("defaultCenter"));
            if (_appearanceNotificationCenter == nint.Zero || _target == nint.Zero)
            {
                return;
            }

            // A nil object argument subscribes to notifications of that name from any sender.
            objc_msgSend(
                _appearanceNotificationCenter,
                Sel("addObserver:selector:name:object:"),
                _target,
                Sel("handleAppearanceChanged:"),
                NSString(AppearanceChangedNotificationName),
                nint.Zero);
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 订阅菜单栏外观变化失败: {exception}");
        }
    }

    /// <summary>
    /// Reapplies everything that was computed from the appearance when it was built: the icon tint,
    /// the layer colors and the title colors. Uses the same UpdateTitle path with the saved runs;
    /// with no saved runs the placeholder is left as it is.
    /// </summary>
    private void RefreshAppearance()
    {
        if (_disposed || _button == nint.Zero)
        {
            return;
        }

        ApplyStatusIconTint();
        ConfigureMenuBarSurface();
        if (_lastRuns.Count > 0)
        {
            UpdateTitle(_lastRuns);
        }
    }

    private void ApplyStatusIconTint()
    {
        if (_button == nint.Zero)
        {
            return;
        }

        var setContentTintSel = Sel("setContentTintColor:");
        // contentTintColor is sent only when the button responds to it, so systems without that
        // property keep the default template coloring.
        if (!objc_msgSend_ret_bool_arg(_button, Sel("respondsToSelector:"), setContentTintSel))
        {
            return;
        }

        var labelColor = objc_msgSend(objc_getClass("NSColor"), Sel("labelColor"));
        if (labelColor != nint.Zero)
        {
            objc_msgSend(_button, setContentTintSel, labelColor);
        }
    }

    /// <summary>
    /// The first call marks the instance disposed and drops the click callback before any native
    /// release, so callbacks during teardown do nothing; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _onClick = null;

        try
        {
            if (_statusItem != nint.Zero)
            {
                var statusBar = objc_msgSend(objc_getClass("NSStatusBar"), Sel("systemStatusBar"));
                // Removed from the status bar before the release that balances Install's retain.
                objc_msgSend(statusBar, Sel("removeStatusItem:"), _statusItem);
                objc_msgSend(_statusItem, Sel("release"));
            }

            if (_appearanceNotificationCenter != nint.Zero && _target != nint.Zero)
            {
                // The observer is removed before the target is released so the center never
                // messages a freed object.
                objc_msgSend(_appearanceNotificationCenter, Sel("removeObserver:"), _target);
            }

            if (_target != nint.Zero)
            {
                objc_msgSend(_target, Sel("release"));
            }

            if (_iconImage != nint.Zero)
            {
                objc_msgSend(_iconImage, Sel("release"));
            }

            ReleaseBadgeAttachmentSegment();
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 菜单栏状态项释放失败: {exception}");
        }
        finally
        {
            // Fields are zeroed even if a release threw, so later calls see Zero and skip native
            // work.
            _statusItem = nint.Zero;
            _button = nint.Zero;
            _target = nint.Zero;
            _appearanceNotificationCenter = nint.Zero;
            _iconImage = nint.Zero;
            _badgeAttachmentSegment = nint.Zero;
            _hasBadgeAttachmentRun = false;
            if (ReferenceEquals(s_current, this))
            {
                s_current = null;
            }
        }
    }

    /// <summary>
    /// Exceptions from the callback are logged and stopped here, since they must not unwind through
    /// the UnmanagedCallersOnly entry point into native code.
    /// </summary>
    private void RaiseClick()
    {
        try
        {
            _onClick?.Invoke();
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 菜单栏点击回调异常: {exception}");
        }
    }

    #region 颜色

    /// <summary>
    /// Builds an sRGB NSColor and returns its CGColor; Zero when the NSColor could not be created.
    /// </summary>
    private static nint CreateCGColor(double r, double g, double b, double a)
    {
        var color = objc_msgSend_color(objc_getClass("NSColor"), Sel("colorWithSRGBRed:green:blue:alpha:"), r, g, b, a);
        if (color != nint.Zero)
        {
            return objc_msgSend(color, Sel("CGColor"));
        }

        return nint.Zero;
    }

    /// <summary>
    /// 菜单栏文本色策略：浅色外观下默认文字用深灰，深色外观下用白色，表面不附加背景。
    /// </summary>
    public static MenuBarCapsulePalette ResolveCapsulePalette(bool isDarkAppearance)
    {
        // Every component except the text color is 0 in both appearances; text is white in dark
        // mode and 34/255 ≈ 0.133 gray in light mode.
        return isDarkAppearance
            ? new MenuBarCapsulePalette(0, 0, 0, 0, 0, 0, 0, 0, textR: 1, textG: 1, textB: 1, textA: 1)
            : new MenuBarCapsulePalette(0, 0, 0, 0, 0, 0, 0, 0, textR: 34.0 / 255, textG: 34.0 / 255, textB: 34.0 / 255, textA: 1);
    }

    /// <summary>
    /// 菜单栏文本兜底颜色：系统 label 色，再回退到主题色。
    /// </summary>
    private static nint ResolveDefaultTextColor(MenuBarCapsulePalette palette)
    {
        // labelColor is preferred; the palette's fixed text color is built only when labelColor is
        // nil.
        var system = objc_msgSend(objc_getClass("NSColor"), Sel("labelColor"));
        if (system == nint.Zero)
        {
            return objc_msgSend_color(objc_getClass("NSColor"), Sel("colorWithSRGBRed:green:blue:alpha:"), palette.TextR, palette.TextG, palette.TextB, palette.TextA);
        }

        return system;
    }

    private static double MeasureAttributedWidth(nint attributed)
    {
        if (attributed == nint.Zero)
        {
            return 0;
        }

        return objc_msgSend_size_ret(attributed, Sel("size")).Width;
    }

    private void UpdateStatusItemLength(nint attributedTitle)
    {
        if (_statusItem == nint.Zero || attributedTitle == nint.Zero)
        {
            return;
        }

        // Width is the measured title capped at 268 points, plus BadgeHeight (12), rounded up.
        // Example: a 150.3-point title gives ceil(162.3) = 163; a 300-point title gives 268 + 12 =
        // 280.
        var contentWidth = System.Math.Min(MeasureAttributedWidth(attributedTitle), TitleContentMaxWidth);
        var width = System.Math.Ceiling(contentWidth + BadgeHeight);
        // setLength: returns nothing, hence the void overload.
        objc_msgSend_void_double(_statusItem, Sel("setLength:"), width);
    }

    // 单行标题的显式裁剪段落样式，全局只创建一次
    private static nint GetClippingParagraphStyle()
    {
        // If init returns nil the cache stays Zero and the next call tries again; once built, the
        // style is shared for the life of the process.
        if (s_clippingParagraphStyle == nint.Zero)
        {
            var alloc = objc_msgSend(objc_getClass("NSMutableParagraphStyle"), Sel("alloc"));
            var ps = objc_msgSend(alloc, Sel("init"));
            if (ps != nint.Zero)
            {
                objc_msgSend_nint(ps, Sel("setLineBreakMode:"), NSLineBreakByClipping);
            }

            s_clippingParagraphStyle = ps;
        }

        return s_clippingParagraphStyle;
    }

    /// <summary>
    /// 由 ascender 与 descender 计算给定字体的视觉中心，
    /// 用于将品牌图视觉中心锚定到文本视觉中心。
    /// </summary>
    private static double ResolveFontOpticalCenter(nint font)
    {
        // A Zero font gives 0, which puts attachment centers on the baseline and makes every
        // baseline offset 0.
        if (font == nint.Zero)
        {
            return 0;
        }

        var ascender = objc_msgSend_ret_double(font, Sel("ascender"));
        var descender = objc_msgSend_ret_double(font, Sel("descender"));
        // AppKit reports descender as a negative distance, so this is the midpoint between the
        // ascender top and the descender bottom, above the baseline. Example: ascender 12.4 and
        // descender -3.1 give 4.65.
        return (ascender + descender) / 2;
    }

    /// <summary>
    /// 合约名用系统字体，标识用粗体系统字体；行情段优先用金融中等体，缺失时回退到中等字重的系统字体。
    /// </summary>
    private static nint ResolveRunFont(MenuBarTextStyle style)
    {
        // Any style other than Name or Badge is treated as a quote run.
        var cls = objc_getClass("NSFont");
        if (style == MenuBarTextStyle.Name)
        {
            return objc_msgSend_double(cls, Sel("systemFontOfSize:"), NameFontSize);
        }

        if (style == MenuBarTextStyle.Badge)
        {
            return objc_msgSend_double(cls, Sel("boldSystemFontOfSize:"), BadgeFontSize);
        }

        var nativeMedium = objc_msgSend_object_double(
            cls,
            Sel("fontWithName:size:"),
            NSString(NativeFinancialMediumFontName),
            QuoteFontSize);
        if (nativeMedium == nint.Zero)
        {
            return objc_msgSend_double_double(
                cls,
                Sel("systemFontOfSize:weight:"),
                QuoteFontSize,
                NSFontWeightMedium);
        }

        return nativeMedium;
    }

    /// <summary>
    /// 优先读 NSUserDefaults（不依赖 Avalonia Dispatcher），回退到 NSApplication.effectiveAppearance，
    /// 读取异常时保守返回 true。
    /// </summary>
    private static bool IsDarkAppearance()
    {
        try
        {
            var defaults = objc_msgSend(objc_getClass("NSUserDefaults"), Sel("standardUserDefaults"));
            // The AppleInterfaceStyle default holds Dark only when dark mode is on and is absent
            // in light mode, so a missing value falls through to the application's effective
            // appearance name.
            var style = defaults == nint.Zero ? nint.Zero : objc_msgSend(defaults, Sel("stringForKey:"), NSString("AppleInterfaceStyle"));
            if (style != nint.Zero)
            {
                var utf8 = objc_msgSend(style, Sel("UTF8String"));
                var value = Marshal.PtrToStringUTF8(utf8) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Contains("Dark", System.StringComparison.OrdinalIgnoreCase);
                }
            }

            var application = objc_msgSend(objc_getClass("NSApplication"), Sel("sharedApplication"));
            var appearance = application == nint.Zero ? nint.Zero : objc_msgSend(application, Sel("effectiveAppearance"));
            var name = appearance == nint.Zero ? nint.Zero : objc_msgSend(appearance, Sel("name"));
            var nameText = name == nint.Zero ? nint.Zero : objc_msgSend(name, Sel("UTF8String"));
            var appearanceName = nameText == nint.Zero ? null : Marshal.PtrToStringUTF8(nameText);
            // An appearance name containing Dark counts as dark and anything unreadable counts as
            // light, while an exception returns true.
            return appearanceName?.Contains("Dark", System.StringComparison.OrdinalIgnoreCase) == true;
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 读取菜单栏外观失败: {exception}");
            return true;
        }
    }

    #endregion

    #region 原生回调

    /// <summary>
    /// Static cdecl entry points shaped like an Objective-C method implementation (self, _cmd, one
    /// object argument); self is ignored and the call goes to s_current, so only the current
    /// instance reacts.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void HandleClickNative(nint self, nint cmd, nint sender)
    {
        s_current?.RaiseClick();
    }

    /// <summary>
    /// A notification arriving after Dispose finds s_current null, or an instance whose
    /// RefreshAppearance returns at once.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void HandleAppearanceChangedNative(nint self, nint cmd, nint notification)
    {
        s_current?.RefreshAppearance();
    }

    #endregion

    #region Objective-C 互操作（全部 ASCII 标识符）

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(LibObjC, EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport(LibObjC, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(LibObjC, EntryPoint = "class_addMethod")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

    /// <summary>
    /// objc_msgSend is bound under several typed signatures; each must match the argument and
    /// return types of the selector it is used with, because the runtime passes registers through
    /// as they are.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1, nint arg2);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1, nint arg2, nint arg3, nint arg4);

    /// <summary>
    /// On arm64 an NSRect of four doubles comes back in floating-point registers from plain
    /// objc_msgSend; TryGetRect chooses between this and the stret form.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern NSRect objc_msgSend_rect(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern NSRect objc_msgSend_rect_arg(nint receiver, nint selector, NSRect arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_rect_arg(nint receiver, nint selector, NSRect arg1);

    /// <summary>
    /// NSSize, two doubles, is returned in registers on both x64 and arm64, so plain objc_msgSend
    /// serves without a stret variant.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern NSSize objc_msgSend_size_ret(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_attr_range(nint receiver, nint selector, nint arg1, nint arg2, NSRange arg3);

    /// <summary>
    /// On x64 a 32-byte NSRect return goes through a hidden result pointer, which
    /// objc_msgSend_stret fills; here that pointer is the out parameter.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern void objc_msgSend_stret(out NSRect result, nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern void objc_msgSend_stret_rect_arg(out NSRect result, nint receiver, nint selector, NSRect arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_point_arg(nint receiver, nint selector, NSPoint arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_size_arg(nint receiver, nint selector, NSSize arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_size_object(nint receiver, nint selector, NSSize arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_rect_double_double(nint receiver, nint selector, NSRect arg1, double arg2, double arg3);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_nint(nint receiver, nint selector, nint arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_ret_nint(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_ret_nint(nint receiver, nint selector, nint arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_double(nint receiver, nint selector, double arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_double(nint receiver, nint selector, double arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_double_double(nint receiver, nint selector, double arg1, double arg2);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_object_double(nint receiver, nint selector, nint arg1, double arg2);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern double objc_msgSend_ret_double(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_ret_bool(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_ret_bool_arg(nint receiver, nint selector, nint arg1);

    /// <summary>
    /// I1 marshals the bool as a single byte, matching Objective-C BOOL.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_bool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_color(nint receiver, nint selector, double red, double green, double blue, double alpha);

    /// <summary>
    /// Marshals the managed string as a NUL-terminated UTF-8 buffer for stringWithUTF8String:.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_utf8(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1);

    /// <summary>
    /// Called with RTLD_DEFAULT, passed as new nint(-2), to find AppKit's exported attribute-name
    /// globals in any loaded image.
    /// </summary>
    [DllImport(LibSystem, EntryPoint = "dlsym")]
    private static extern nint dlsym(nint handle, string symbol);

    /// <summary>
    /// sel_registerName returns the same selector for the same name, so calling it on each use only
    /// repeats a lookup.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static nint Sel(string name) => sel_registerName(name);

    /// <summary>
    /// Returns an NSString the caller does not own; it is passed straight into other messages.
    /// </summary>
    private static nint NSString(string value)
    {
        return objc_msgSend_utf8(objc_getClass("NSString"), Sel("stringWithUTF8String:"), value);
    }

    private static Rect ToAvaloniaRect(NSRect rect)
    {
        return new Rect(rect.Origin.X, rect.Origin.Y, rect.Size.Width, rect.Size.Height);
    }

    /// <summary>
    /// 读取返回 NSRect 的消息：x64 走 objc_msgSend_stret，arm64 走 objc_msgSend；其他架构不支持。
    /// </summary>
    private static bool TryGetRect(nint receiver, nint selector, out NSRect rect)
    {
        // Other architectures return false with a default rect, and every caller treats that as
        // failure.
        switch (RuntimeInformation.ProcessArchitecture)
        {
            case Architecture.X64:
                objc_msgSend_stret(out rect, receiver, selector);
                return true;
            case Architecture.Arm64:
                rect = objc_msgSend_rect(receiver, selector);
                return true;
            default:
                rect = default;
                return false;
        }
    }

    private static bool TryConvertRectToScreen(nint window, NSRect sourceRect, out NSRect screenRect)
    {
        // Uses the same architecture split as TryGetRect, because convertRectToScreen: also
        // returns an NSRect.
        switch (RuntimeInformation.ProcessArchitecture)
        {
            case Architecture.X64:
                objc_msgSend_stret_rect_arg(out screenRect, window, Sel("convertRectToScreen:"), sourceRect);
                return true;
            case Architecture.Arm64:
                screenRect = objc_msgSend_rect_arg(window, Sel("convertRectToScreen:"), sourceRect);
                return true;
            default:
                screenRect = default;
                return false;
        }
    }

    /// <summary>
    /// 获取 NSForegroundColorAttributeName 键；
    /// dlsym 结果在进程生命周期内不变，做成单次缓存省冗余调用。
    /// </summary>
    private static bool TryGetForegroundColorKey(out nint key)
    {
        if (s_foregroundColorKeyResolved)
        {
            key = s_foregroundColorKey;
            return key != nint.Zero;
        }

        // The flag is set before trying, so a failed or throwing lookup is cached as Zero and not
        // repeated.
        s_foregroundColorKeyResolved = true;
        try
        {
            // dlsym yields the address of the exported NSString pointer variable, so the key is
            // the pointer read from that address.
            var address = dlsym(new nint(-2), "NSForegroundColorAttributeName");
            s_foregroundColorKey = address == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(address);
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 解析 NSForegroundColorAttributeName 失败: {exception}");
            s_foregroundColorKey = nint.Zero;
        }

        key = s_foregroundColorKey;
        return key != nint.Zero;
    }

    /// <summary>
    /// 获取 NSBackgroundColorAttributeName 键；
    /// dlsym 结果在进程生命周期内不变，做成单次缓存省冗余调用。
    /// </summary>
    private static bool TryGetBackgroundColorKey(out nint key)
    {
        if (s_backgroundColorKeyResolved)
        {
            key = s_backgroundColorKey;
            return key != nint.Zero;
        }

        s_backgroundColorKeyResolved = true;
        try
        {
            var address = dlsym(new nint(-2), "NSBackgroundColorAttributeName");
            s_backgroundColorKey = address == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(address);
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 解析 NSBackgroundColorAttributeName 失败: {exception}");
            s_backgroundColorKey = nint.Zero;
        }

        key = s_backgroundColorKey;
        return key != nint.Zero;
    }

    /// <summary>
    /// 获取 NSFontAttributeName 键；
    /// dlsym 结果在进程生命周期内不变，做成单次缓存省冗余调用。
    /// </summary>
    private static bool TryGetFontKey(out nint key)
    {
        if (s_fontKeyResolved)
        {
            key = s_fontKey;
            return key != nint.Zero;
        }

        s_fontKeyResolved = true;
        try
        {
            var address = dlsym(new nint(-2), "NSFontAttributeName");
            s_fontKey = address == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(address);
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 解析 NSFontAttributeName 失败: {exception}");
            s_fontKey = nint.Zero;
        }

        key = s_fontKey;
        return key != nint.Zero;
    }

    /// <summary>
    /// 获取 NSParagraphStyleAttributeName 键；
    /// dlsym 结果在进程生命周期内不变，做成单次缓存省冗余调用。
    /// </summary>
    private static bool TryGetParagraphStyleKey(out nint key)
    {
        if (s_paragraphStyleKeyResolved)
        {
            key = s_paragraphStyleKey;
            return key != nint.Zero;
        }

        s_paragraphStyleKeyResolved = true;
        try
        {
            var address = dlsym(new nint(-2), "NSParagraphStyleAttributeName");
            s_paragraphStyleKey = address == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(address);
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 解析 NSParagraphStyleAttributeName 失败: {exception}");
            s_paragraphStyleKey = nint.Zero;
        }

        key = s_paragraphStyleKey;
        return key != nint.Zero;
    }

    /// <summary>
    /// 获取 NSBaselineOffsetAttributeName 键；
    /// dlsym 结果在进程生命周期内不变，做成单次缓存省冗余调用。
    /// </summary>
    private static bool TryGetBaselineOffsetKey(out nint key)
    {
        if (s_baselineOffsetKeyResolved)
        {
            key = s_baselineOffsetKey;
            return key != nint.Zero;
        }

        s_baselineOffsetKeyResolved = true;
        try
        {
            var address = dlsym(new nint(-2), "NSBaselineOffsetAttributeName");
            s_baselineOffsetKey = address == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(address);
        }
        catch (System.Exception exception)
        {
            LogHelper.Quote.LogError($"[MiniAssist] 解析 NSBaselineOffsetAttributeName 失败: {exception}");
            s_baselineOffsetKey = nint.Zero;
        }

        key = s_baselineOffsetKey;
        return key != nint.Zero;
    }

    #endregion

    /// <summary>
    /// Field order and sizes must match CGPoint, CGSize, CGRect and NSRange on 64-bit macOS, since
    /// these structs go to and from objc_msgSend by value; C# structs use sequential layout by
    /// default.
    /// </summary>
    private struct NSPoint
    {
        public double X;
        public double Y;

        public NSPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    private struct NSSize
    {
        public double Width;
        public double Height;

        public NSSize(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Origin then Size gives the four-double layout of CGRect: x, y, width, height.
    /// </summary>
    private struct NSRect
    {
        public NSPoint Origin;
        public NSSize Size;

        public NSRect(NSPoint origin, NSSize size)
        {
            Origin = origin;
            Size = size;
        }
    }

    /// <summary>
    /// Two nint fields mirror NSRange's location and length, both NSUInteger on 64-bit macOS.
    /// </summary>
    private struct NSRange
    {
        public nint Location;
        public nint Length;

        public NSRange(nint location, nint length)
        {
            Location = location;
            Length = length;
        }
    }
}
