/*
 * Supplies the feedback page with a fixed product code and product id, limits injection to a fixed
 * case-insensitive set of root hosts, and builds two JavaScript snippets. Both snippets fill
 * missing defaults into two shared window objects, `__galvariaBridgeBootstrap` and
 * `__galvariaFeedbackBootstrap`. They then give `window.$productId` a value when it is empty and
 * install a `$productId` accessor on `Object.prototype`. Any object without its own `$productId`
 * reads the page value through that accessor. The runtime snippet repeats the injection-time work
 * once per page behind a version marker, and both snippets report success in
 * `window.__galvariaFeedbackProductIdInstalled`.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalvaRia.CompositeControl
{
    // ============================================================
    // 功能反馈页桥接对象
    // ------------------------------------------------------------
    // 功能：
    // 1. 为旧版反馈页提供与 `$productId` 页面级全局默认值兼容的最小 bootstrap；
    // 2. 当前不额外桥接登录、订阅或复制协议，仅保持反馈页现有 HTTP 请求模式；
    // 3. 通过根文档候选 host 白名单限制共享桥接对象的加载范围。
    // ============================================================
    internal sealed class GalvaRiaFeedbackWebBridgeObject : GalvaRiaWebBridgeObjectBase
    {
        // ============================================================
        // 常量定义
        // ------------------------------------------------------------
        // 说明：这些值是旧版反馈页的固定平台标识。
        // ============================================================
        private const string FeedbackProductCode = "qht_pc";
        /// <summary>
        /// Both constants are pasted between single quotes in the generated scripts, so they must
        /// never contain a quote or a backslash, or the emitted JavaScript breaks.
        /// </summary>
        private const string FeedbackProductId = "7";
        // ============================================================
        // 允许注入反馈页 bridge 的候选 host 集合
        // ------------------------------------------------------------
        // 约束：
        // 1. 列表可持续扩展，但仅允许增加真实反馈页 host；
        // 2. 未知 host 默认不注入。
        // ============================================================
        private static readonly HashSet<string> AllowedHostsList = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "sp.quotehub.example",
            "eq.quotehub.example",
            "quotehub.example"
        };

        // 对象名固定为 `Feedback`。
        public override string Name => "Feedback";

        // ============================================================
        // 反馈页需要一个稳定的平台标识默认值。
        // ------------------------------------------------------------
        // 处理逻辑：
        // 1. `productCode` 按旧版页面请求串写死为 `qht_pc`；
        // 2. `productId` 按旧版页面请求串写死为 `7`；
        // 3. 当前不声明经纪商 ID。
        // ============================================================
        protected override GalvaRiaLegacyBridgeBootstrap LegacyBootstrap =>
            new GalvaRiaLegacyBridgeBootstrap(FeedbackProductCode, FeedbackProductId, null);

        // ============================================================
        // 根文档允许候选的 host
        // ------------------------------------------------------------
        // 说明：反馈页专属过滤列表。
        // ============================================================
        protected override System.Collections.Generic.IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

        // ============================================================
        // 注入期 bootstrap
        // ------------------------------------------------------------
        // 说明：反馈页源码读 `window.$productId` 时，不应在根 bridge 加载时被空值抹掉。
        // 这段脚本只补输入默认值，不做任何页面态判断。
        // ============================================================
        protected override string BuildBootstrapScript()
        {
            // The builder collects one immediately invoked function, so `bridgeBootstrap`,
            // `feedbackBootstrap` and the helpers stay local. Only the properties it assigns on
            // window are visible to the page.
            var builder = new StringBuilder();

            builder.AppendLine("(function () {");
            // An existing shared bootstrap is reused only when it is an object. The leading
            // truthiness test rejects null, which `typeof` would report as 'object'. A string or
            // number in that slot is replaced by a fresh `{}`.
            builder.AppendLine("  var bridgeBootstrap = window.__galvariaBridgeBootstrap && typeof window.__galvariaBridgeBootstrap === 'object'");
            builder.AppendLine("    ? window.__galvariaBridgeBootstrap");
            builder.AppendLine("    : {};");
            // Only falsy fields are filled, so a value already set by another bridge or by the
            // page wins. An empty string counts as missing and receives the default.
            builder.AppendLine("  if (!bridgeBootstrap.productCode) {");
            builder.AppendLine("    bridgeBootstrap.productCode = '" + FeedbackProductCode + "';");
            builder.AppendLine("  }");
            builder.AppendLine("  if (!bridgeBootstrap.productId) {");
            builder.AppendLine("    bridgeBootstrap.productId = '" + FeedbackProductId + "';");
            builder.AppendLine("  }");
            // Writing back publishes the fresh object when one was created; when the object
            // already existed this reassigns the same reference.
            builder.AppendLine("  window.__galvariaBridgeBootstrap = bridgeBootstrap;");
            builder.AppendLine();
            // The feedback bootstrap copies from the shared bootstrap, not from the constants. If
            // the shared object already held another productId, the feedback object inherits that
            // one.
            builder.AppendLine("  var feedbackBootstrap = window.__galvariaFeedbackBootstrap && typeof window.__galvariaFeedbackBootstrap === 'object'");
            builder.AppendLine("    ? window.__galvariaFeedbackBootstrap");
            builder.AppendLine("    : {};");
            builder.AppendLine("  if (!feedbackBootstrap.productCode) {");
            builder.AppendLine("    feedbackBootstrap.productCode = bridgeBootstrap.productCode;");
            builder.AppendLine("  }");
            builder.AppendLine("  if (!feedbackBootstrap.productId) {");
            builder.AppendLine("    feedbackBootstrap.productId = bridgeBootstrap.productId;");
            builder.AppendLine("  }");
            builder.AppendLine("  window.__galvariaFeedbackBootstrap = feedbackBootstrap;");
            builder.AppendLine();
            // Reads the shared value first, then the feedback value, then ''. After the fills
            // above both are normally non-empty, so '' only appears if the page later clears them.
            builder.AppendLine("  function readGlobalProductId() {");
            builder.AppendLine("    return bridgeBootstrap.productId || feedbackBootstrap.productId || '';");
            builder.AppendLine("  }");
            // Redefining `$productId` as a plain writable data property replaces any accessor
            // already on window. If defineProperty throws, for example on a non-configurable
            // existing property, a plain assignment is tried and its failure is swallowed.
            builder.AppendLine("  function writeWindowProductIdValue(value) {");
            builder.AppendLine("    try {");
            builder.AppendLine("      Object.defineProperty(window, '$productId', {");
            builder.AppendLine("        configurable: true,");
            builder.AppendLine("        enumerable: true,");
            builder.AppendLine("        writable: true,");
            builder.AppendLine("        value: value");
            builder.AppendLine("      });");
            builder.AppendLine("    } catch (error) {");
            builder.AppendLine("      try { window.$productId = value; } catch (assignError) {}");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            // Null and undefined become '' and anything else becomes a string. All three copies
            // stay in step: writing 12 stores '12' in both bootstrap objects and on window.
            builder.AppendLine("  function writeGlobalProductId(value) {");
            builder.AppendLine("    var normalized = value == null ? '' : String(value);");
            builder.AppendLine("    bridgeBootstrap.productId = normalized;");
            builder.AppendLine("    feedbackBootstrap.productId = normalized;");
            builder.AppendLine("    writeWindowProductIdValue(normalized);");
            builder.AppendLine("  }");
            // Gives the receiver its own data property, which then shadows the prototype accessor
            // for that object. Primitives, null and `Object.prototype` are refused so the accessor
            // itself is never overwritten by a data property. The return value reports whether
            // either write path succeeded.
            builder.AppendLine("  function defineOwnProductId(receiver, value) {");
            builder.AppendLine("    if (!receiver || (typeof receiver !== 'object' && typeof receiver !== 'function') || receiver === Object.prototype) {");
            builder.AppendLine("      return false;");
            builder.AppendLine("    }");
            builder.AppendLine("    try {");
            builder.AppendLine("      Object.defineProperty(receiver, '$productId', {");
            builder.AppendLine("        configurable: true,");
            builder.AppendLine("        enumerable: true,");
            builder.AppendLine("        writable: true,");
            builder.AppendLine("        value: value");
            builder.AppendLine("      });");
            builder.AppendLine("      return true;");
            // When defineProperty is refused, a plain assignment is attempted. False is returned
            // only if that throws as well.
            builder.AppendLine("    } catch (error) {");
            builder.AppendLine("      try {");
            builder.AppendLine("        receiver.$productId = value;");
            builder.AppendLine("        return true;");
            builder.AppendLine("      } catch (assignError) {");
            builder.AppendLine("        return false;");
            builder.AppendLine("      }");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            // A non-configurable `$productId` already on `Object.prototype` cannot be redefined.
            // That case returns true without installing anything, so the installed flag treats it
            // as present.
            builder.AppendLine("  function installPrototypeProductIdFallback() {");
            builder.AppendLine("    try {");
            builder.AppendLine("      var descriptor = Object.getOwnPropertyDescriptor(Object.prototype, '$productId');");
            builder.AppendLine("      if (descriptor && !descriptor.configurable) {");
            builder.AppendLine("        return true;");
            builder.AppendLine("      }");
            builder.AppendLine("      Object.defineProperty(Object.prototype, '$productId', {");
            builder.AppendLine("        configurable: true,");
            // Non-enumerable, so `for...in` loops over ordinary objects do not suddenly list
            // `$productId`.
            builder.AppendLine("        enumerable: false,");
            builder.AppendLine("        get: function () {");
            // Every object without its own `$productId` reads the window value through here. When
            // window holds null, undefined or '', it reads the bootstrap value instead. Example:
            // window '' and shared '7' gives '7'.
            builder.AppendLine("          return window.$productId == null || window.$productId === '' ? readGlobalProductId() : window.$productId;");
            builder.AppendLine("        },");
            builder.AppendLine("        set: function (value) {");
            builder.AppendLine("          var normalized = value == null ? '' : String(value);");
            builder.AppendLine("          // 组件实例自己写入 `$productId` 时，只落到对象自身，不再反向污染页面级默认平台值。");
            // Assigning through an inheriting object creates an own property on that object, so
            // later reads on it bypass this getter. Only a falsy receiver or window itself updates
            // the page-wide value.
            builder.AppendLine("          if (this && this !== window) {");
            builder.AppendLine("            defineOwnProductId(this, normalized);");
            builder.AppendLine("            return;");
            builder.AppendLine("          }");
            builder.AppendLine("          writeGlobalProductId(normalized);");
            builder.AppendLine("        }");
            builder.AppendLine("      });");
            builder.AppendLine("      return true;");
            builder.AppendLine("    } catch (error) {");
            builder.AppendLine("      return false;");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            builder.AppendLine();
            // An existing non-empty page value is kept. Example: if the page already set
            // `$productId` to '3', it stays '3' and only the accessor is added.
            builder.AppendLine("  if (window.$productId == null || window.$productId === '') {");
            builder.AppendLine("    writeWindowProductIdValue(readGlobalProductId());");
            builder.AppendLine("  }");
            // The own property on window is settled before the prototype accessor is installed.
            // The getter reads `window.$productId`, and window's own data property keeps that read
            // from reaching the accessor again.
            builder.AppendLine("  var prototypeInstalled = installPrototypeProductIdFallback();");
            // The flag is true only when window ends up with an own `$productId` and the prototype
            // step reported success.
            builder.AppendLine("  window.__galvariaFeedbackProductIdInstalled =");
            builder.AppendLine("    !!Object.getOwnPropertyDescriptor(window, '$productId') && prototypeInstalled;");
            // Append rather than AppendLine, so the script ends without a trailing newline.
            builder.Append("})();");

            // The string is rebuilt on every call; nothing is cached.
            return builder.ToString();
        }

        // ============================================================
        // 页面内追补 hook
        // ------------------------------------------------------------
        // 带版本标记，只执行一次；重新补齐共享 bootstrap 与 `$productId` 兼容逻辑。
        // ============================================================
        protected override string BuildRuntimeAugmentationScript()
        {
            // Produces the in-page hook. It has the same structure as the injection script but
            // runs only once per page because of the version marker.
            var builder = new StringBuilder();

            builder.AppendLine("(function () {");
            // The marker is compared and then set before any other work. Any further run with the
            // same marker returns at once, even if this run later fails. A behaviour change needs
            // both '1.0' strings changed together.
            builder.AppendLine("  if (window.__galvariaFeedbackCompatibilityVersion === '1.0') {");
            builder.AppendLine("    return;");
            builder.AppendLine("  }");
            builder.AppendLine("  window.__galvariaFeedbackCompatibilityVersion = '1.0';");
            builder.AppendLine();
            // ============================================================
            // bridgeBootstrap / feedbackBootstrap 声明
            // ------------------------------------------------------------
            // 兜底值沿用旧版页面默认值，只有共享 bootstrap 缺失时才会真正起到作用。
            // ============================================================
            builder.AppendLine("  var bridgeBootstrap = window.__galvariaBridgeBootstrap && typeof window.__galvariaBridgeBootstrap === 'object'");
            builder.AppendLine("    ? window.__galvariaBridgeBootstrap");
            builder.AppendLine("    : {};");
            // These fills follow the same falsy-only rule as the injection script, so they change
            // nothing when that script already ran on this page.
            builder.AppendLine("  if (!bridgeBootstrap.productCode) {");
            builder.AppendLine("    bridgeBootstrap.productCode = '" + FeedbackProductCode + "';");
            builder.AppendLine("  }");
            builder.AppendLine("  if (!bridgeBootstrap.productId) {");
            builder.AppendLine("    bridgeBootstrap.productId = '" + FeedbackProductId + "';");
            builder.AppendLine("  }");
            builder.AppendLine("  window.__galvariaBridgeBootstrap = bridgeBootstrap;");
            builder.AppendLine();
            builder.AppendLine("  var feedbackBootstrap = window.__galvariaFeedbackBootstrap && typeof window.__galvariaFeedbackBootstrap === 'object'");
            builder.AppendLine("    ? window.__galvariaFeedbackBootstrap");
            builder.AppendLine("    : {};");
            builder.AppendLine("  if (!feedbackBootstrap.productCode) {");
            builder.AppendLine("    feedbackBootstrap.productCode = bridgeBootstrap.productCode;");
            builder.AppendLine("  }");
            builder.AppendLine("  if (!feedbackBootstrap.productId) {");
            builder.AppendLine("    feedbackBootstrap.productId = bridgeBootstrap.productId;");
            builder.AppendLine("  }");
            builder.AppendLine("  window.__galvariaFeedbackBootstrap = feedbackBootstrap;");
            builder.AppendLine();
            // ============================================================
            // productId 写入 / 兼容 helper
            // ------------------------------------------------------------
            // 缺失时回退到反馈页 bootstrap 的平台标识。
            // ============================================================
            builder.AppendLine("  function writeWindowProductIdValue(value) {");
            builder.AppendLine("    try {");
            builder.AppendLine("      Object.defineProperty(window, '$productId', {");
            builder.AppendLine("        configurable: true,");
            builder.AppendLine("        enumerable: true,");
            builder.AppendLine("        writable: true,");
            builder.AppendLine("        value: value");
            builder.AppendLine("      });");
            builder.AppendLine("    } catch (error) {");
            builder.AppendLine("      try { window.$productId = value; } catch (assignError) {}");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            builder.AppendLine("  function writeGlobalProductId(value) {");
            builder.AppendLine("    var normalized = value == null ? '' : String(value);");
            builder.AppendLine("    bridgeBootstrap.productId = normalized;");
            builder.AppendLine("    feedbackBootstrap.productId = normalized;");
            builder.AppendLine("    writeWindowProductIdValue(normalized);");
            builder.AppendLine("  }");
            builder.AppendLine("  function defineOwnProductId(receiver, value) {");
            builder.AppendLine("    if (!receiver || (typeof receiver !== 'object' && typeof receiver !== 'function') || receiver === Object.prototype) {");
            builder.AppendLine("      return false;");
            builder.AppendLine("    }");
            builder.AppendLine("    try {");
            builder.AppendLine("      Object.defineProperty(receiver, '$productId', {");
            builder.AppendLine("        configurable: true,");
            builder.AppendLine("        enumerable: true,");
            builder.AppendLine("        writable: true,");
            builder.AppendLine("        value: value");
            builder.AppendLine("      });");
            builder.AppendLine("      return true;");
            builder.AppendLine("    } catch (error) {");
            builder.AppendLine("      try {");
            builder.AppendLine("        receiver.$productId = value;");
            builder.AppendLine("        return true;");
            builder.AppendLine("      } catch (assignError) {");
            builder.AppendLine("        return false;");
            builder.AppendLine("      }");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            builder.AppendLine("  function installPrototypeProductIdFallback() {");
            builder.AppendLine("    try {");
            builder.AppendLine("      var descriptor = Object.getOwnPropertyDescriptor(Object.prototype, '$productId');");
            builder.AppendLine("      if (descriptor && !descriptor.configurable) {");
            builder.AppendLine("        return true;");
            builder.AppendLine("      }");
            builder.AppendLine("      Object.defineProperty(Object.prototype, '$productId', {");
            builder.AppendLine("        configurable: true,");
            builder.AppendLine("        enumerable: false,");
            builder.AppendLine("        get: function () {");
            // This getter falls back to `feedbackBootstrap.productId` directly, not to the
            // shared-first order used at injection time. If the two objects hold different ids,
            // the value read can differ from the injection version.
            builder.AppendLine("          return window.$productId == null || window.$productId === '' ? feedbackBootstrap.productId : window.$productId;");
            builder.AppendLine("        },");
            builder.AppendLine("        set: function (value) {");
            builder.AppendLine("          var normalized = value == null ? '' : String(value);");
            // The same split as at injection: instance writes stay on the instance, and only
            // writes whose receiver is window or falsy reach the shared and feedback objects.
            builder.AppendLine("          if (this && this !== window) {");
            builder.AppendLine("            defineOwnProductId(this, normalized);");
            builder.AppendLine("            return;");
            builder.AppendLine("          }");
            builder.AppendLine("          writeGlobalProductId(normalized);");
            builder.AppendLine("        }");
            builder.AppendLine("      });");
            builder.AppendLine("      return true;");
            builder.AppendLine("    } catch (error) {");
            builder.AppendLine("      return false;");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            builder.AppendLine();
            // Only a null, undefined or empty window value is replaced. The fallback source here
            // is the feedback bootstrap, not the shared-first lookup.
            builder.AppendLine("  if (window.$productId == null || window.$productId === '') {");
            // ------------------------------------------------------------
            // 写入当前有效的平台标识
            // ------------------------------------------------------------
            builder.AppendLine("    writeWindowProductIdValue(feedbackBootstrap.productId);");
            builder.AppendLine("  }");
            // If the injection-time accessor is still configurable, it is redefined here. From
            // then on its getter and setter use this run's bootstrap references.
            builder.AppendLine("  var prototypeInstalled = installPrototypeProductIdFallback();");
            builder.AppendLine("  window.__galvariaFeedbackProductIdInstalled =");
            builder.AppendLine("    !!Object.getOwnPropertyDescriptor(window, '$productId') && prototypeInstalled;");
            builder.Append("})();");

            // Like the injection script, this string is built fresh on each call.
            return builder.ToString();
        }
    }
}
