/*
 * Gives a list row a chance to resynchronise its content with the width it is finally given. Just
 * before arranging, it passes that width to a callback supplied by the owner.
 */
using GalvaRia.UI;
using System;
using Avalonia;


namespace GalvaRia.Widgets.FutureSecurityList
{
    internal sealed class SecurityListRowRoot : FxBorder
    {
        private readonly Func<double, bool> _syncBeforeArrange;

        internal SecurityListRowRoot(Func<double, bool> syncBeforeArrange)
        {
            _syncBeforeArrange = syncBeforeArrange;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // If the callback reports a change, the base measure logic runs again with the final
            // size, so the arrange pass sees freshly measured content.
            if (_syncBeforeArrange(finalSize.Width))
                base.MeasureOverride(finalSize);
            return base.ArrangeOverride(finalSize);
        }
    }
}
