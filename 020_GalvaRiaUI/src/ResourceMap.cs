/*
 * Looks up typed resources from the running Avalonia application by string key and folds every
 * failure into a default result. FindResourceAs returns the value or default, while the
 * TryFindResource pair funnels into TryFindResourceCore and reports success through a bool. All of
 * them need Application.Current to be set, and all swallow exceptions thrown by the lookup.
 */
using Avalonia;
using Avalonia.Controls;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.UI
{
    /// <summary>
    /// 资源映射类，提供从Avalonia应用程序资源中查找指定类型资源的功能。
    /// </summary>
    public class ResourceMap
    {
        /// <summary>
        /// 查找资源
        /// </summary>
        /// <typeparam name="ActualType"></typeparam>
        /// <param name="resource_key"></param>
        /// <returns></returns>
        [return: MaybeNull]
        public static ActualType FindResourceAs<ActualType>(string resource_key)
        {
            // A null or empty key returns default without touching the application.
            if (string.IsNullOrEmpty(resource_key))
            {
                return default;
            }

            Application? appInstance = Application.Current;

            if (appInstance == null)
            {
                return default;
            }

            try
            {
                // A resource that exists but has another type, or is null, fails the is check and
                // reads as missing.
                if (appInstance.TryFindResource(resource_key, out var result)
                    && result is ActualType actualResult)
                {
                    return actualResult;
                }
            }
            catch
            {
                // 资源不存在时保持返回默认值，由调用方使用业务侧兜底逻辑处理。
            }

            // For value types, default cannot be told apart from a real value:
            // FindResourceAs<double> gives 0 both for a missing key and for a stored 0, so use
            // TryFindResource there.
            return default;
        }

        /// <summary>
        /// 查找资源，存在返回 true。
        /// </summary>
        public static bool TryFindResource<ActualType>(string resource_key, [MaybeNullWhen(false)] out ActualType result)
        {
            return TryFindResourceCore(resource_key, logMissing: true, out result);
        }

        /// <summary>
        /// 静默查找资源，不输出缺失日志。
        /// </summary>
        public static bool TryFindResourceQuiet<ActualType>(string resource_key, [MaybeNullWhen(false)] out ActualType result)
        {
            return TryFindResourceCore(resource_key, logMissing: false, out result);
        }

        /// <summary>
        /// Assigns result before any exit, as the out parameter requires, so every false return
        /// leaves it at default.
        /// </summary>
        private static bool TryFindResourceCore<ActualType>(string resource_key, bool logMissing, [MaybeNullWhen(false)] out ActualType result)
        {
            result = default;
            if (string.IsNullOrEmpty(resource_key))
            {
                return false;
            }

            Application? appInstance = Application.Current;
            if (appInstance == null)
            {
                return false;
            }

            try
            {
                if (appInstance.TryFindResource(resource_key, out var resource) && resource is ActualType typed)
                {
                    result = typed;
                    return true;
                }
            }
            catch
            {
                // 防止资源系统未初始化等情况导致控件构造阶段异常。
            }

            return false;
        }

        [Conditional("DEBUG")]
        private static void TraceMissingResource<ActualType>(string resourceKey)
        {
            var expectedType = typeof(ActualType).Name;
            Debug.WriteLine($"[GalvaRia_UI] Resource missing. key={resourceKey}, expectedType={expectedType}.");
        }
    }
}
