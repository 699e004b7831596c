/*
 * Resolves the native library names used by this assembly's P/Invoke declarations on macOS. It
 * loads the CTP wrapper dylib from the application base directory, and for the FST and Condition
 * libraries it returns the handles already held in the static fields. EnsureRegistered must run
 * before the first call into those imports, because the runtime consults this resolver only once
 * it is registered. LoadFromBaseDir loads from the same directory but throws instead of returning
 * zero.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalvaRia.TradeAdapter.Native.CtpNative
{
    /// <summary>
    /// macOS 本地库解析器 - 处理 dylib 动态库加载
    /// </summary>
    internal static class MacNativeLibraryResolver
    {
        private static int _registered = 0;
        
        // CTP 库句柄
        internal static nint CtpWrapperHandle = IntPtr.Zero;
        
        // FST 库句柄
        internal static nint FstHandle = IntPtr.Zero;
        
        // Condition 库句柄
        internal static nint ConditionWrapHandle = IntPtr.Zero;

        /// <summary>
        /// 注册 DllImportResolver，只执行一次
        /// </summary>
        internal static void EnsureRegistered()
        {
            // CompareExchange flips the flag from 0 to 1 atomically, so only the first caller
            // registers; a second SetDllImportResolver on the same assembly would throw
            // InvalidOperationException.
            if (Interlocked.CompareExchange(ref _registered, 1, 0) == 0)
            {
                NativeLibrary.SetDllImportResolver(typeof(MacNativeLibraryResolver).Assembly, Resolve);
            }
        }

        private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // CTP 库
            if (libraryName == "libctpwrapper")
            {
                if (CtpWrapperHandle != IntPtr.Zero)
                    return CtpWrapperHandle;
                
                // 从 BaseDir 加载
                string path = Path.Combine(AppContext.BaseDirectory, "libctpwrapper.dylib");
                if (File.Exists(path) && NativeLibrary.TryLoad(path, out nint h))
                    return h;
            }

            // FST 库
            if (libraryName == "libfst.dylib" && FstHandle != IntPtr.Zero)
                return FstHandle;

            // Condition 库
            if (libraryName == "libConditionCppWrap.dylib" && ConditionWrapHandle != IntPtr.Zero)
                return ConditionWrapHandle;

            // Zero tells the runtime to fall back to its default probing for this name, which is
            // also what happens when libctpwrapper.dylib is missing or fails to load.
            return IntPtr.Zero;
        }

        /// <summary>
        /// 从应用基础目录加载动态库
        /// </summary>
        internal static nint LoadFromBaseDir(string libraryName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, libraryName);
            if (!File.Exists(path))
                throw new DllNotFoundException("Native library not found: " + path);

            if (!NativeLibrary.TryLoad(path, out nint h) || h == IntPtr.Zero)
                throw new DllNotFoundException("Failed to load native library: " + path);

            return h;
        }
    }
}
