/*
 * Plain settings and event-argument holders for paint grid components: a DIY-widget flag, the
 * selected-securities event payload and the grid feature configuration.
 */
using Avalonia.Controls;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.SecurityPaintGrid
{
  public class GridComponentBaseParams
  {
    public bool IsDiyWidget { get; set; }
  }

  public class SelectedSecuritiesArgs : DataGridBaseEventArgs
  {
    public GalvaRia.Interface.Selection.SecuritySelectionSource SelectionSource { get; }
    public List<Security> SelectedSecurities { get; set; }
    public int SelectedBeginIndex { get; set; }
    /// <summary>
    /// SelectionSource defaults to user interaction and is read-only afterwards; the list is stored
    /// as passed, not copied.
    /// </summary>
    public SelectedSecuritiesArgs(List<Security> securities, int beginIndex, GalvaRia.Interface.Selection.SecuritySelectionSource selectionSource = GalvaRia.Interface.Selection.SecuritySelectionSource.UserInteraction)
    {
      SelectedSecurities = securities;
      SelectedBeginIndex = beginIndex;
      SelectionSource = selectionSource;
    }
  }

  /// <summary>
  /// Every flag defaults to false, so each feature stays off until it is set; CurrentWatchListType
  /// takes the enum's default value.
  /// </summary>
  public class PaintGridConfig
  {
    //表格是否支持標的重複
    public bool IsSupportSecurityRepeatable { get; set; }

    //是否不需要連線server,使用本地主檔的價格做初始化填充表格
    public bool UseLocalQuoteSnapshot { get; set; }

    //是否支持欄位表頭設定
    public bool IsSupportColumnHeaderSetting { get; set; }

    //是否支持新增標的選單項
    public bool IsSupportAddSecurityMenuIten { get; set; }

    public bool IsSupportAddArbitrageMenuItem { get; set; }

    public bool IsSupportMarkSortMenuItem { get; set; }

    public bool IsSupportSmallWindowGridScroll { get; set; }

    //是否從diy頁面過來
    public bool IsFromDiyWidget { get; set; }

    //是否從期貨小視窗過來
    public bool IsFromFuturesSmallWindow { get; set; }

    //是否從主力連結頁過來
    public bool IsFromMainContractPage { get; set; }
    /// <summary>
    /// The explicit default equals the property's implicit zero value, so it changes nothing.
    /// </summary>
    public WatchListType CurrentWatchListType { get; set; } = default;
  }
}
