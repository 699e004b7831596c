/*
 * Four downsampling method choices; Lttb, the zero value, is the default.
 */
namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 枚举类型定义。
/// </summary>
public enum DownsamplingMethod
{
    Lttb,
    M4,
    Average,
    NthPoint
}
