/*
 * Holds a text, a brush key and an image key for binding and raises PropertyChanged on changes,
 * with BeginUpdate and EndUpdate batching changes into one event with a null name, which means
 * every property changed. Color and ImageKey are resolved from the stored keys on each read.
 */
using Avalonia.Media;
using GalvaRia.UI.ColorIndicator;
using System.ComponentModel;

namespace GalvaRia.Widgets.TradeHistory
{
    /// <summary>
    /// 文本+颜色项模型
    /// </summary>
    public class TradeValueItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// While true, per-property events and UpdateAll's event are dropped; EndUpdate clears it.
        /// </summary>
        internal bool _suspendNotifications = false;

        private string _text = string.Empty;
        private string _colorKey = "Brush.TextSecondary";
        private string _imageKey = string.Empty;

        public string Text
        {
            get => _text;
            set
            {
                if (_text != value)
                {
                    _text = value;
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public string BrushKey
        {
            get => _colorKey;
            set
            {
                if (_colorKey != value)
                {
                    _colorKey = value;
                    OnPropertyChanged(nameof(BrushKey));
                }
            }
        }

        public IBrush Color
        {
            // Resolved on every read; no event names Color, so bindings only refresh it on the
            // null-name event.
            get => ColorKeyConverter.GetBrush(_colorKey);
        }

        public DrawingImage? ImageKey
        {
            // The image key has no setter; it changes only through the constructor or UpdateAll.
            get => ImageKeyConverter.GetImageSource(_imageKey);
        }

        public TradeValueItem()
        {

        }

        /// <summary>
        /// Sets fields directly, so no events are raised.
        /// </summary>
        public TradeValueItem(string text, string colorKey, string imageKey)
        {
            _text = text;
            _colorKey = colorKey;
            _imageKey = imageKey;
        }

        public void BeginUpdate()
        {
            _suspendNotifications = true;
        }

        public void EndUpdate()
        {
            // EndUpdate raises the null-name event even when nothing changed.
            _suspendNotifications = false;
            // 主动触发一次通知，以防有些属性变化被忽略了
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public void UpdateAll(string text, string colorKey, string imageKey)
        {
            bool changed = false;
            // Text and BrushKey raise their own events first, so changing only the text gives two
            // events while changing only the image key gives one.
            if (_text != text) { Text = text; changed = true; }
            if (_colorKey != colorKey) { BrushKey = colorKey; changed = true; }
            if (_imageKey != imageKey) { _imageKey = imageKey; changed = true; }

            if (changed && !_suspendNotifications)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (!_suspendNotifications)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
