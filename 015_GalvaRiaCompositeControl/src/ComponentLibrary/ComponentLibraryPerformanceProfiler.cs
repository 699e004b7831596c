/*
 * Wraps a Stopwatch in a disposable struct, so a using block can time a synchronous operation and
 * the elapsed time can be read afterwards.
 */
using System.Diagnostics;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 组件设计语言变量库的轻量性能诊断探针。
/// </summary>
internal static class ComponentLibraryPerformanceProfiler
{
    /// <summary>
    /// 测量一段同步操作耗时。
    /// </summary>
    public static TimedOperation Measure(string name)
    {
        return new TimedOperation(name);
    }

    internal readonly struct TimedOperation : System.IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch;

        public TimedOperation(string name)
        {
            _name = name;
            // Timing starts at construction, so Measure belongs right before the measured work.
            _stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// 读取耗时，供组件设计语言变量库诊断排查使用。
        /// </summary>
        public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;

        public void Dispose()
        {
            // Stopping fixes ElapsedMilliseconds; a read before Dispose returns the running time.
            _stopwatch.Stop();
        }
    }
}
