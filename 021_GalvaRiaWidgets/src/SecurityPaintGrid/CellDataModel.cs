/*
 * Holds one grid cell's display state and turns theme brush keys into brushes for painting. The
 * foreground brush is looked up in Themes.Brushes from a normalized key and remapped when the text
 * is disabled. The result is cached until the raw key or the disabled flag changes. The background
 * key works as a short highlight: a caller resets the counter with ResetBackgroundTimer, then
 * calls the timer method on each tick, and that method clears the key after a few ticks.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets.SecurityPaintGrid;

public class CellDataModel : IPaintGridCellModel
{
    private int _timeCount;
    private IBrush? _cachedForegroundBrush;
    private string? _cachedForegroundKey;
    private bool _cachedIsTextDisabled;

    public bool IsTextDisabled { get; set; }
    public string ForegroundBrushKey { get; set; }
    public IBrush? ForegroundBrush
    {
        get
        {
            // The cache is compared against the raw ForegroundBrushKey, not the normalized one. A
            // hit needs the same string and the same disabled flag as the read that filled it.
            if (_cachedForegroundBrush is not null
                && _cachedForegroundKey == ForegroundBrushKey
                && _cachedIsTextDisabled == IsTextDisabled)
            {
                return _cachedForegroundBrush;
            }

            var brushKey = NormalizeForegroundBrushKey(ForegroundBrushKey);
            // Disabled text maps rise keys to Brush.DataRise10, fall keys to Brush.DataFall10, and
            // blank or secondary-gray keys to Brush.TextTertiary. Any other key is used unchanged.
            if (IsTextDisabled)
            {
                // 禁用态不应继承上一帧的涨跌/普通文本色，统一退到灰阶文本色。
                if (brushKey is "Brush.DataRise" or "Brush.Red6")
                {
                    brushKey = "Brush.DataRise10";
                }
                else if (brushKey is "Brush.DataFall" or "Brush.Green6")
                {
                    brushKey = "Brush.DataFall10";
                }
                else if (string.IsNullOrEmpty(brushKey)
                    || brushKey is "Brush.TextSecondary"
                    || brushKey is "Brush.Gray8")
                {
                    brushKey = "Brush.TextTertiary";
                }
            }

            // A key that is still empty here only happens for enabled text, because disabled blank
            // keys became Brush.TextTertiary above; it paints as Brush.TextSecondary.
            var brush = string.IsNullOrEmpty(brushKey)
                ? Themes.Brushes["Brush.TextSecondary"]
                : Themes.Brushes[brushKey];
            _cachedForegroundBrush = brush;
            _cachedForegroundKey = ForegroundBrushKey;
            _cachedIsTextDisabled = IsTextDisabled;
            return brush;
        }
    }

    /// <summary>
    /// Blank or whitespace keys become an empty string, and other keys pass through
    /// LegacyBrushKeyNormalizer.
    /// </summary>
    private static string NormalizeForegroundBrushKey(string? brushKey)
    {
        if (string.IsNullOrWhiteSpace(brushKey))
        {
            return string.Empty;
        }
        return LegacyBrushKeyNormalizer.Normalize(brushKey);
    }
    public string BackgroundBrushKey { get; set; }
    public IBrush? BackgroundBrush
    {
        get
        {
            // With no background key there is no brush, so the cell gets no background fill.
            return string.IsNullOrEmpty(BackgroundBrushKey) ? null : Themes.Brushes[BackgroundBrushKey];
        }
    }
    public bool IsUnderLine { get; set; }
    public bool IsBold { get; set; }

    public QuoteField QuoteField { get; private set; }

    public Security Security { get; private set; }

    public Rect SecurityNameRect { get; set; } = new Rect(0, 0, 0, 0);
    public bool IsShowMainContractBorder { get; set; }
    public Rect CurrentCellRect { get; set; } = new Rect(0, 0, 0, 0);
    public string DisplayText { get; set; } = string.Empty;
    public int SecurityNameNumberBadgeIndex { get; set; } = -1;
    public string SecurityNameNoteBadgeText { get; set; } = string.Empty;
    public Rect SecurityNameNoteBadgeRect { get; set; }
    public double SourceData { get; set; } = double.NaN;
    public CellValueFormat? CellFormat { get; set; }
    /// <summary>
    /// Through the interface, a missing format reads as the default CellValueFormat.
    /// </summary>
    CellValueFormat IPaintGridCellModel.CellFormat { get => CellFormat ?? default; set => CellFormat = value; }

    public CellDataModel(QuoteField field, Security? security = null)
    {
        QuoteField = field;
        // A null security is replaced by Security.BadSecurity, so Security is never null after
        // construction.
        Security = security ?? Security.BadSecurity;
    }

    public void ResetBackgroundTimer()
    {
        _timeCount = 0;
    }

    /// <summary>
    /// Counts ticks only while a background key is set. After ResetBackgroundTimer, calls one to
    /// three return false. The fourth call pushes the count to 4, clears the key, resets the count
    /// and returns true so the caller can repaint.
    /// </summary>
    public bool SecurityPaintGirdWidget_BackgroundTimerEvent()
    {
        if (!string.IsNullOrEmpty(BackgroundBrushKey))
        {
            _timeCount++;
            if (_timeCount > 3)
            {
                BackgroundBrushKey = string.Empty;
                _timeCount = 0;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Forces the next ForegroundBrush read to look the brush up in Themes.Brushes again, even when
    /// the key and flag are unchanged.
    /// </summary>
    internal void InvalidateBrushCache()
    {
        _cachedForegroundBrush = null;
        _cachedForegroundKey = null;
    }
}
