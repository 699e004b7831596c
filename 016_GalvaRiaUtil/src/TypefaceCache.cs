/*
 * Keeps the Typeface built for the most recently resolved font family and creates a new one only
 * when Resolve receives a family not equal to the cached one. Clear drops both fields so the next
 * call rebuilds.
 */
using System;
using Avalonia.Media;

namespace GalvaRia.Util
{
    public sealed class TypefaceCache
    {
        private FontFamily? _fontFamily;
        private Typeface? _typeface;

        public Typeface Resolve(FontFamily fontFamily)
        {
            ArgumentNullException.ThrowIfNull(fontFamily);

            if (_typeface == null || !Equals(_fontFamily, fontFamily))
            {
                _fontFamily = fontFamily;
                _typeface = new Typeface(fontFamily);
            }

            return _typeface ?? throw new InvalidOperationException("Typeface 缓存初始化失败。");
        }

        public void Clear()
        {
            _fontFamily = null;
            _typeface = null;
        }
    }
}
