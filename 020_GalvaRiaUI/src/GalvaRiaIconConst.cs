/*
 * Shows a resource DrawingGroup as the Source of an Image, as found and without recoloring, sized
 * from the shared GalvaRiaIcon size table. Drawings come from ResourceMap and are kept in a static
 * concurrent cache keyed by resource key, which theme and token changes empty. Controls already
 * showing a drawing keep their Source until SetDrawing runs again.
 */
using System;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI
{
    /// <summary>
    /// 将指定 DrawingGroup 以只读方式转换为 Image 的控件。
    /// 通过 TryGetOrCreateDrawing 从资源中获取 DrawingGroup 并缓存。
    /// </summary>
    public class GalvaRiaIconConst : Image, IDisposable
    {
        private static readonly ConcurrentDictionary<string, DrawingGroup> _drawingCache = new();

        /// <summary>
        /// 构建时需要引用的图标key
        /// </summary>
        private string _resourcekey;

        /// <summary>
        /// 引用key
        /// </summary>
        public string ResourceKey
        {
            get => _resourcekey;
            set
            {
                _resourcekey = value;
                // A null or empty key is stored but leaves the current Source as it is.
                if (!string.IsNullOrEmpty(_resourcekey)) SetDrawing(_resourcekey);
            }
        }

        /// <summary>
        /// 图标尺寸规格
        /// </summary>
        public IconSizePattern SizePattern
        {
            get { return _sizePattern; }
            set
            {
                // Example: Mini sets Width and Height to 12, while Adaptive sets both to NaN so
                // layout sizes the Image.
                if (value != IconSizePattern.Adaptive)
                {
                    Width = Height = GalvaRiaIcon.SizePatternDictionary[value];
                }
                else
                {
                    Width = Height = Double.NaN;
                }
                _sizePattern = value;
            }
        }

        private IconSizePattern _sizePattern = IconSizePattern.Control;

        public GalvaRiaIconConst(string drawingResourceKey)
        {
            // The key goes only to SetDrawing, so ResourceKey stays null until it is assigned.
            SetDrawing(drawingResourceKey);
            SizePattern = IconSizePattern.Control;
        }

        private void SetDrawing(string drawingResourceKey)
        {
            var drawing = TryGetOrCreateDrawing(drawingResourceKey);
            // A missing resource still produces a DrawingImage, with a null Drawing, so nothing is
            // shown.
            Source = new DrawingImage { Drawing = drawing };
        }

        // 获取或缓存 DrawingGroup（线程安全）
        private static DrawingGroup? TryGetOrCreateDrawing(string drawingResourceKey)
        {
            if (_drawingCache.TryGetValue(drawingResourceKey, out var cached)) return cached;

            // Missing resources are not cached, so every later call searches again.
            if (!ResourceMap.TryFindResource<DrawingGroup>(drawingResourceKey, out var dg) || dg == null) return null;

            // GetOrAdd returns whichever drawing another thread stored first for this key.
            return _drawingCache.GetOrAdd(drawingResourceKey, dg);
        }

        private static void ClearDrawingCache()
        {
            _drawingCache.Clear();
        }

        static GalvaRiaIconConst()
        {
            ThemeManager.Current.ThemeChanged += (_, _) => ClearDrawingCache();
            ThemeManager.Current.TokenChanged += (_, _) => ClearDrawingCache();
        }
        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only clears Source; the static cache and the theme handlers are unaffected. After the
        /// first call, repeat calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // 释放托管资源
                Source = null;
            }

            _disposed = true;
        }
    }
}
