/*
 * Reads a null-terminated ANSI string from a native pointer; a zero pointer gives null.
 */
using System;
using System.Runtime.InteropServices;

namespace GalvaRia.Util;

  public static class IntPtrExtensions
  {
    public static string IntptrToStr(this IntPtr intPtr)
    {
      return Marshal.PtrToStringAnsi(intPtr);
    }
  }
