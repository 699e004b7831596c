using Avalonia.Controls;

namespace GalvaRia.Widgets.Component.Chart.Drawing
{
    internal partial class TextEditOverlay
    {
        /// <summary>
        /// Places the text box on the overlay canvas at the requested point. With a horizontal
        /// centre the box is centred on it using its current width (rendered, else measured), so
        /// the caller re-runs this whenever the box changes size.
        /// </summary>
        private void UpdatePosition()
        {
            if (_disposed)
            {
                return;
            }

            double left = _position.X;
            if (_horizontalCenterX is { } centerX)
            {
                double width = _textBox.Bounds.Width > 0 ? _textBox.Bounds.Width : _textBox.DesiredSize.Width;
                left = centerX - width / 2;
            }

            Canvas.SetLeft(_textBox, left);
            Canvas.SetTop(_textBox, _position.Y);
        }
    }
}
