using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// AI投顾研报页面补丁。
/// </summary>
internal sealed class AiF10ThemePatch : CalreVioWebPagePatch
{
    /// <summary>
    /// AI研报网页使用的固定 HTTPS Origin。
    /// </summary>
    private const string PageOrigin = "https://data.vendor.example";

    /// <summary>
    /// AI研报页面固定路径。
    /// </summary>
    private const string PagePath = "/f10-pluto/index.html";

    /// <summary>
    /// 获取补丁名称。
    /// </summary>
    public string Name => "f10.ai-theme";

    /// <summary>
    /// 判断地址是否为AI研报主页面。
    /// </summary>
    public bool Matches( Uri? uri )
        => uri is not null
            && uri.IsAbsoluteUri
            && uri.GetLeftPart( UriPartial.Authority ).Equals( PageOrigin, StringComparison.OrdinalIgnoreCase )
            && uri.AbsolutePath.Equals( PagePath, StringComparison.Ordinal );

    /// <summary>
    /// 构建文档加载前脚本。
    /// </summary>
    public string BuildDocumentStartScript()
        => """
(function () {
  if (window !== window.top || location.origin !== 'https://data.vendor.example'
      || location.pathname !== '/f10-pluto/index.html' || window.__galvariaAiF10ThemeBound) return;

  window.__galvariaAiF10ThemeBound = true;
  const storageKey = 'vueuse-color-scheme';
  let currentScheme;

  function applyScheme(scheme) {
    if (scheme !== 'light' && scheme !== 'dark') return;
    currentScheme = scheme;
    document.documentElement?.classList.toggle('dark', scheme === 'dark');
    document.documentElement?.classList.toggle('light', scheme === 'light');

    try {
      const storage = window.localStorage;
      storage.setItem(storageKey, scheme);
      // 同文档写入不会触发 storage，显式通知网页 VueUse 的主题状态。
      window.dispatchEvent(new StorageEvent('storage', { key: storageKey, newValue: scheme, storageArea: storage }));
    } catch {}
  }

  window.addEventListener('galvaria-theme-changed', event => applyScheme(event.detail?.colorScheme));
  // 网页自己的启动脚本可能用已有皮肤 Cookie 覆盖首屏设置。
  document.addEventListener('DOMContentLoaded', () => {
    applyScheme(currentScheme);
    if (new URLSearchParams(location.search).get('client') !== 'mac') return;
    const style = document.createElement('style');
    // PageLogo 中的行情来自一次性网页快照。保留标识和切股按钮，隐藏行情行。
    style.textContent = '.nav-list > .absolute > .flex-common.gap-1 { display: none !important; }';
    document.head.appendChild(style);
  }, { once: true });
  window.__galvariaBridge?.call('GalvaRia.getTheme', {}).then(theme => {
    if (currentScheme === undefined) applyScheme(theme?.colorScheme);
  }).catch(() => {});
})();
""";
}
