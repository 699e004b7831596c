/*
 * Pins UTF-8 byte copies of strings for native calls and decodes UTF-8 bytes back from native
 * memory; each handle stays pinned until the caller frees it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.Util;

  public static class Utf8StringInterop
  {
    public static GCHandle CreateUtf8Handle(string value)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(value);
      // The pinned bytes have no trailing zero byte.
      return GCHandle.Alloc(bytes, GCHandleType.Pinned);
    }

    public static GCHandle CreateUtf8Handle(string value, out int dataLength)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(value);
      // Reports bytes, not characters: "é" gives 2.
      dataLength = bytes.Length;
      return GCHandle.Alloc(bytes, GCHandleType.Pinned);
    }

    public static GCHandle CreateUtf8Handle(string value, out uint dataLength)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(value);
      dataLength = (uint)bytes.Length;
      return GCHandle.Alloc(bytes, GCHandleType.Pinned);
    }

    public static string GetStringFromHandle(nint strPtr, int length)
    {
      // A zero length returns without reading strPtr.
      if (length == 0)
      {
        return string.Empty;
      }

      byte[] managed = new byte[length];
      Marshal.Copy(strPtr, managed, 0, length);
      return Encoding.UTF8.GetString(managed);
    }
  }
