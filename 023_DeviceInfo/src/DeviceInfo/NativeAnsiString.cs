/*
 * Wraps a string copied into unmanaged memory as ANSI bytes, exposing its pointer and releasing it
 * through Dispose.
 */
using System.Runtime.InteropServices;

namespace DeviceInfo;

internal sealed class NativeAnsiString : IDisposable
{
    private readonly nint pointer;

    private NativeAnsiString(nint pointer)
    {
        this.pointer = pointer;
    }

    public nint Pointer => pointer;

    public static NativeAnsiString AllocateAnsi(string? value)
    {
        // A null value is allocated as an empty string, so the wrapper still holds a real buffer.
        return new NativeAnsiString(Marshal.StringToHGlobalAnsi(value ?? string.Empty));
    }

    public void Dispose()
    {
        if (Pointer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(Pointer);
        }
    }
}
