/*
 * Renders vector icons from application resources, recolored with theme brush keys and scaled to
 * fit the control. Render picks a fill key: the hover key while the pointer is over the control,
 * otherwise FillColorKey. It gets a recolored DrawingGroup from a shared cache keyed by icon key,
 * fill key and the opacity flag, widens its bounds to the catalog frame so padding is kept, and
 * draws it through a uniform scale-and-center transform. A cache miss loads the resource, retries
 * once after loading the icon set, and rebuilds the drawing tree with per-geometry brushes.
 * DrawIcon runs the same pipeline for other controls that draw into a DrawingContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;

namespace GalvaRia.UI
{
    public class GalvaRiaIcon : Control
    {
         /// <summary>
         /// Maps each size pattern to a square edge length in device-independent pixels. Adaptive
         /// maps to NaN, which ApplySizePattern turns into NaN Width and Height so layout decides
         /// the size; GalvaRiaIconConst reads this table too.
         /// </summary>
         public static IReadOnlyDictionary<IconSizePattern, double> SizePatternDictionary { get; } = new Dictionary<IconSizePattern, double>{
            {IconSizePattern.Tiny,8 },{IconSizePattern.Mini,12 },{IconSizePattern.Middle,14 },{IconSizePattern.Control,16 },{IconSizePattern.Large,20 },
            {IconSizePattern.Standard,24 },{IconSizePattern.DialogPrompt,32 },{IconSizePattern.Bigger,48 },{IconSizePattern.Big,60 },{IconSizePattern.Huge,80 },
            {IconSizePattern.LargeLogo,96},{IconSizePattern.Adaptive,Double.NaN }
        };
        /// <summary>
        /// Shared by all instances and by DrawIcon callers. The key holds the fill key and the
        /// opacity flag because each combination yields a differently colored copy of the same
        /// resource. The plain Dictionary is only touched under _drawingCacheLock.
        /// </summary>
        private static readonly Dictionary<(string Key, string Fill, bool NormalizeSource), DrawingGroup> _drawingCache = new();
        /// <summary>
        /// For multicolor illustrations, lists one brush key per GeometryDrawing in depth-first
        /// order of the resource tree. ProcessDrawingGroup gives each geometry the entry at the
        /// running geometry index, so the order must match the resource's geometry order or colors
        /// land on the wrong shapes. Geometries past the end of a list get no semantic key.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> SemanticMulticolorBrushKeys =
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
            {
                [FigmaIconKeys.SpecialEmptyState80] = new[]
                {
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationStrong,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationStrong,
                    BrushKeys.EmptyStateIllustrationAccent,
                    BrushKeys.EmptyStateIllustrationStrong,
                    BrushKeys.EmptyStateIllustrationStrong
                },
                [FigmaIconKeys.SpecialNoNetworkEmptyState80] = new[]
                {
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationStrong,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationSecondary
                },
                [FigmaIconKeys.SpecialSearchHistoryEmptyState80] = new[]
                {
                    BrushKeys.EmptyStateIllustrationStrong,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationStrong,
                    BrushKeys.EmptyStateIllustrationAccent,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationStrong
                },
                [FigmaIconKeys.SpecialNoNetworkEmptyState80] = new[]
                {
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationPrimary,
                    BrushKeys.EmptyStateIllustrationStrong,
                    BrushKeys.EmptyStateIllustrationSecondary,
                    BrushKeys.EmptyStateIllustrationSecondary
                }
            };
        /// <summary>
        /// Serializes every read, write and clear of _drawingCache.
        /// </summary>
        private static readonly object _drawingCacheLock = new();

        /// <summary>
        /// Empty by default, which makes GetCachedIconDrawing return null so only the transparent
        /// background is drawn.
        /// </summary>
        public static readonly StyledProperty<string> IconKeyProperty = AvaloniaProperty.Register<GalvaRiaIcon, string>(nameof(IconKey),String.Empty);
        public static readonly StyledProperty<string> FillColorKeyProperty = AvaloniaProperty.Register<GalvaRiaIcon, string>(nameof(FillColorKey),BrushKeys.IconSecondary);
        /// <summary>
        /// Registered under the HoverFillResourceKey name; HoverFillResourceKeyProperty below is
        /// the same object, so either field reaches the same value.
        /// </summary>
        public static readonly StyledProperty<string> HoverColorKeyProperty = AvaloniaProperty.Register<GalvaRiaIcon, string>(nameof(HoverFillResourceKey), BrushKeys.IconActive);
        /// <summary>
        /// When true, group and brush opacities above zero are treated as 1, so only the theme
        /// brush's own opacity remains, while fully transparent parts stay hidden. The flag is part
        /// of the cache key.
        /// </summary>
        public static readonly StyledProperty<bool> NormalizeSourceOpacityProperty =
            AvaloniaProperty.Register<GalvaRiaIcon, bool>(nameof(NormalizeSourceOpacity));

        private static readonly Size DefaultSize = new Size(24, 24);
        /// <summary>
        /// Defaults to Control (16). The class handler registered in the static constructor turns
        /// changes into Width and Height.
        /// </summary>
        public static readonly StyledProperty<IconSizePattern> SizePatternProperty =  AvaloniaProperty.Register<GalvaRiaIcon, IconSizePattern>(nameof(SizePattern), IconSizePattern.Control);
        public static readonly StyledProperty<string> HoverFillResourceKeyProperty = HoverColorKeyProperty;

        /// <summary>
        /// Set by the pointer enter and exit handlers and read by ResolveActiveFillKey.
        /// </summary>
        private bool _isHovered = false;
        public IconSizePattern SizePattern
        {
            get => GetValue(SizePatternProperty);
            set => SetValue(SizePatternProperty,value);
        }

        public string IconKey
        {
            get => GetValue(IconKeyProperty);
            set => SetValue(IconKeyProperty, value);
        }
        public string FillColorKey
        {
            get => GetValue(FillColorKeyProperty);
            set => SetValue(FillColorKeyProperty, value);
        }

        public string HoverFillResourceKey
        {
            get => GetValue(HoverColorKeyProperty);
            set => SetValue(HoverColorKeyProperty, value);
        }

        public bool NormalizeSourceOpacity
        {
            get => GetValue(NormalizeSourceOpacityProperty);
            set => SetValue(NormalizeSourceOpacityProperty, value);
        }
        /// <summary>
        /// AffectsRender repaints on key or opacity changes, whereas SizePattern changes layout
        /// size through ApplySizePattern. The theme handlers are attached once, when the type is
        /// first used, and empty the shared cache so the next lookup rebuilds drawings with the
        /// current brushes.
        /// </summary>
        static GalvaRiaIcon()
        {
            AffectsRender<GalvaRiaIcon>(IconKeyProperty, FillColorKeyProperty, HoverColorKeyProperty, NormalizeSourceOpacityProperty);
            SizePatternProperty.Changed.AddClassHandler<GalvaRiaIcon>((icon, e) => icon.ApplySizePattern((IconSizePattern)e.NewValue));
            ThemeManager.Current.ThemeChanged += (_, _) => ClearDrawingCache();
            ThemeManager.Current.TokenChanged += (_, _) => ClearDrawingCache();
        }

        /// <summary>
        /// The default size is applied directly because a property-changed handler does not run for
        /// a default value that was never set. The callback given to BindThemeTokens only repaints;
        /// the rebuilt drawing comes from the cleared cache.
        /// </summary>
        public GalvaRiaIcon()
        {
            ApplySizePattern(IconSizePattern.Control);
            this.BindThemeTokens(RefreshThemeTokenDrawing);
        }
        public GalvaRiaIcon(string iconKey) : this()
        {
            IconKey = iconKey;
        }

        public GalvaRiaIcon(string iconKey,string fillColorKey,string hoverColorKey) : this()
        {
            FillColorKey = fillColorKey;
            HoverFillResourceKey = hoverColorKey;
            IconKey = iconKey;
        }

        /// <summary>
        /// Example: Large is found as 20, so Width and Height become 20. Adaptive yields NaN, and a
        /// pattern missing from the table also ends in NaN, leaving the size to layout.
        /// </summary>
        private void ApplySizePattern(IconSizePattern pattern)
        {
            if (GalvaRiaIcon.SizePatternDictionary.TryGetValue(pattern, out var size)
                && !double.IsNaN(size))
            {
                Width = size;
                Height = size;
                return;
            }

            Width = double.NaN;
            Height = double.NaN;
        }

        private void RefreshThemeTokenDrawing()
        {
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            // Filling the full bounds, even transparently, makes the empty areas between strokes
            // hit-testable, so hover state changes over the whole control.
            context.FillRectangle(Brushes.Transparent, new Rect(0, 0, Bounds.Width, Bounds.Height));


            var fillsource =ResolveActiveFillKey();


            // Null when IconKey is empty, no Application exists, or the resource is missing or of
            // an unsupported type; then only the background remains.
            var icon = GetCachedIconDrawing(IconKey,fillsource, NormalizeSourceOpacity);
            if (icon == null) return;
            // Catalog frame bounds are used instead of tight geometry bounds so icons sharing a
            // frame keep their relative padding and alignment.
            var sourceBounds = GetRenderBounds(icon);

            // No translation is added because the control draws from its own local origin.
            var matrix = CalculateTransform(sourceBounds, Bounds.Size);
            using (context.PushTransform(matrix))
            {
                icon.Draw(context);
            }
        }

        /// <summary>
        /// A null or whitespace hover key falls back to FillColorKey, so clearing
        /// HoverFillResourceKey turns off hover recoloring.
        /// </summary>
        private string ResolveActiveFillKey()
        {
            if (_isHovered && !string.IsNullOrWhiteSpace(HoverFillResourceKey))
            {
                return HoverFillResourceKey;
            }

            return FillColorKey;
        }

        /// <summary>
        /// Example: geometry bounds (4,6,16,12) with FrameSize 24 give paddings 4 and 6 and the
        /// result (0,0,24,24), centering the shape in its frame. Empty bounds, an unknown key, or a
        /// frame size and size both at or below zero return the raw bounds.
        /// </summary>
        private Rect GetRenderBounds(DrawingGroup icon)
        {
            var sourceBounds = icon.GetBounds();
            if (sourceBounds.Width <= 0 || sourceBounds.Height <= 0)
            {
                return sourceBounds;
            }

            if (!FigmaIconCatalog.TryGet(IconKey, out var definition))
            {
                return sourceBounds;
            }

            var frameSize = definition.FrameSize > 0 ? definition.FrameSize : definition.Size;
            if (frameSize <= 0)
            {
                return sourceBounds;
            }

            var paddingX = (frameSize - sourceBounds.Width) / 2;
            var paddingY = (frameSize - sourceBounds.Height) / 2;
            return new Rect(
                sourceBounds.X - paddingX,
                sourceBounds.Y - paddingY,
                frameSize,
                frameSize);
        }

        /// <summary>
        /// Returns the cached shared instance, so later lookups with the same keys receive this
        /// same object.
        /// </summary>
        public static DrawingGroup GetIconDrawing(string iconKey, string fillKey)
        {
            return GetCachedIconDrawing(iconKey, fillKey, false);
        }

        internal static DrawingGroup GetIconDrawing(string iconKey, string fillKey, bool normalizeSourceOpacity)
        {
            return GetCachedIconDrawing(iconKey, fillKey, normalizeSourceOpacity);
        }

        /// <summary>
        /// Draw an icon resource into a target rectangle.
        /// Useful for DrawingContext-based controls such as tabs and chips.
        /// </summary>
        public static void DrawIcon(DrawingContext dc, string iconKey, string fillKey, Rect target)
        {
            var icon = GetCachedIconDrawing(iconKey, fillKey, false);
            if (icon == null) return;

            // Unlike Render, empty bounds end the call here before any transform is pushed.
            var sourceBounds = ResolveRenderBounds(iconKey, icon);
            if (sourceBounds.Width <= 0 || sourceBounds.Height <= 0)
            {
                return;
            }

            // The translation is multiplied in after the fit transform, so the centered icon is
            // moved to the target's top-left instead of the origin.
            var matrix = CalculateTransform(sourceBounds, target.Size)
                * Matrix.CreateTranslation(target.X, target.Y);

            using (dc.PushTransform(matrix))
            {
                icon.Draw(dc);
            }
        }

        /// <summary>
        /// Works like GetRenderBounds but takes the key as an argument, so it can run without a
        /// control instance. A FrameSize of zero or less falls back to the definition's Size.
        /// </summary>
        private static Rect ResolveRenderBounds(string iconKey, Drawing icon)
        {
            var sourceBounds = icon.GetBounds();
            if (sourceBounds.Width <= 0 || sourceBounds.Height <= 0)
            {
                return sourceBounds;
            }

            if (!FigmaIconCatalog.TryGet(iconKey, out var definition))
            {
                return sourceBounds;
            }

            var frameSize = definition.FrameSize > 0 ? definition.FrameSize : definition.Size;
            if (frameSize <= 0)
            {
                return sourceBounds;
            }

            var paddingX = (frameSize - sourceBounds.Width) / 2;
            var paddingY = (frameSize - sourceBounds.Height) / 2;
            return new Rect(
                sourceBounds.X - paddingX,
                sourceBounds.Y - paddingY,
                frameSize,
                frameSize);
        }

        /// <summary>
        /// A null fill key shares the empty-string cache entry. The lock is released while the
        /// drawing is built, so two threads missing on the same key may both build it, and the
        /// later store replaces the earlier one. Null results are not cached, so a missing resource
        /// is searched again on every call.
        /// </summary>
        private static DrawingGroup GetCachedIconDrawing(string iconKey, string? fillKey, bool normalizeSourceOpacity)
        {
            if (string.IsNullOrEmpty(iconKey)) return null;
            var cacheKey = (iconKey, fillKey ?? string.Empty, normalizeSourceOpacity);
            lock (_drawingCacheLock)
            {
                if (_drawingCache.TryGetValue(cacheKey, out var cached))
                {
                    return cached;
                }
            }

            var created = CreateIconDrawing(iconKey, fillKey ?? string.Empty, normalizeSourceOpacity);
            if (created is null)
            {
                return null;
            }

            lock (_drawingCacheLock)
            {
                // At 1000 entries the whole cache is dropped rather than evicting single entries,
                // which bounds memory; the new drawing is then stored in the emptied cache.
                if (_drawingCache.Count >= 1000) _drawingCache.Clear();
                _drawingCache[cacheKey] = created;
            }

            return created;
        }

        private static void ClearDrawingCache()
        {
            lock (_drawingCacheLock)
            {
                _drawingCache.Clear();
            }
        }

        private static DrawingGroup? CreateIconDrawing(string iconKey, string fillKey, bool normalizeSourceOpacity)
        {
            var app = Application.Current;
            // Resources come from the running Application, so without one there is nothing to look
            // up.
            if (app == null)
                return null;

            if (!app.Resources.TryGetResource(iconKey, null, out var resObj))
            {
                // On the first miss the icon resources are loaded and the lookup is retried once;
                // a second miss returns null.
                GalvaRiaUiInstaller.EnsureFigmaIconsLoaded();
                if (!app.Resources.TryGetResource(iconKey, null, out resObj))
                    return null;
            }

            // DrawingGroups are rebuilt with per-geometry brushes. A GeometryGroup becomes a
            // single shape filled with the fill brush, and any other resource type yields null.
            if (resObj is DrawingGroup dg)
                return ProcessDrawingGroup(dg, fillKey, IsThemeableDrawingGroup(iconKey), ResolveSemanticMulticolorBrushKeys(iconKey), normalizeSourceOpacity);
            if (resObj is GeometryGroup gg)
                return ProcessGeometryGroup(gg, fillKey);

            return null;
        }

        /// <summary>
        /// Null for icons with no multicolor entry; the lookup uses ordinal key matching.
        /// </summary>
        internal static IReadOnlyList<string>? ResolveSemanticMulticolorBrushKeys(string iconKey)
        {
            if (!SemanticMulticolorBrushKeys.TryGetValue(iconKey, out var brushKeys))
            {
                return null;
            }

            return brushKeys;
        }

        /// <summary>
        /// Only keys with this ordinal prefix have their brushes and pens replaced by the fill
        /// brush. Other drawing groups keep their source brushes, and the fill brush is used only
        /// for geometries that have none.
        /// </summary>
        private static bool IsThemeableDrawingGroup(string iconKey)
        {
            return iconKey.StartsWith("GeometryGroup.Figma.DrawLine.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts the geometry counter at 0. The ref overload shares that counter across nested
        /// groups, so semantic indices count geometries depth-first through the whole tree.
        /// </summary>
        private static DrawingGroup ProcessDrawingGroup(
            DrawingGroup original,
            string fillKey,
            bool useThemeBrush,
            IReadOnlyList<string>? semanticBrushKeys,
            bool normalizeSourceOpacity)
        {
            var geometryIndex = 0;
            return ProcessDrawingGroup(original, fillKey, useThemeBrush, semanticBrushKeys, normalizeSourceOpacity, ref geometryIndex);
        }

        private static DrawingGroup ProcessDrawingGroup(
            DrawingGroup original,
            string fillKey,
            bool useThemeBrush,
            IReadOnlyList<string>? semanticBrushKeys,
            bool normalizeSourceOpacity,
            ref int geometryIndex)
        {
            // Children are redrawn into a new group, so the resource's own drawing objects are not
            // modified here.
            var newGroup = new DrawingGroup();
            using (var dc = newGroup.Open())
            {
                foreach (var child in original.Children)
                {
                    if (child is GeometryDrawing gd)
                    {
                        // The index advances for every geometry, whether or not a list exists.
                        // Example: with a 7-entry list, the eighth and later geometries get null
                        // and fall back to the fill or source brush.
                        var semanticBrushKey = semanticBrushKeys is not null && geometryIndex < semanticBrushKeys.Count
                            ? semanticBrushKeys[geometryIndex]
                            : null;
                        geometryIndex++;
                        CreateProcessedGeometryDrawing(gd, fillKey, useThemeBrush, semanticBrushKey, normalizeSourceOpacity).Draw(dc);
                    }
                    else if (child is DrawingGroup dg)
                    {
                        ProcessDrawingGroup(dg, fillKey, useThemeBrush, semanticBrushKeys, normalizeSourceOpacity, ref geometryIndex).Draw(dc);
                    }
                    else
                    {
                        // Other drawing types are copied without recoloring and do not advance the
                        // geometry index.
                        child.Draw(dc);
                    }
                }

                // Normalization lifts a visible group opacity to 1 but keeps 0, so hidden groups
                // stay hidden.
                newGroup.Opacity = normalizeSourceOpacity && original.Opacity > 0
                    ? 1
                    : original.Opacity;
                // Transform, clip and opacity mask are carried over so the rebuilt group places
                // and masks its content exactly like the source.
                newGroup.Transform = original.Transform;
                newGroup.ClipGeometry = original.ClipGeometry;
                newGroup.OpacityMask = original.OpacityMask;

                return newGroup;
            }
        }

        /// <summary>
        /// Precedence: a resolvable semantic key comes first. Non-themeable icons then use the
        /// source brush or, if there is none, the fill brush. Themeable icons recolor both fill and
        /// stroke with the fill brush, and if the fill key does not resolve the source brush and
        /// pen are kept.
        /// </summary>
        private static GeometryDrawing CreateProcessedGeometryDrawing(
            GeometryDrawing source,
            string fillKey,
            bool useThemeBrush,
            string? semanticBrushKey,
            bool normalizeSourceOpacity)
        {
            if (!string.IsNullOrWhiteSpace(semanticBrushKey) &&
                ResourceMap.TryFindResource<IBrush>(semanticBrushKey, out var semanticBrush) &&
                semanticBrush is not null)
            {
                // Fill and stroke keep their presence: a geometry with no source brush stays
                // unfilled, and one with no pen stays unstroked.
                return new GeometryDrawing
                {
                    Geometry = source.Geometry,
                    Brush = source.Brush is null
                        ? null
                        : CreateBrushWithSourceOpacity(semanticBrush, source.Brush, normalizeSourceOpacity),
                    Pen = source.Pen is null ? null : CreatePenWithSourceOpacity(semanticBrush, source.Pen, normalizeSourceOpacity)
                };
            }

            // This branch always sets Pen to null, so strokes in non-themeable drawings are not
            // rendered unless a semantic key applies.
            if (!useThemeBrush)
            {
                if (source.Brush is not null)
                {
                    return new GeometryDrawing
                    {
                        Geometry = source.Geometry,
                        Brush = source.Brush,
                        Pen = null
                    };
                }

                if (ResourceMap.TryFindResource<IBrush>(fillKey, out var fallbackBrush) && fallbackBrush is not null)
                {
                    return new GeometryDrawing
                    {
                        Geometry = source.Geometry,
                        Brush = fallbackBrush,
                        Pen = null
                    };
                }

                // With no source brush and an unresolvable fill key, the result has no geometry
                // and draws nothing.
                return new GeometryDrawing();
            }

            if (ResourceMap.TryFindResource<IBrush>(fillKey, out var brush) && brush is not null)
            {
                return new GeometryDrawing
                {
                    Geometry = source.Geometry,
                    Brush = source.Brush is null
                        ? null
                        : CreateBrushWithSourceOpacity(brush, source.Brush, normalizeSourceOpacity),
                    Pen = source.Pen is null ? null : CreatePenWithSourceOpacity(brush, source.Pen, normalizeSourceOpacity)
                };
            }

            return new GeometryDrawing
            {
                Geometry = source.Geometry,
                Brush = source.Brush,
                Pen = source.Pen
            };
        }

        /// <summary>
        /// Copies every stroke setting of the source pen and replaces only its brush.
        /// </summary>
        private static Pen CreatePenWithSourceOpacity(IBrush themeBrush, IPen sourcePen, bool normalizeSourceOpacity)
        {
            return new Pen(
                CreateBrushWithSourceOpacity(themeBrush, sourcePen.Brush, normalizeSourceOpacity),
                sourcePen.Thickness,
                sourcePen.DashStyle,
                sourcePen.LineCap,
                sourcePen.LineJoin,
                sourcePen.MiterLimit);
        }

        /// <summary>
        /// Example: a source brush with alpha 128 and opacity 1 gives 0.502; a theme brush with
        /// alpha 255 and opacity 0.8 gives 0.8. The result uses the theme RGB with alpha round(255
        /// × 0.402) = 102, or 204 when normalization lifts the source to 1. The theme opacity is
        /// folded into alpha, and the new brush keeps Opacity 1, so it is not applied twice. A null
        /// source counts as 1.
        /// </summary>
        private static IBrush CreateBrushWithSourceOpacity(IBrush themeBrush, IBrush? sourceBrush, bool normalizeSourceOpacity)
        {
            var sourceOpacity = sourceBrush == null ? 1 : ResolveBrushOpacity(sourceBrush);
            if (normalizeSourceOpacity && sourceOpacity > 0)
            {
                sourceOpacity = 1;
            }

            var finalOpacity = ResolveBrushOpacity(themeBrush);

            if (themeBrush is ISolidColorBrush solidColorBrush)
            {
                var opacity = Math.Clamp(sourceOpacity * finalOpacity, 0, 1);
                var alpha = (byte)Math.Round(255 * opacity);
                var color = solidColorBrush.Color;
                return new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
            }

            // Non-solid theme brushes such as gradients are returned unchanged, so the source
            // opacity is not applied to them.
            return themeBrush;
        }

        /// <summary>
        /// Effective opacity is Opacity clamped to 0..1, multiplied by color alpha for solid
        /// brushes. Other brush types report Opacity alone.
        /// </summary>
        private static double ResolveBrushOpacity(IBrush brush)
        {
            var opacity = Math.Clamp(brush.Opacity, 0, 1);
            if (brush is ISolidColorBrush solidColorBrush)
            {
                opacity *= solidColorBrush.Color.A / 255d;
            }

            return opacity;
        }

        /// <summary>
        /// The whole group becomes one filled shape. If the fill key does not resolve, the group
        /// stays empty and draws nothing.
        /// </summary>
        private static DrawingGroup ProcessGeometryGroup(GeometryGroup geometryGroup, string fillKey)
        {
            var newGroup = new DrawingGroup();

            using (var dc = newGroup.Open())
            {
                if (ResourceMap.TryFindResource(fillKey, out IBrush? fillBrush)
                    && fillBrush is not null)
                {
                    new GeometryDrawing
                    {
                        Geometry = geometryGroup,
                        Brush = fillBrush,
                        Pen = null
                    }.Draw(dc);
                }

                return newGroup;
            }
        }


        /// <summary>
        /// Example: bounds (0,0,24,24) in a 16×20 area give scales 0.667 and 0.833; the smaller
        /// keeps the aspect ratio, the scaled size is 16×16, and the offsets are 0 and 2.
        /// Subtracting the scaled bounds origin moves off-origin bounds to the centered spot. Zero
        /// width or height returns identity, avoiding division by zero.
        /// </summary>
        private static Matrix CalculateTransform(Rect bounds, Size availableSize)
        {
            if (bounds.Width == 0 || bounds.Height == 0)
                return Matrix.Identity;

            var scaleX = availableSize.Width / bounds.Width;
            var scaleY = availableSize.Height / bounds.Height;
            
            var scale = Math.Min(scaleX, scaleY); 

            var scaledWidth = bounds.Width * scale;
            var scaledHeight = bounds.Height * scale;

            var offsetX = (availableSize.Width - scaledWidth) / 2 - bounds.X * scale;
            var offsetY = (availableSize.Height - scaledHeight) / 2 - bounds.Y * scale;

            // Scale is applied before translation, so the offsets are in target units.
            return Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offsetX, offsetY);
        }


        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
              // Repaints only when the state actually changes, because Render reads the flag to
              // choose the hover fill.
              if (!_isHovered)
              {
                  _isHovered = true;
                  InvalidateVisual();
              }
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Repaints only when the state changes, returning Render to FillColorKey.
            if (_isHovered) {
                _isHovered = false;
                       InvalidateVisual();
                }
        }


    }
}
