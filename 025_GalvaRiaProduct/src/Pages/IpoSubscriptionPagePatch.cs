/*
 * Patches the IPO subscription page shown inside the embedded WebView. Matches decides which
 * navigations it applies to, and BuildNavigationCompletedScript returns one fixed script to run
 * after navigation completes. That script injects a style element into the page, and also into the
 * bond iframe when that frame is same-origin and at /ipo/bond/. It turns each scrolling table
 * container into a focusable, labelled region and resets its scroll position when rows are
 * replaced.
 */
using GalvaRia.CompositeControl;

namespace GalvaRia.Product.Pages;

internal sealed class IpoSubscriptionPagePatch : CalreVioWebPagePatch
{
    /// <summary>
    /// Matches ignores queries, so any query on the same scheme, host and path is patched too.
    /// </summary>
    public const string PageUrl = "https://data.10jqka.com.cn/ipo/xgsgyzq/client/?isclient=1";

    // Adapt this official page to the embedded WebView:
    //  - hide its chrome so its own tabs are the only navigation;
    //  - confine both paged sticky-header tables to their own scroll regions;
    //  - reset that confined scroller when the upstream code replaces a table.
    private const string Script = """
(function () {
  var tableArea = document.getElementById('maincont');
  if (!tableArea || document.getElementById('galvaria-ipo-style')) { return; }

  var viewport = `
    html:root, body {
      min-width: 0 !important;
      height: 100%;
      margin: 0;
    }
    body { overflow: hidden; }
  `;
  var style = document.createElement('style');
  style.id = 'galvaria-ipo-style';
  style.textContent = viewport + `
    #wrap {
      box-sizing: border-box;
      display: flex;
      flex-direction: column;
      width: 100%;
      height: 100%;
      min-width: 0;
      margin: 0;
      padding: 0 12px 8px;
    }
    #wrap > .page_nav, .tab-box > .dx, .tab-box > .tab::after,
    #maincont .fixbar { display: none !important; }
    .tab-box { flex: none; }
    .tab-box > .tab {
      display: flex;
      float: none;
      overflow-x: auto;
    }
    .tab-box .tab > a { flex: none; white-space: nowrap; }
    #maincont, #iframeMaincont {
      flex: 1 1 auto;
      width: 100% !important;
      min-height: 0;
      margin: 0;
      overflow: auto;
      overscroll-behavior: contain;
    }
    #maincont:focus-visible {
      outline: auto;
      outline-offset: -1px;
    }
    #iframeMaincont { overflow: hidden; }
    #iframeContent {
      display: block;
      width: 100% !important;
      height: 100% !important;
      min-height: 0 !important;
    }
    #maincont #maintable { margin: 0; }
    #maincont #maintable:has(th:nth-child(12)) { min-width: 1140px; }
    #maintable thead { position: sticky; top: 0; z-index: 1; }
    #maintable td { white-space: nowrap; }
    #maintable td.tl { white-space: normal; }
    #maincont .m_page { height: auto; }
  `;
  document.head.appendChild(style);
  tableArea.tabIndex = 0;
  tableArea.setAttribute('role', 'region');
  tableArea.setAttribute('aria-label', '新股申购表格');

  var bondFrame = document.getElementById('iframeContent');
  function adaptBondFrame() {
    // The upstream page already loads this same-site iframe and keeps ownership of its navigation.
    var bondDocument;
    try {
      bondDocument = bondFrame.contentWindow.document;
      if (bondDocument.location.origin !== location.origin || bondDocument.location.pathname !== '/ipo/bond/') { return; }
    } catch {
      return;
    }
    var container = bondDocument.getElementById('bondContainer');
    if (!container || bondDocument.getElementById('galvaria-bond-style')) { return; }
    var bondStyle = bondDocument.createElement('style');
    bondStyle.id = 'galvaria-bond-style';
    bondStyle.textContent = viewport + `
      #bondContainer {
        width: 100%;
        height: 100%;
        margin: 0;
        overflow: auto;
        overscroll-behavior: contain;
      }
      #bondContainer:focus-visible {
        outline: auto;
        outline-offset: -1px;
      }
      #bondContainer .table-cont-wrap, #bondContainer .table-pager-wrap {
        box-sizing: border-box;
        width: 100%;
        margin: 0;
      }
      #bondContainer .table-cont-wrap table {
        width: 100%;
        min-width: 1050px;
      }
      #bondContainer thead { position: sticky; top: 0; z-index: 1; }
      #bondContainer tbody td { white-space: nowrap; }
      #bondContainer .number-cont { z-index: 2; }
    `;
    bondDocument.head.appendChild(bondStyle);
    container.tabIndex = 0;
    container.setAttribute('role', 'region');
    container.setAttribute('aria-label', '可转债申购表格');
    var rows = container.querySelector('.data-cont');
    if (rows) {
      new MutationObserver(function () { container.scrollTop = 0; }).observe(rows, { childList: true });
    }
  }
  if (bondFrame) {
    bondFrame.addEventListener('load', adaptBondFrame);
    adaptBondFrame();
  }

  // The upstream paging and sorting code replaces the table and scrolls the document.
  // Reset the embedded scroll region instead, preserving the user's horizontal position.
  new MutationObserver(function () {
    tableArea.scrollTop = 0;
  }).observe(tableArea, { childList: true });
})();
""";

    /// <summary>
    /// Fixed identifier string for this patch.
    /// </summary>
    public string Name => "market.ipo-subscription";

    /// <summary>
    /// Host and path are compared as exact strings, the path must end with a slash, and relative
    /// URIs never match.
    /// </summary>
    public bool Matches(Uri uri) => uri is
    {
        IsAbsoluteUri: true, Scheme: "https",
        Host: "data.10jqka.com.cn", AbsolutePath: "/ipo/xgsgyzq/client/"
    };

    /// <summary>
    /// The same script is returned every time and may run after each completed navigation. Its
    /// style-element id check makes repeat runs return early, and it also returns at once on pages
    /// without #maincont. Inside it, min-height: 0 lets the flex child shrink and scroll instead of
    /// growing the page. The 1140px minimum width applies only to tables with at least twelve
    /// columns. The bond frame is adapted again on every load event because reloading replaces its
    /// document. Cross-origin access to that frame throws and is caught.
    /// </summary>
    public string BuildNavigationCompletedScript() => Script;
}
