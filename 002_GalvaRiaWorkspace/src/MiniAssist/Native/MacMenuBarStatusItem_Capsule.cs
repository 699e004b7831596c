/*
 * Puts a macOS menu-bar status item into the system status bar and drives it by sending
 * Objective-C messages through the declarations in the other partial. The item shows an inline
 * icon, quote text runs and an optional badge. TryCreate builds an instance and runs Install,
 * which creates the NSStatusItem, wires its button to a runtime-registered target class,
 * subscribes to theme changes and shows a fallback title. The last created instance is kept in a
 * static so the native callbacks can reach it. UpdateTitle turns caller-supplied runs into one
 * attributed string, shortens the first name run until it fits, and resizes the item to match.
 * Other public methods read the button's screen frame to place, activate and configure a panel
 * window. Attribute keys, the target class and the paragraph style are looked up lazily and cached
 * in statics for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using GalvaRia.Logging;

namespace GalvaRia.Workspace.MiniAssist.Native
{
    public sealed partial class MacMenuBarStatusItem : IDisposable
    {
        private const string LibObjC = "libobjc.A.dylib";
        private const string LibSystem = "libSystem.dylib";

        /// <summary>
        /// Width used only until the first title is measured; UpdateStatusItemLength replaces it on
        /// every title change.
        /// </summary>
        private const double InitialStatusItemWidth = 230;
        private const double MaxStatusItemWidth = 280;
        private const double CapsuleHorizontalPadding = 6;
        /// <summary>
        /// 280 - 12 = 268 points of title content. BuildFittedTitle shortens the name run past this
        /// width, and UpdateStatusItemLength adds the 12 back, so the item tops out at 280.
        /// </summary>
        private const double TitleContentMaxWidth = MaxStatusItemWidth - BadgeHeight;
        /// <summary>
        /// The icon is drawn as an 18×18 attachment whose centre is moved onto the name font's
        /// optical centre.
        /// </summary>
        private const double StatusIconSize = 18;

        // NSLineBreakMode：超出一行时裁剪（无省略号），配合设计稿的优先级截断。
        private const nint NSLineBreakByClipping = 2;
        /// <summary>
        /// Name runs use the system font at this size. Other non-badge runs use the quote size,
        /// first in the named financial font and otherwise in the system medium weight.
        /// </summary>
        private const double NameFontSize = 13;
        private const double QuoteFontSize = 13;
        private const double BadgeFontSize = 9;
        /// <summary>
        /// The badge is a 26×12 image with 2-point rounded corners. Its label is drawn in a 9-point
        /// bold system font.
        /// </summary>
        private const double BadgeWidth = 26;
        private const double BadgeHeight = 12;
        private const double BadgeCornerRadius = 2;

        /// <summary>
        /// ResolveRunFont requests this font by name and falls back to the system medium weight
        /// when fontWithName:size: returns nil.
        /// </summary>
        private const string NativeFinancialMediumFontName = "JALSAVANJinRongTi-Medium";

        // macOS system medium weight, used when the native financial font is unavailable.
        private const double NSFontWeightMedium = 0.23;

        /// <summary>
        /// Name of the NSObject subclass built by EnsureTargetClass. A class already registered
        /// under this name is reused instead of being created again.
        /// </summary>
        private const string TargetClassName = "GalvaRiaMiniAssistStatusTarget";
        /// <summary>
        /// Distributed notification observed in SubscribeAppearanceChanged; it leads to
        /// RefreshAppearance.
        /// </summary>
        private const string AppearanceChangedNotificationName = "AppleInterfaceThemeChangedNotification";

        /// <summary>
        /// Bit flags combined in TryConfigurePanelWindowSpaces to build the panel window's
        /// collectionBehavior.
        /// </summary>
        private const nint NSWindowCollectionBehaviorCanJoinAllSpaces = 1;
        private const nint NSWindowCollectionBehaviorFullScreenAuxiliary = 256;
        private const nint NSWindowCollectionBehaviorFullScreenPrimary = 128;

        /// <summary>
        /// The instance that the static native callbacks forward to. TryCreate sets it only after
        /// Install succeeds. Dispose clears it only if it still points at the disposing instance.
        /// </summary>
        private static MacMenuBarStatusItem? s_current;
        /// <summary>
        /// Cached runtime class, so the lookup or registration happens only once.
        /// </summary>
        private static nint s_targetClass;
        /// <summary>
        /// One clipping paragraph style shared by every title. It is created on first use and kept
        /// for the whole process.
        /// </summary>
        private static nint s_clippingParagraphStyle;
        /// <summary>
        /// Each key/flag pair caches one AppKit attribute-name constant. The flag records that a
        /// lookup was attempted, so a lookup that failed and left zero is not repeated.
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
        /// Retained in Install and released in Dispose.
        /// </summary>
        private nint _statusItem;
        /// <summary>
        /// The status item's button, read from _statusItem and never retained or released here.
        /// </summary>
        private nint _button;
        /// <summary>
        /// Instance of the registered target class, created with +new. It is the button's action
        /// target and the notification observer, and Dispose releases it.
        /// </summary>
        private nint _target;
        private nint _appearanceNotificationCenter;
        /// <summary>
        /// Owned image loaded in ConfigureStatusIcon; every title build embeds it as an attachment,
        /// and Dispose releases it.
        /// </summary>
        private nint _iconImage;
        // 夜盘红色标识的单一附件分段。AppKit 每个 NSTextAttachment 只会被渲染一次；
        // 重复实例会在菜单条上叠出俩圆，所以一条胜出期间只缓存并复用同一个实例。
        private nint _badgeAttachmentSegment;
        /// <summary>
        /// Cache key for _badgeAttachmentSegment: the run it was drawn for and the optical centre
        /// it was positioned at.
        /// </summary>
        private MenuBarTextRun _badgeAttachmentRun;
        private double _badgeAttachmentOpticalCenter;
        private bool _hasBadgeAttachmentRun;
        /// <summary>
        /// Click callback; Dispose sets it to null, so a late native click does nothing.
        /// </summary>
        private Action? _onClick;
        private bool _disposed;
        /// <summary>
        /// Private copy of the last non-empty runs, replayed by RefreshAppearance. It is reset to
        /// empty whenever the fallback title is shown.
        /// </summary>
        private IReadOnlyList<MenuBarTextRun> _lastRuns = Array.Empty<MenuBarTextRun>();
        private readonly MiniAssistConfiguration _configuration;

        private MacMenuBarStatusItem(MiniAssistConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns null, after logging, when any native step of Install throws; the log message
        /// says the caller falls back to a floating window.
        /// </summary>
        public static MacMenuBarStatusItem? TryCreate(Action onClick, MiniAssistConfiguration configuration)
        {
            try
            {
                var item = new MacMenuBarStatusItem(configuration) { _onClick = onClick };
                item.Install();
                // Set only after Install succeeds, so a failed install never becomes the target of
                // native callbacks.
                s_current = item;
                return item;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏状态项创建失败，回退悬浮窗: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Order matters here. The target must exist before the action and the notification
        /// observer are wired to it, and the icon must be loaded before SetPlainTitle builds the
        /// first title around it.
        /// </summary>
        private void Install()
        {
            var statusBar = objc_msgSend(objc_getClass("NSStatusBar"), Sel("systemStatusBar"));
            // The explicit retain below is balanced by the release in Dispose.
            _statusItem = objc_msgSend_double(statusBar, Sel("statusItemWithLength:"), InitialStatusItemWidth);
            objc_msgSend(_statusItem, Sel("retain"));

            _button = objc_msgSend(_statusItem, Sel("button"));
            // +new returns an owned instance of the class registered by EnsureTargetClass; the
            // handleClick: action routes to HandleClickNative.
            _target = objc_msgSend(EnsureTargetClass(), Sel("new"));
            objc_msgSend(_button, Sel("setTarget:"), _target);
            objc_msgSend(_button, Sel("setAction:"), Sel("handleClick:"));
            var cell = objc_msgSend(_button, Sel("cell"));
            // The cell can be nil. When it exists, single-line mode plus clipping keep a long
            // title from wrapping inside the button.
            if (cell != IntPtr.Zero)
            {
                objc_msgSend_bool(cell, Sel("setUsesSingleLineMode:"), true);
                objc_msgSend_nint(cell, Sel("setLineBreakMode:"), NSLineBreakByClipping);
            }

            ConfigureStatusIcon();
            SubscribeAppearanceChanged();
            ConfigureMenuBarSurface();
            SetPlainTitle(_configuration.MenuBarFallbackTitle);
        }

        /// <summary>
        /// A missing file or an image that fails to load leaves _iconImage at zero. Titles are then
        /// built without an icon, but the two-space spacer is still added.
        /// </summary>
        private void ConfigureStatusIcon()
        {
            var iconPath = _configuration.GetMenuBarIconPath();
            if (!System.IO.File.Exists(iconPath))
            {
                return;
            }

            try
            {
                var image = objc_msgSend(objc_getClass("NSImage"), Sel("alloc"));
                // alloc/initWithContentsOfFile: returns an owned image, or nil when the file
                // cannot be decoded.
                image = objc_msgSend(image, Sel("initWithContentsOfFile:"), NSString(iconPath));
                if (image == IntPtr.Zero)
                {
                    return;
                }

                // Marking the image as a template lets the button's content tint set in
                // ApplyStatusIconTint recolour it.
                objc_msgSend_bool(image, Sel("setTemplate:"), true);
                objc_msgSend_size_arg(image, Sel("setSize:"), new NSSize(StatusIconSize, StatusIconSize));
                ApplyStatusIconTint();
                // Stored only after every step succeeded; Dispose releases it.
                _iconImage = image;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏品牌图配置失败: {ex}");
            }
        }

        /// <summary>
        /// Returns an attachment string that the caller does not own, or zero when there is no icon
        /// or a step fails.
        /// </summary>
        private nint BuildIconAttachmentSegment(nint referenceFont)
        {
            if (_iconImage == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            // 图标是 NSTextAttachment。为让图标行与“沪深300”同度量，先用 referenceFont
            // 的实测 ascender/descender 求光学中心，再把 18pt 图标的几何中心对到该中心线。
            // 附件自身 baseline 位于 bounds.y，bounds.y = opticalCenter - iconHeight/2。
            // 附件若不显式设置 bounds，AppKit 会按下划线附近的默认基线摆放，导致图标坐在文字下方。
            nint attachment = IntPtr.Zero;
            try
            {
                attachment = objc_msgSend(objc_getClass("NSTextAttachment"), Sel("alloc"));
                attachment = objc_msgSend(attachment, Sel("init"));
                if (attachment == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }

                objc_msgSend(attachment, Sel("setImage:"), _iconImage);
                double opticalCenter = ResolveFontOpticalCenter(referenceFont);
                // For example, with an ascender of 12 and a descender of -3 the optical centre is
                // 4.5, so the icon's bounds start at 4.5 - 9 = -4.5 and its middle sits on that
                // centre line. With no reference font the centre is 0 and the icon starts at -9.
                double iconBaselineY = opticalCenter - StatusIconSize / 2;
                objc_msgSend_void_rect_arg(attachment,
                    Sel("setBounds:"),
                    new NSRect(new NSPoint(0, iconBaselineY), new NSSize(StatusIconSize, StatusIconSize)));

                return objc_msgSend(objc_getClass("NSAttributedString"),
                    Sel("attributedStringWithAttachment:"),
                    attachment);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 构建菜单栏内嵌品牌图分段失败: {ex}");
                return IntPtr.Zero;
            }
            finally
            {
                // 只释放本方法创建的附件对象；返回的是 attributedString，由拼接后的
                // attributed title 持有并这里不再额外保留。
                if (attachment != IntPtr.Zero)
                {
                    objc_msgSend(attachment, Sel("release"));
                }
            }
        }

        /// <summary>
        /// Appends the icon (when there is one) and then always two spaces. The spaces are set in
        /// the reference font when both the font and the font key exist, so the gap's width and
        /// line height follow the name text.
        /// </summary>
        private void AppendIconAndSpacer(nint mutable, nint referenceFont)
        {
            var iconSegment = BuildIconAttachmentSegment(referenceFont);
            if (iconSegment != IntPtr.Zero)
            {
                objc_msgSend(mutable, Sel("appendAttributedString:"), iconSegment);
            }

            nint attrs = IntPtr.Zero;
            nint space = IntPtr.Zero;
            try
            {
                if (referenceFont != IntPtr.Zero && TryGetFontKey(out var fontKey))
                {
                    attrs = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
                    objc_msgSend(attrs, Sel("setObject:forKey:"), referenceFont, fontKey);
                    // Either branch returns an owned string from alloc/init, released in the
                    // finally block. The attributes dictionary is a convenience object and is not
                    // released.
                    space = objc_msgSend(objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                        Sel("initWithString:attributes:"), NSString("  "), attrs);
                }
                else
                {
                    space = objc_msgSend(objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                        Sel("initWithString:"), NSString("  "));
                }

                if (space != IntPtr.Zero)
                {
                    objc_msgSend(mutable, Sel("appendAttributedString:"), space);
                }
            }
            finally
            {
                if (space != IntPtr.Zero)
                {
                    objc_msgSend(space, Sel("release"));
                }
            }
        }

        // 菜单栏标题不再铺系统胶囊，而是透出 macOS 原生背景。
        private void ConfigureMenuBarSurface()
        {
            try
            {
                // Making the button layer-backed is what gives it the layer styled below.
                objc_msgSend_bool(_button, Sel("setWantsLayer:"), true);
                var layer = objc_msgSend(_button, Sel("layer"));
                if (layer == IntPtr.Zero)
                {
                    return;
                }

                objc_msgSend_double(layer, Sel("setCornerRadius:"), 0);
                objc_msgSend_bool(layer, Sel("setMasksToBounds:"), false);

                // ResolveCapsulePalette passes zeros for every fill and border component, so both
                // colours are fully transparent. Re-running this on appearance change keeps the
                // layer consistent.
                var palette = ResolveCapsulePalette(IsDarkAppearance());
                // The CGColor comes from a convenience NSColor and is neither retained nor
                // released here.
                var fill = CreateCGColor(palette.FillR, palette.FillG, palette.FillB, palette.FillA);
                if (fill != IntPtr.Zero)
                {
                    objc_msgSend(layer, Sel("setBackgroundColor:"), fill);
                }
                objc_msgSend_double(layer, Sel("setBorderWidth:"), 0);
                var border = CreateCGColor(palette.BorderR, palette.BorderG, palette.BorderB, palette.BorderA);
                if (border != IntPtr.Zero)
                {
                    objc_msgSend(layer, Sel("setBorderColor:"), border);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏透明表面配置失败: {ex}");
            }
        }

        /// <summary>
        /// 由调用方提供名称/行情的文本分段；
        /// 此处只负责把单行 NSAttributedString 写入 NSStatusBarButton。
        /// </summary>
        public void UpdateTitle(IReadOnlyList<MenuBarTextRun> runs)
        {
            // Does nothing after Dispose. An empty list clears _lastRuns, so RefreshAppearance
            // will not replay old runs, and shows the fallback title. SetPlainTitle is called
            // outside the try block, so its exceptions reach the caller.
            if (_disposed || _button == IntPtr.Zero)
            {
                return;
            }

            if (runs.Count == 0)
            {
                _lastRuns = Array.Empty<MenuBarTextRun>();
                SetPlainTitle(_configuration.MenuBarFallbackTitle);
                return;
            }

            nint attributed = IntPtr.Zero;
            try
            {
                // Copied before building, so RefreshAppearance can pass _lastRuns back in and
                // later changes to the caller's list do not alter what gets replayed.
                _lastRuns = new List<MenuBarTextRun>(runs);
                attributed = BuildFittedTitle(runs);
                if (attributed != IntPtr.Zero)
                {
                    // The item length is set before the title, from the same measured string.
                    UpdateStatusItemLength(attributed);
                    objc_msgSend(_button, Sel("setAttributedTitle:"), attributed);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏文本更新失败: {ex}");
            }
            finally
            {
                if (attributed != IntPtr.Zero)
                {
                    // BuildFittedTitle hands back an owned string. The button keeps what it needs,
                    // so this reference is dropped either way.
                    objc_msgSend(attributed, Sel("release"));
                }
            }
        }

        /// <summary>
        /// Returns an owned string or zero. Only the first run styled as Name is shortened; all
        /// other runs stay whole, so the result can still be wider than the limit, and the item
        /// width cap and clipping then hide the overflow.
        /// </summary>
        private nint BuildFittedTitle(IReadOnlyList<MenuBarTextRun> runs)
        {
            var attributed = BuildTitleAttributedString(runs);

            int fittableRunIndex = -1;
            for (int i = 0; i < runs.Count; i++)
            {
                if (runs[i].Style == MenuBarTextStyle.Name) { fittableRunIndex = i; break; }
            }
            if (fittableRunIndex < 0)
            {
                return attributed;
            }

            var fittableText = runs[fittableRunIndex].Text;
            // Each pass strips trailing ellipses, drops one more character and appends "…". For
            // example, "ABCDE" becomes "ABCD…", then "ABC…", "AB…" and "A…", where the trimmed
            // length is 1 and the loop stops. A build failure, or a fit within 268 points, also
            // ends the loop.
            while (attributed != IntPtr.Zero &&
                   MeasureAttributedWidth(attributed) > TitleContentMaxWidth &&
                   fittableText.TrimEnd('…').Length > 1)
            {
                var trimmed = fittableText.TrimEnd('…');
                fittableText = trimmed.Substring(0, trimmed.Length - 1) + "…";
                // Every candidate is rebuilt from the original runs with only the name run
                // swapped, so the previous string is released first to avoid keeping one per pass.
                objc_msgSend(attributed, Sel("release"));
                var patched = new List<MenuBarTextRun>(runs);
                var candidate = runs[fittableRunIndex];
                patched[fittableRunIndex] = new MenuBarTextRun(
                    fittableText,
                    candidate.HasColor, candidate.R, candidate.G, candidate.B,
                    candidate.HasBackground, candidate.BackgroundR, candidate.BackgroundG, candidate.BackgroundB, candidate.BackgroundA,
                    candidate.Style);
                attributed = BuildTitleAttributedString(patched);
            }
            return attributed;
        }

        /// <summary>
        /// Returns an owned NSMutableAttributedString (alloc/init), or zero after logging on
        /// failure. The icon and spacer come first, then one segment per run, then the clipping
        /// paragraph style over the whole string.
        /// </summary>
        private nint BuildTitleAttributedString(IReadOnlyList<MenuBarTextRun> runs)
        {
            nint mutable = IntPtr.Zero;
            try
            {
                var palette = ResolveCapsulePalette(IsDarkAppearance());
                var hasForegroundKey = TryGetForegroundColorKey(out var foregroundKey);
                var foreground = hasForegroundKey ? foregroundKey : IntPtr.Zero;
                var hasBackgroundKey = TryGetBackgroundColorKey(out var backgroundKey);
                var background = hasBackgroundKey ? backgroundKey : IntPtr.Zero;
                var hasFontKey = TryGetFontKey(out var fontKey);
                var fontKeyForRuns = hasFontKey ? fontKey : IntPtr.Zero;
                var hasBaselineOffsetKey = TryGetBaselineOffsetKey(out var baselineOffsetKey);
                var baselineOffsetForRuns = hasBaselineOffsetKey ? baselineOffsetKey : IntPtr.Zero;

                // The name font is resolved only when the font key exists. Its optical centre (0
                // without a font) is the line every other run is aligned to.
                var nameFont = fontKeyForRuns == IntPtr.Zero
                    ? IntPtr.Zero
                    : ResolveRunFont(MenuBarTextStyle.Name);
                var alignmentCenter = ResolveFontOpticalCenter(nameFont);

                mutable = objc_msgSend(objc_msgSend(objc_getClass("NSMutableAttributedString"), Sel("alloc")),
                    Sel("init"));

                AppendIconAndSpacer(mutable, nameFont);

                foreach (var run in runs)
                {
                    if (run.Style == MenuBarTextStyle.Badge)
                    {
                        // Badge runs become the cached image attachment. That segment belongs to
                        // the cache and is not released here. If it cannot be built, the run falls
                        // through and is added as ordinary text.
                        var badge = BuildBadgeAttachmentSegment(run, nameFont);
                        if (badge != IntPtr.Zero)
                        {
                            objc_msgSend(mutable, Sel("appendAttributedString:"), badge);
                            continue;
                        }
                    }

                    var ns = NSString(run.Text);
                    nint attributedSegment = IntPtr.Zero;
                    try
                    {
                        // Without the foreground key no colour is set at all. A run's own colour
                        // is used at full opacity, and runs without one get the default text
                        // colour.
                        var hasForeground = foreground != IntPtr.Zero;
                        // A background colour is applied only to runs that ask for one, using
                        // their own alpha.
                        var hasBackground = run.HasBackground && background != IntPtr.Zero;
                        var runFont = fontKeyForRuns == IntPtr.Zero
                            ? IntPtr.Zero
                            : ResolveRunFont(run.Style);
                        var hasFont = runFont != IntPtr.Zero;
                        if (hasForeground || hasBackground || hasFont)
                        {
                            var attrs = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
                            if (hasForeground)
                            {
                                var color = run.HasColor
                                    ? objc_msgSend_color(objc_getClass("NSColor"),
                                        Sel("colorWithSRGBRed:green:blue:alpha:"),
                                        run.R,
                                        run.G,
                                        run.B,
                                        1)
                                    : ResolveDefaultTextColor(palette);
                                if (color != IntPtr.Zero)
                                {
                                    objc_msgSend(attrs, Sel("setObject:forKey:"), color, foreground);
                                }
                            }

                            if (hasBackground)
                            {
                                var fill = objc_msgSend_color(objc_getClass("NSColor"),
                                    Sel("colorWithSRGBRed:green:blue:alpha:"),
                                    run.BackgroundR,
                                    run.BackgroundG,
                                    run.BackgroundB,
                                    run.BackgroundA);
                                objc_msgSend(attrs, Sel("setObject:forKey:"), fill, background);
                            }

                            if (hasFont)
                            {
                                objc_msgSend(attrs, Sel("setObject:forKey:"), runFont, fontKeyForRuns);
                                // Name runs define the alignment line, so only other styles are
                                // shifted. For example, a name centre of 4.5 and a run centre of
                                // 4.0 give an offset of +0.5, which raises the run. Differences of
                                // 0.01 or less are ignored.
                                if (baselineOffsetForRuns != IntPtr.Zero && run.Style != MenuBarTextStyle.Name)
                                {
                                    var runCenter = ResolveFontOpticalCenter(runFont);
                                    var baselineDelta = alignmentCenter - runCenter;
                                    if (Math.Abs(baselineDelta) > 0.01)
                                    {
                                        var offsetNumber = objc_msgSend_double(objc_getClass("NSNumber"),
                                            Sel("numberWithDouble:"),
                                            baselineDelta);
                                        if (offsetNumber != IntPtr.Zero)
                                        {
                                            objc_msgSend(attrs,
                                                Sel("setObject:forKey:"),
                                                offsetNumber,
                                                baselineOffsetForRuns);
                                        }
                                    }
                                }
                            }

                            // Segments get attributes only when at least one attribute applies;
                            // otherwise they are plain strings. Either way they are owned, so the
                            // finally block releases them after appending.
                            attributedSegment = objc_msgSend(objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                                Sel("initWithString:attributes:"),
                                ns,
                                attrs);
                        }
                        else
                        {
                            attributedSegment = objc_msgSend(objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                                Sel("initWithString:"),
                                ns);
                        }

                        if (attributedSegment != IntPtr.Zero)
                        {
                            objc_msgSend(mutable, Sel("appendAttributedString:"), attributedSegment);
                        }
                    }
                    finally
                    {
                        if (attributedSegment != IntPtr.Zero)
                        {
                            objc_msgSend(attributedSegment, Sel("release"));
                        }
                    }
                }

                // Applied after all appends so the range covers the full final length.
                ApplySingleLineParagraphStyle(mutable);

                return mutable;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏标题构建失败: {ex}");
                // The partial string is released so a failed build leaks nothing; callers treat
                // zero as "keep the current title".
                if (mutable != IntPtr.Zero)
                {
                    objc_msgSend(mutable, Sel("release"));
                }

                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns the cached segment when the run compares equal and the optical centre moved by
        /// at most 0.01. Otherwise it drops the cache and draws a new badge image. The returned
        /// pointer stays owned by the cache, until the next rebuild or Dispose, and callers must
        /// not release it.
        /// </summary>
        private nint BuildBadgeAttachmentSegment(MenuBarTextRun run, nint referenceFont)
        {
            var opticalCenter = ResolveFontOpticalCenter(referenceFont);
            if (_badgeAttachmentSegment != IntPtr.Zero
                && _hasBadgeAttachmentRun
                && _badgeAttachmentRun == run
                && Math.Abs(_badgeAttachmentOpticalCenter - opticalCenter) <= 0.01)
            {
                return _badgeAttachmentSegment;
            }

            ReleaseBadgeAttachmentSegment();

            nint image = IntPtr.Zero;
            nint attachment = IntPtr.Zero;
            nint label = IntPtr.Zero;
            var locked = false;
            try
            {
                var size = new NSSize(BadgeWidth, BadgeHeight);
                image = objc_msgSend(objc_getClass("NSImage"), Sel("alloc"));
                // initWithSize: returns an owned image; it is released in finally because the
                // attachment holds its own reference.
                image = objc_msgSend_size_object(image, Sel("initWithSize:"), size);
                if (image == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }

                // Drawing commands below go into the image until unlockFocus. The locked flag lets
                // the finally block close the focus if drawing throws.
                objc_msgSend(image, Sel("lockFocus"));
                locked = true;

                var fill = objc_msgSend_color(objc_getClass("NSColor"),
                    Sel("colorWithSRGBRed:green:blue:alpha:"),
                    run.BackgroundR,
                    run.BackgroundG,
                    run.BackgroundB,
                    run.BackgroundA);
                objc_msgSend(fill, Sel("setFill"));
                var path = objc_msgSend_rect_double_double(objc_getClass("NSBezierPath"),
                    Sel("bezierPathWithRoundedRect:xRadius:yRadius:"),
                    new NSRect(new NSPoint(0, 0), size),
                    BadgeCornerRadius,
                    BadgeCornerRadius);
                objc_msgSend(path, Sel("fill"));

                var attrs = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
                if (TryGetForegroundColorKey(out var foregroundKey))
                {
                    // The label uses the run's colour, or black when the run has none.
                    var text = objc_msgSend_color(objc_getClass("NSColor"),
                        Sel("colorWithSRGBRed:green:blue:alpha:"),
                        run.HasColor ? run.R : 0,
                        run.HasColor ? run.G : 0,
                        run.HasColor ? run.B : 0,
                        1);
                    objc_msgSend(attrs, Sel("setObject:forKey:"), text, foregroundKey);
                }
                if (TryGetFontKey(out var fontKey))
                {
                    var labelFont = ResolveRunFont(MenuBarTextStyle.Badge);
                    if (labelFont != IntPtr.Zero)
                    {
                        objc_msgSend(attrs, Sel("setObject:forKey:"), labelFont, fontKey);
                    }
                }
                label = objc_msgSend(objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                    Sel("initWithString:attributes:"),
                    NSString(run.Text),
                    attrs);
                if (label == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                var labelSize = objc_msgSend_size_ret(label, Sel("size"));
                // The label is centred, and the origin is clamped at 0 so an oversized label
                // starts at the corner. For example, a 20×11 label is drawn at (3, 0.5).
                objc_msgSend_point_arg(label,
                    Sel("drawAtPoint:"),
                    new NSPoint(Math.Max(0, (BadgeWidth - labelSize.Width) / 2), Math.Max(0, (BadgeHeight - labelSize.Height) / 2)));
                objc_msgSend(image, Sel("unlockFocus"));
                locked = false;

                attachment = objc_msgSend(objc_getClass("NSTextAttachment"), Sel("alloc"));
                attachment = objc_msgSend(attachment, Sel("init"));
                if (attachment == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                objc_msgSend(attachment, Sel("setImage:"), image);
                // The badge's vertical centre lands on the name font's optical centre: y = centre
                // - 6.
                var y = opticalCenter - BadgeHeight / 2;
                objc_msgSend_void_rect_arg(attachment,
                    Sel("setBounds:"),
                    new NSRect(new NSPoint(0, y), size));

                var segment = objc_msgSend(objc_getClass("NSAttributedString"), Sel("attributedStringWithAttachment:"), attachment);
                if (segment == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                // attributedStringWithAttachment: gives a non-owned string, so it is retained to
                // survive as the cache; ReleaseBadgeAttachmentSegment balances it.
                objc_msgSend(segment, Sel("retain"));
                _badgeAttachmentSegment = segment;
                _badgeAttachmentRun = run;
                _badgeAttachmentOpticalCenter = opticalCenter;
                _hasBadgeAttachmentRun = true;
                return segment;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 构建菜单栏夜盘标识附件失败: {ex}");
                return IntPtr.Zero;
            }
            finally
            {
                if (locked && image != IntPtr.Zero)
                {
                    objc_msgSend(image, Sel("unlockFocus"));
                }
                if (label != IntPtr.Zero)
                {
                    objc_msgSend(label, Sel("release"));
                }
                if (attachment != IntPtr.Zero)
                {
                    objc_msgSend(attachment, Sel("release"));
                }
                if (image != IntPtr.Zero)
                {
                    objc_msgSend(image, Sel("release"));
                }
            }
        }

        /// <summary>
        /// Also resets the cache key, so the next badge run always draws a fresh image.
        /// </summary>
        private void ReleaseBadgeAttachmentSegment()
        {
            if (_badgeAttachmentSegment != IntPtr.Zero)
            {
                objc_msgSend(_badgeAttachmentSegment, Sel("release"));
            }
            _badgeAttachmentSegment = IntPtr.Zero;
            _badgeAttachmentRun = default;
            _badgeAttachmentOpticalCenter = 0;
            _hasBadgeAttachmentRun = false;
        }

        /// <summary>
        /// Skipped when the string, the paragraph-style key or the style is missing, or when the
        /// string is empty. Otherwise the shared clipping style covers every character.
        /// </summary>
        private static void ApplySingleLineParagraphStyle(nint mutable)
        {
            if (mutable == IntPtr.Zero || !TryGetParagraphStyleKey(out var paragraphStyleKey))
            {
                return;
            }

            var paragraphStyle = GetClippingParagraphStyle();
            var length = objc_msgSend(mutable, Sel("length"));
            if (paragraphStyle == IntPtr.Zero || length <= 0)
            {
                return;
            }

            objc_msgSend_attr_range(mutable,
                Sel("addAttribute:value:range:"),
                paragraphStyleKey,
                paragraphStyle,
                new NSRange(0, length));
        }

        /// <summary>
        /// Fills the anchor with the button's screen x and width, the horizontal centre as a 0–1
        /// fraction of the screen frame, and the screen's index. Returns false after Dispose, or
        /// when the button has no window or no width.
        /// </summary>
        public bool TryGetScreenAnchor(out MiniAssistMenuBarAnchor anchor)
        {
            anchor = default;

            if (_disposed || _button == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var window = objc_msgSend(_button, Sel("window"));
                if (window == IntPtr.Zero)
                {
                    return false;
                }

                var buttonFrame = GetRect(_button, Sel("frame"));
                if (buttonFrame.Size.Width <= 0)
                {
                    return false;
                }

                var screenRect = ConvertRectToScreen(window, buttonFrame);
                if (screenRect.Size.Width <= 0)
                {
                    return false;
                }

                // 推算 capsule 水平中点在所在屏幕宽度上的比例；失败则退化到正中。
                var normalizedCenterX = 0.5;
                var screen = objc_msgSend(window, Sel("screen"));
                if (screen != IntPtr.Zero)
                {
                    var vf = GetRect(screen, Sel("frame"));
                    if (vf.Size.Width > 0)
                    {
                        // For example, a screen at x 0 with width 1440 and an item at x 1000 with
                        // width 200 give a centre of 1100 and a fraction of about 0.764. The
                        // fraction is clamped to 0–1.
                        var centerX = screenRect.Origin.X + screenRect.Size.Width / 2;
                        normalizedCenterX = Math.Clamp((centerX - vf.Origin.X) / vf.Size.Width, 0, 1);
                    }
                }

                var screenIndex = ResolveScreenIndex(screen);

                anchor = new MiniAssistMenuBarAnchor(
                    screenRect.Origin.X,
                    screenRect.Size.Width,
                    normalizedCenterX,
                    screenIndex);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 读取菜单栏胶囊位置失败: {ex}");
                return false;
            }
        }

        /// <summary>
        /// 菜单栏所在 NSScreen 在 NSScreen.screens 中的下标；取不到时返回 -1。
        /// </summary>
        private static int ResolveScreenIndex(nint screen)
        {
            if (screen == IntPtr.Zero)
            {
                return -1;
            }

            try
            {
                var screensArray = objc_msgSend(objc_getClass("NSScreen"), Sel("screens"));
                if (screensArray == IntPtr.Zero)
                {
                    return -1;
                }

                var index = objc_msgSend_ret_nint(screensArray, Sel("indexOfObject:"), screen);
                var count = objc_msgSend_ret_nint(screensArray, Sel("count"));
                return (index < 0 || index >= count) ? -1 : (int)index;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 解析菜单栏胶囊所在屏幕下标失败: {ex}");
                return -1;
            }
        }

        /// <summary>
        /// 把面板放到菜单栏 pill 正下方，并限制在所在屏幕的可见区域内。
        /// </summary>
        public bool TryPositionWindowBelowStatusItem(nint nsWindow, double panelWidth, double panelHeight, double margin)
        {
            if (_disposed || _button == IntPtr.Zero || nsWindow == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var window = objc_msgSend(_button, Sel("window"));
                if (window == IntPtr.Zero)
                {
                    return false;
                }

                var buttonFrame = GetRect(_button, Sel("frame"));
                var screenRect = ConvertRectToScreen(window, buttonFrame);
                var screen = objc_msgSend(window, Sel("screen"));
                System.Nullable<Rect> visible = null;
                if (screen != IntPtr.Zero)
                {
                    var vf = GetRect(screen, Sel("visibleFrame"));
                    if (vf.Size.Width > 0 && vf.Size.Height > 0)
                    {
                        visible = ToAvaloniaRect(vf);
                    }
                }

                var framePoint = MiniAssistPanelPlacement.ResolveMacMenuBarPanelOrigin(
                    visible,
                    ToAvaloniaRect(screenRect),
                    panelWidth,
                    panelHeight,
                    margin);

                objc_msgSend_point_arg(nsWindow, Sel("setFrameOrigin:"), new NSPoint(framePoint.X, framePoint.Y));
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 按菜单栏所在屏幕定位面板失败: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns false after Dispose, for a null window, or when the shared application is
        /// missing. Exceptions are logged and reported as false.
        /// </summary>
        public bool TryActivateWindowForUserClick(nint nsWindow)
        {
            if (_disposed || nsWindow == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var application = objc_msgSend(objc_getClass("NSApplication"), Sel("sharedApplication"));
                if (application == IntPtr.Zero)
                {
                    LogHelper.Quote.LogWarn("[MiniAssist.Activation] NSApplication unavailable while activating panel window.");
                    return false;
                }

                // 点击面板必须先转成前台 key window，否则首击只用于激活 GalvaRia，
                // 随后的 mouse-down 才会进入 Avalonia Border。
                var wasAppActive = objc_msgSend_ret_bool(application, Sel("isActive"));
                // Checked before makeKeyAndOrderFront:, because once the panel is key the
                // comparison would see the panel itself and always return false.
                var crossesKeyWindowScreen = PanelCrossesKeyWindowScreen(application, nsWindow);

                objc_msgSend(nsWindow, Sel("makeKeyAndOrderFront:"), IntPtr.Zero);
                if (!wasAppActive || crossesKeyWindowScreen)
                {
                    // App 未激活，或跨到别的屏：重新确认整个应用是前台，让首击就进入胶囊/表格，
                    // 不被系统借去做“激活”。
                    objc_msgSend_bool(application, Sel("activateIgnoringOtherApps:"), true);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist.Activation] panel window activation failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// 把面板 NSWindow 标记为「加入所有 Mission-Control Space」，使面板能随菜单栏
        /// 出现在其他屏幕与全屏 Space 中。
        /// 仅叠加 canJoinAllSpaces/fullScreenAuxiliary 并剔除 fullScreenPrimary，
        /// 不改变 Avalonia 内容或面板位置链；失败只记录日志并返回 false。
        /// </summary>
        public bool TryConfigurePanelWindowSpaces(nint nsWindow)
        {
            if (_disposed || nsWindow == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var current = objc_msgSend_ret_nint(nsWindow, Sel("collectionBehavior"));
                // 第一性原理（AppKit 契约）：
                //   1) canJoinAllSpaces(1) + fullScreenAuxiliary(256)：允许出现在每个 Space/全屏辅助，
                //      面板才能登上副屏菜单栏。
                //   2) fullScreenPrimary(128) 一票否决 canJoinAllSpaces——两者同置会被 AppKit 直接忽略，
                //      所以必须先剔除 128。
                nint desired = (current & ~NSWindowCollectionBehaviorFullScreenPrimary)
                               | NSWindowCollectionBehaviorCanJoinAllSpaces
                               | NSWindowCollectionBehaviorFullScreenAuxiliary;
                // Only changed and logged when the value differs, so repeated calls do nothing.
                if (current != desired)
                {
                    objc_msgSend_nint(nsWindow, Sel("setCollectionBehavior:"), desired);
                    LogHelper.Quote.LogInfo($"[MiniAssist] 面板 collectionBehavior 0x{current:X} -> 0x{desired:X}（加入所有 Space，支持跨屏菜单栏弹出）");
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 配置面板 Space 行为失败: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Reports true only when both windows have a screen and any part of the two screen frames
        /// differs. It returns false when there is no key window or the panel is already key.
        /// </summary>
        private static bool PanelCrossesKeyWindowScreen(nint application, nint nsWindow)
        {
            var keyWindow = objc_msgSend(application, Sel("keyWindow"));
            if (keyWindow == IntPtr.Zero || keyWindow == nsWindow)
            {
                return false;
            }

            var keyScreen = objc_msgSend(keyWindow, Sel("screen"));
            var panelScreen = objc_msgSend(nsWindow, Sel("screen"));
            if (keyScreen == IntPtr.Zero || panelScreen == IntPtr.Zero)
            {
                return false;
            }

            var keyFrame = GetRect(keyScreen, Sel("frame"));
            var panelFrame = GetRect(panelScreen, Sel("frame"));
            return keyFrame.Origin.X != panelFrame.Origin.X
                || keyFrame.Origin.Y != panelFrame.Origin.Y
                || keyFrame.Size.Width != panelFrame.Size.Width
                || keyFrame.Size.Height != panelFrame.Size.Height;
        }

        /// <summary>
        /// Without the foreground-colour key the title is set as a plain string: no icon, no colour
        /// and no length update. Otherwise it builds icon, spacer and text in the default colour
        /// and name font. Exceptions are not caught here.
        /// </summary>
        private void SetPlainTitle(string text)
        {
            if (!TryGetForegroundColorKey(out var foregroundKey))
            {
                objc_msgSend(_button, Sel("setTitle:"), NSString(text));
                return;
            }

            nint attributed = IntPtr.Zero;
            nint ns = IntPtr.Zero;
            try
            {
                var nameFont = TryGetFontKey(out _) ? ResolveRunFont(MenuBarTextStyle.Name) : IntPtr.Zero;
                attributed = objc_msgSend(objc_msgSend(objc_getClass("NSMutableAttributedString"), Sel("alloc")),
                    Sel("init"));
                AppendIconAndSpacer(attributed, nameFont);
                var attrs = objc_msgSend(objc_getClass("NSMutableDictionary"), Sel("dictionary"));
                var color = ResolveDefaultTextColor(ResolveCapsulePalette(IsDarkAppearance()));
                if (color != IntPtr.Zero)
                {
                    objc_msgSend(attrs, Sel("setObject:forKey:"), color, foregroundKey);
                }
                if (nameFont != IntPtr.Zero && TryGetFontKey(out var fontKey))
                {
                    objc_msgSend(attrs, Sel("setObject:forKey:"), nameFont, fontKey);
                }
                ns = NSString(text);
                // The first value is a convenience NSString and is not released. It is replaced by
                // an owned attributed string, which is the one the finally block releases.
                ns = objc_msgSend(objc_msgSend(objc_getClass("NSAttributedString"), Sel("alloc")),
                    Sel("initWithString:attributes:"),
                    ns,
                    attrs);
                objc_msgSend(attributed, Sel("appendAttributedString:"), ns);
                UpdateStatusItemLength(attributed);
                objc_msgSend(_button, Sel("setAttributedTitle:"), attributed);
            }
            finally
            {
                if (ns != IntPtr.Zero)
                {
                    objc_msgSend(ns, Sel("release"));
                }

                if (attributed != IntPtr.Zero)
                {
                    objc_msgSend(attributed, Sel("release"));
                }
            }
        }

        /// <summary>
        /// The observer is _target, so Install must call this after the target exists. Posts then
        /// go through handleAppearanceChanged: to HandleAppearanceChangedNative and on to
        /// RefreshAppearance. Dispose removes the observer.
        /// </summary>
        private void SubscribeAppearanceChanged()
        {
            try
            {
                _appearanceNotificationCenter = objc_msgSend(objc_getClass("NSDistributedNotificationCenter"),
                    Sel("defaultCenter"));
                if (_appearanceNotificationCenter == IntPtr.Zero || _target == IntPtr.Zero)
                {
                    return;
                }

                objc_msgSend(_appearanceNotificationCenter,
                    Sel("addObserver:selector:name:object:"),
                    _target,
                    Sel("handleAppearanceChanged:"),
                    NSString(AppearanceChangedNotificationName),
                    IntPtr.Zero);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 订阅菜单栏外观变化失败: {ex}");
            }
        }

        /// <summary>
        /// Re-tints the icon, resets the layer and rebuilds the last runs with the new palette.
        /// When only the fallback title is showing, the title is left as it is.
        /// </summary>
        private void RefreshAppearance()
        {
            if (_disposed || _button == IntPtr.Zero)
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
            if (_button == IntPtr.Zero)
            {
                return;
            }

            // 菜单栏品牌图作为 Template Image 使用，统一着色为系统 labelColor。
            var contentTintSelector = Sel("setContentTintColor:");
            // The tint is set only when the button responds to setContentTintColor:; otherwise the
            // template icon keeps whatever colour AppKit gives it.
            if (!objc_msgSend_ret_bool_arg(_button, Sel("respondsToSelector:"), contentTintSelector))
            {
                return;
            }

            var tintColor = objc_msgSend(objc_getClass("NSColor"), Sel("labelColor"));
            if (tintColor != IntPtr.Zero)
            {
                objc_msgSend(_button, contentTintSelector, tintColor);
            }
        }

        /// <summary>
        /// Safe to call more than once. The observer is removed before the target is released, so
        /// the notification centre never keeps a freed observer. The finally block zeroes every
        /// handle even when a release throws.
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
                if (_statusItem != IntPtr.Zero)
                {
                    var statusBar = objc_msgSend(objc_getClass("NSStatusBar"), Sel("systemStatusBar"));
                    objc_msgSend(statusBar, Sel("removeStatusItem:"), _statusItem);
                    objc_msgSend(_statusItem, Sel("release"));
                }

                if (_appearanceNotificationCenter != IntPtr.Zero && _target != IntPtr.Zero)
                {
                    objc_msgSend(_appearanceNotificationCenter, Sel("removeObserver:"), _target);
                }

                if (_target != IntPtr.Zero)
                {
                    objc_msgSend(_target, Sel("release"));
                }

                if (_iconImage != IntPtr.Zero)
                {
                    objc_msgSend(_iconImage, Sel("release"));
                }

                ReleaseBadgeAttachmentSegment();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏状态项释放失败: {ex}");
            }
            finally
            {
                _statusItem = IntPtr.Zero;
                _button = IntPtr.Zero;
                _target = IntPtr.Zero;
                _appearanceNotificationCenter = IntPtr.Zero;
                _iconImage = IntPtr.Zero;
                _badgeAttachmentSegment = IntPtr.Zero;
                _hasBadgeAttachmentRun = false;
                // A newer instance created by TryCreate keeps receiving callbacks; only a matching
                // reference is cleared.
                if (ReferenceEquals(s_current, this))
                {
                    s_current = null;
                }
            }
        }

        /// <summary>
        /// Exceptions from the callback are logged here instead of escaping into the native call
        /// from HandleClickNative.
        /// </summary>
        private void RaiseClick()
        {
            try
            {
                _onClick?.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏点击回调异常: {ex}");
            }
        }

        /// <summary>
        /// Returns the CGColor of a convenience NSColor without retaining it, or zero when the
        /// colour cannot be created.
        /// </summary>
        private static nint CreateCGColor(double r, double g, double b, double a)
        {
            var color = objc_msgSend_color(objc_getClass("NSColor"),
                Sel("colorWithSRGBRed:green:blue:alpha:"),
                r,
                g,
                b,
                a);
            if (color != IntPtr.Zero)
            {
                return objc_msgSend(color, Sel("CGColor"));
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The first eight components are all zero. The last four are 1, 1, 1, 1 for dark, and
        /// 34/255 (about 0.133) grey with alpha 1 for light.
        /// </summary>
        public static MenuBarCapsulePalette ResolveCapsulePalette(bool isDarkAppearance)
        {
            // 不再铺透明菜单栏表面；保留函数以维持对外 API（Dark=白字，Light=黑字）。
            return isDarkAppearance
                ? new MenuBarCapsulePalette(0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1)
                : new MenuBarCapsulePalette(0, 0, 0, 0, 0, 0, 0, 0, 34 / 255d, 34 / 255d, 34 / 255d, 1);
        }

        /// <summary>
        /// Prefers the system labelColor; the palette's text components are used only when that
        /// returns nil.
        /// </summary>
        private static nint ResolveDefaultTextColor(MenuBarCapsulePalette palette)
        {
            var labelColor = objc_msgSend(objc_getClass("NSColor"), Sel("labelColor"));
            if (labelColor == IntPtr.Zero)
            {
                return objc_msgSend_color(objc_getClass("NSColor"),
                    Sel("colorWithSRGBRed:green:blue:alpha:"),
                    palette.TextR,
                    palette.TextG,
                    palette.TextB,
                    palette.TextA);
            }

            return labelColor;
        }

        private static double MeasureAttributedWidth(nint attributed)
        {
            if (attributed == IntPtr.Zero)
            {
                return 0;
            }

            return objc_msgSend_size_ret(attributed, Sel("size")).Width;
        }

        /// <summary>
        /// For example, a 300-point title gives min(300, 268) + 12 = 280, and a 150.3-point title
        /// gives ceil(162.3) = 163. Zero handles leave the length unchanged.
        /// </summary>
        private void UpdateStatusItemLength(nint attributedTitle)
        {
            if (_statusItem == IntPtr.Zero || attributedTitle == IntPtr.Zero)
            {
                return;
            }

            var contentWidth = MeasureAttributedWidth(attributedTitle);
            var statusItemWidth = Math.Ceiling(Math.Min(contentWidth, TitleContentMaxWidth) + BadgeHeight);
            objc_msgSend_void_double(_statusItem, Sel("setLength:"), statusItemWidth);
        }

        /// <summary>
        /// If creating the style fails, the cache stays zero and creation is tried again on the
        /// next call.
        /// </summary>
        private static nint GetClippingParagraphStyle()
        {
            if (s_clippingParagraphStyle == IntPtr.Zero)
            {
                var style = objc_msgSend(objc_msgSend(objc_getClass("NSMutableParagraphStyle"), Sel("alloc")),
                    Sel("init"));
                if (style != IntPtr.Zero)
                {
                    objc_msgSend_nint(style, Sel("setLineBreakMode:"), NSLineBreakByClipping);
                }
                s_clippingParagraphStyle = style;
            }

            return s_clippingParagraphStyle;
        }

        /// <summary>
        /// Returns 0 for a zero font. AppKit's descender is negative, so for example an ascender of
        /// 12 and a descender of -3 give a centre of 4.5.
        /// </summary>
        private static double ResolveFontOpticalCenter(nint font)
        {
            if (font == IntPtr.Zero)
            {
                return 0d;
            }

            // 光学中心=实测的(ascender+descender)/2，而非 capHeight/2。
            var ascender = objc_msgSend_ret_double(font, Sel("ascender"));
            var descender = objc_msgSend_ret_double(font, Sel("descender"));
            return (ascender + descender) / 2;
        }

        /// <summary>
        /// Name runs use the regular system font and badge runs the bold system font. Every other
        /// style tries the named financial font and falls back to the system medium weight.
        /// </summary>
        private static nint ResolveRunFont(MenuBarTextStyle style)
        {
            var nsFont = objc_getClass("NSFont");
            if (style == MenuBarTextStyle.Name)
            {
                return objc_msgSend_double(nsFont, Sel("systemFontOfSize:"), NameFontSize);
            }
            if (style == MenuBarTextStyle.Badge)
            {
                return objc_msgSend_double(nsFont, Sel("boldSystemFontOfSize:"), BadgeFontSize);
            }

            var nativeFont = objc_msgSend_object_double(nsFont,
                Sel("fontWithName:size:"),
                NSString(NativeFinancialMediumFontName),
                QuoteFontSize);
            if (nativeFont == IntPtr.Zero)
            {
                return objc_msgSend_double_double(nsFont,
                    Sel("systemFontOfSize:weight:"),
                    QuoteFontSize,
                    NSFontWeightMedium);
            }
            return nativeFont;
        }

        /// <summary>
        /// A non-blank AppleInterfaceStyle default decides, by whether it contains "Dark".
        /// Otherwise the application's effectiveAppearance name decides the same way. A missing
        /// name means light, and an exception means dark.
        /// </summary>
        private static bool IsDarkAppearance()
        {
            try
            {
                // 菜单栏常驻件按 macOS 当前浅/深色渲染内容。优先读取系统全局偏好，
                // 避免状态项刷新时因短暂 Aqua 副外观导致“有时候不变色”。
                var defaults = objc_msgSend(objc_getClass("NSUserDefaults"), Sel("standardUserDefaults"));
                var styleString = defaults == IntPtr.Zero
                    ? IntPtr.Zero
                    : objc_msgSend(defaults, Sel("stringForKey:"), NSString("AppleInterfaceStyle"));
                if (styleString != IntPtr.Zero)
                {
                    var style = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(
                        objc_msgSend(styleString, Sel("UTF8String")));
                    if (!string.IsNullOrWhiteSpace(style))
                    {
                        return style.Contains("Dark", StringComparison.OrdinalIgnoreCase);
                    }
                }

                var application = objc_msgSend(objc_getClass("NSApplication"), Sel("sharedApplication"));
                var appearance = application == IntPtr.Zero
                    ? IntPtr.Zero
                    : objc_msgSend(application, Sel("effectiveAppearance"));
                var nameString = appearance == IntPtr.Zero ? IntPtr.Zero : objc_msgSend(appearance, Sel("name"));
                var name = nameString == IntPtr.Zero
                    ? null
                    : System.Runtime.InteropServices.Marshal.PtrToStringUTF8(objc_msgSend(nameString, Sel("UTF8String")));
                return name?.Contains("Dark", StringComparison.OrdinalIgnoreCase) ?? false;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 读取菜单栏外观失败: {ex}");
                return true;
            }
        }

        /// <summary>
        /// Registers, once per process, the NSObject subclass that receives the button action and
        /// the appearance notification; a class already registered under the name is reused.
        /// </summary>
        private static unsafe nint EnsureTargetClass()
        {
            if (s_targetClass != IntPtr.Zero)
            {
                return s_targetClass;
            }

            var targetClass = objc_getClass(TargetClassName);
            if (targetClass == IntPtr.Zero)
            {
                targetClass = objc_allocateClassPair(objc_getClass("NSObject"), TargetClassName, 0);
                // "v@:@" is the Objective-C type encoding for a void method taking self, _cmd and
                // one object argument, which matches the unmanaged function pointers' signatures.
                class_addMethod(targetClass, Sel("handleClick:"),
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&HandleClickNative, "v@:@");
                class_addMethod(targetClass, Sel("handleAppearanceChanged:"),
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&HandleAppearanceChangedNative, "v@:@");
                // The class has to be registered before EnsureTargetClass's caller can instantiate
                // it with +new.
                objc_registerClassPair(targetClass);
            }

            s_targetClass = targetClass;
            return targetClass;
        }

        /// <summary>
        /// The runtime calls this as the button's handleClick: action. self, _cmd and sender are
        /// ignored, and the click goes to whichever instance s_current holds.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
        private static void HandleClickNative(nint self, nint cmd, nint sender)
        {
            s_current?.RaiseClick();
        }

        /// <summary>
        /// Runs for the theme-change notification; the notification argument is ignored.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
        private static void HandleAppearanceChangedNative(nint self, nint cmd, nint notification)
        {
            s_current?.RefreshAppearance();
        }

        /// <summary>
        /// Returns a convenience NSString built from the UTF-8 text; no caller releases it.
        /// </summary>
        private static nint NSString(string value)
        {
            return objc_msgSend_utf8(objc_getClass("NSString"), Sel("stringWithUTF8String:"), value);
        }

        /// <summary>
        /// Copies the components one-to-one without flipping the y axis, so the values stay in
        /// AppKit screen coordinates.
        /// </summary>
        private static Rect ToAvaloniaRect(NSRect rect)
        {
            return new Rect(rect.Origin.X, rect.Origin.Y, rect.Size.Width, rect.Size.Height);
        }

        private static NSRect GetRect(nint receiver, nint selector)
        {
            return objc_msgSend_rect(receiver, selector);
        }

        private static NSRect ConvertRectToScreen(nint window, NSRect sourceRect)
        {
            return objc_msgSend_rect_arg(window, Sel("convertRectToScreen:"), sourceRect);
        }

        /// <summary>
        /// The resolved flag is set before the lookup, so a failure is attempted only once. dlsym
        /// returns the address of the exported constant, and ReadIntPtr reads the NSString key
        /// stored there.
        /// </summary>
        private static bool TryGetForegroundColorKey(out nint key)
        {
            if (s_foregroundColorKeyResolved)
            {
                key = s_foregroundColorKey;
                return key != IntPtr.Zero;
            }

            s_foregroundColorKeyResolved = true;
            try
            {
                var pointer = dlsym(new IntPtr(-2), "NSForegroundColorAttributeName");
                s_foregroundColorKey = pointer == IntPtr.Zero
                    ? IntPtr.Zero
                    : System.Runtime.InteropServices.Marshal.ReadIntPtr(pointer);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 解析 NSForegroundColorAttributeName 失败: {ex}");
                s_foregroundColorKey = IntPtr.Zero;
            }

            key = s_foregroundColorKey;
            return key != IntPtr.Zero;
        }

        /// <summary>
        /// Same one-shot lookup as TryGetForegroundColorKey, for the background-colour attribute
        /// key.
        /// </summary>
        private static bool TryGetBackgroundColorKey(out nint key)
        {
            if (s_backgroundColorKeyResolved)
            {
                key = s_backgroundColorKey;
                return key != IntPtr.Zero;
            }

            s_backgroundColorKeyResolved = true;
            try
            {
                var pointer = dlsym(new IntPtr(-2), "NSBackgroundColorAttributeName");
                s_backgroundColorKey = pointer == IntPtr.Zero
                    ? IntPtr.Zero
                    : System.Runtime.InteropServices.Marshal.ReadIntPtr(pointer);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 解析 NSBackgroundColorAttributeName 失败: {ex}");
                s_backgroundColorKey = IntPtr.Zero;
            }

            key = s_backgroundColorKey;
            return key != IntPtr.Zero;
        }

        /// <summary>
        /// Same one-shot lookup, for the font attribute key. Without it, no run fonts or baseline
        /// offsets are applied.
        /// </summary>
        private static bool TryGetFontKey(out nint key)
        {
            if (s_fontKeyResolved)
            {
                key = s_fontKey;
                return key != IntPtr.Zero;
            }

            s_fontKeyResolved = true;
            try
            {
                var pointer = dlsym(new IntPtr(-2), "NSFontAttributeName");
                s_fontKey = pointer == IntPtr.Zero
                    ? IntPtr.Zero
                    : System.Runtime.InteropServices.Marshal.ReadIntPtr(pointer);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 解析 NSFontAttributeName 失败: {ex}");
                s_fontKey = IntPtr.Zero;
            }

            key = s_fontKey;
            return key != IntPtr.Zero;
        }

        /// <summary>
        /// Same one-shot lookup, for the paragraph-style key used by ApplySingleLineParagraphStyle.
        /// </summary>
        private static bool TryGetParagraphStyleKey(out nint key)
        {
            if (s_paragraphStyleKeyResolved)
            {
                key = s_paragraphStyleKey;
                return key != IntPtr.Zero;
            }

            s_paragraphStyleKeyResolved = true;
            try
            {
                var pointer = dlsym(new IntPtr(-2), "NSParagraphStyleAttributeName");
                s_paragraphStyleKey = pointer == IntPtr.Zero
                    ? IntPtr.Zero
                    : System.Runtime.InteropServices.Marshal.ReadIntPtr(pointer);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 解析 NSParagraphStyleAttributeName 失败: {ex}");
                s_paragraphStyleKey = IntPtr.Zero;
            }

            key = s_paragraphStyleKey;
            return key != IntPtr.Zero;
        }

        /// <summary>
        /// Same one-shot lookup, for the baseline-offset key used to align non-name runs.
        /// </summary>
        private static bool TryGetBaselineOffsetKey(out nint key)
        {
            if (s_baselineOffsetKeyResolved)
            {
                key = s_baselineOffsetKey;
                return key != IntPtr.Zero;
            }

            s_baselineOffsetKeyResolved = true;
            try
            {
                var pointer = dlsym(new IntPtr(-2), "NSBaselineOffsetAttributeName");
                s_baselineOffsetKey = pointer == IntPtr.Zero
                    ? IntPtr.Zero
                    : System.Runtime.InteropServices.Marshal.ReadIntPtr(pointer);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 解析 NSBaselineOffsetAttributeName 失败: {ex}");
                s_baselineOffsetKey = IntPtr.Zero;
            }

            key = s_baselineOffsetKey;
            return key != IntPtr.Zero;
        }

        /// <summary>
        /// sel_registerName returns the same selector for the same name, so resolving it at each
        /// call site is consistent, though it calls into the runtime every time.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static nint Sel(string name) => sel_registerName(name);

        /// <summary>
        /// Fields are doubles in x, y order so the struct passes by value where AppKit expects a
        /// 64-bit point.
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

        /// <summary>
        /// Width then height as doubles, matching AppKit's 64-bit size layout.
        /// </summary>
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
        /// Origin followed by size, the layout AppKit uses for rectangles passed and returned by
        /// value.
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
        /// Location and length as native-width integers, matching the 64-bit NSRange passed to
        /// addAttribute:value:range:.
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
}
