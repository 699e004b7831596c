/*
 * Defines hooks that let an object claim Avalonia pointer press, move and release events and
 * optionally supply cursors, which default to null.
 */
using Avalonia.Input;

namespace GalvaRia.Interface.Chart;

public interface IPointerInputInterceptor
{
    bool TryHandlePressed(PointerPressedEventArgs e);

    bool TryHandleMoved(PointerEventArgs e);

    bool TryHandleReleased(PointerReleasedEventArgs e);

    StandardCursorType? RequestedCursorType => null;

    Cursor? GetPointerCursor(PointerEventArgs e) => null;

    Cursor? GetCurrentPointerCursor() => null;
}
