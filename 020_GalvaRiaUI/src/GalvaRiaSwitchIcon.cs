/*
 * Icon that holds two geometry keys and toggles between them: IconKey is the one shown and
 * _innerGeometryKey keeps the other. Each pointer press swaps them, and SwitchToGeometry swaps
 * only when asked for the hidden key. Dispose detaches the press handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using System;

namespace GalvaRia.UI
{
    public class GalvaRiaSwitchIcon : GalvaRiaIcon, IDisposable
    {
        /// <summary>
        /// The key not currently shown; OnIconSwitch exchanges it with IconKey.
        /// </summary>
        private string _innerGeometryKey;

        private void OnIconSwitch()
        {
            var temp = _innerGeometryKey;
            _innerGeometryKey = IconKey;
            IconKey = temp;
        }

        private bool _disposed;
        /// <summary>
        /// Starts out showing drawingGroupKey1 at a fixed 12 by 12 size, centered, with a margin of
        /// 6 left and right unless thickness is given.
        /// </summary>
        public GalvaRiaSwitchIcon(string drawingGroupKey1, string drawingGroupKey2, Thickness? thickness = null) : base(drawingGroupKey1)
        {
            Height = 12;
            Width = 12;
            VerticalAlignment = VerticalAlignment.Center;
            HorizontalAlignment = HorizontalAlignment.Center;
            Margin = thickness ?? new Thickness(6, 0, 6, 0);
            _innerGeometryKey = drawingGroupKey2;
            PointerPressed += GalvaRiaSwitchIcon_PointerPressed; ;
        }

        private void GalvaRiaSwitchIcon_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            OnIconSwitch();
        }

        /// <summary>
        /// 仅当目标键与当前键不同且与备用键一致时才切换。
        /// </summary>
        /// <param name="newGeometryKey"></param>
        public void SwitchToGeometry(string newGeometryKey)
        {
            //相同的时候就没有切换的必要了
            if(!string.IsNullOrEmpty(IconKey)
                &&!IconKey.Equals(newGeometryKey)
                && _innerGeometryKey.Equals(newGeometryKey))
                OnIconSwitch();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing; the handler is removed only on the
        /// Dispose() path, where disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    PointerPressed -= GalvaRiaSwitchIcon_PointerPressed;
                }
                _disposed = true;
            }
        }
    }


}
