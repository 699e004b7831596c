using System.Runtime.InteropServices;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Runs one formula indicator on the AnyCooker VM through CookerParser. Initialize parses the
/// model's source once and keeps what the parse reports (input fields, warm-up bars, trade and
/// notice functions, or the error and its position); Recalculate hands the bar series to the VM
/// as one column per input field and turns each output into an indicator line. One engine is
/// used by one thread at a time; the native engine is released by Dispose.
/// </summary>
public sealed class FormulaEngine : IDisposable
{
    /// <summary>Formula input ids that are not quote field ids.</summary>
    private const long TimeFieldId = 1;
    private const long DateFieldId = 12289;
    private const long PreCloseFieldId = 20486;
    private const long OpenFieldId = 20487;
    private const long HighFieldId = 20488;
    private const long LowFieldId = 20489;
    private const long LatestFieldId = 20490;
    private const long CloseFieldId = 20491;
    private const long VolumeFieldId = 20493;
    private const long AmountFieldId = 20499;
    private const long LeadIndexFieldId = 20520;

    /// <summary>Columns every run receives, whatever the parse reported.</summary>
    private static readonly long[] BaseFieldIds =
        [TimeFieldId, OpenFieldId, HighFieldId, LowFieldId, CloseFieldId, VolumeFieldId, AmountFieldId];

    private readonly object _sync = new();
    private IntPtr _engineHandle;
    private IndicatorModel? _model;
    private IReadOnlyList<FormulaOutputMetadata> _outputMetadata = [];
    private IReadOnlyList<IndicatorLineStyle> _lineStyles = [];
    private long[] _requiredInputFieldIds = [];
    private string _securityCode = string.Empty;
    private string _securityMarket = string.Empty;
    private int _periodRealId = CookerParser.DefaultPeriodRealId;
    private FormulaResult? _lastResult;
    private long _revision;
    private bool _disposed;

    /// <summary>Null after a successful Initialize.</summary>
    internal IndicatorActivationFailureKind? LastInitializationFailureKind { get; private set; }

    public string LastInitializationError { get; private set; } = string.Empty;

    /// <summary>1-based; 0 when the failure has no position.</summary>
    public int LastInitializationErrorLine { get; private set; }

    public int LastInitializationErrorColumn { get; private set; }

    public bool HasTradeFunction { get; private set; }

    public IReadOnlyList<IndicatorNoticeModel> NoticeFunctions { get; private set; } = [];

    /// <summary>Input field ids the parse asked for, in the order reported, without repeats.</summary>
    public IReadOnlyCollection<long> RequiredInputFieldIds => _requiredInputFieldIds;

    /// <summary>Bars the formula needs before its values settle; 0 until initialized.</summary>
    public int RequiredHistoryCount { get; private set; }

    /// <summary>The decimals and share unit of the security, kept for the VM's symbol data.</summary>
    public int PriceDecimal { get; private set; } = -1;

    public uint ShareCountPerUnit { get; private set; } = 1;

    public bool Initialize(IndicatorModel model) => InitializeCore(model, logFailure: true);

    /// <summary>
    /// Same as Initialize, for live syntax checks: a parse failure is expected there and is not
    /// logged.
    /// </summary>
    public bool InitializeForDiagnostics(IndicatorModel model) => InitializeCore(model, logFailure: false);

    private bool InitializeCore(IndicatorModel model, bool logFailure)
    {
        ArgumentNullException.ThrowIfNull(model);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ResetInitializationState();
            _model = model;
            _outputMetadata = FormulaOutputMetadata.Parse(model.SourceCode ?? string.Empty);
            _lineStyles = IndicatorLineStyle.ParseFromJson(model.LineStyles);

            if (!CookerParser.IsLoaded || !EnsureEngine())
            {
                return Fail(IndicatorActivationFailureKind.EngineUnavailable, "指标解析引擎不可用", 0, 0, model, logFailure);
            }

            using var text = new NativeTextSet(model.SourceCode, model.Params, model.LineStyles, _securityCode, _securityMarket);
            var request = CookerParser.CreateParseRequest(
                text.Script, text.Params, text.Style, text.Symbol, text.Market, _periodRealId,
                ResolveArtifactMask(model), CookerParser.ResolveScriptLanguage(model.SourceCodeLang));
            int status = CookerParser.Parse(_engineHandle, ref request, out IntPtr result);
            try
            {
                if (status != CookerParser.StatusOk || result == IntPtr.Zero || !IsResultOk(result))
                {
                    var error = ReadError(result, status);
                    return Fail(IndicatorActivationFailureKind.FormulaParseFailed, error.Message, error.Line, error.Column, model, logFailure);
                }

                ReadParseSummary(result);
                NoticeFunctions = ReadNoticeFunctions(result);
                return true;
            }
            catch (Exception ex)
            {
                return Fail(IndicatorActivationFailureKind.FormulaParseFailed, ex.Message, 0, 0, model, logFailure);
            }
            finally
            {
                if (result != IntPtr.Zero) CookerParser.ResultDestroy(result);
            }
        }
    }

    public void SetSecurityInfo(string code, string market, int periodRealId, int priceDecimal = -1, uint shareCountPerUnit = 1)
    {
        lock (_sync)
        {
            _securityCode = code ?? string.Empty;
            _securityMarket = market ?? string.Empty;
            _periodRealId = periodRealId > 0 ? periodRealId : CookerParser.DefaultPeriodRealId;
            PriceDecimal = priceDecimal;
            ShareCountPerUnit = shareCountPerUnit == 0 ? 1 : shareCountPerUnit;
        }
    }

    public FormulaResult Recalculate(IReadOnlyList<CandleItem> candles, int changedStartIndex = 0) =>
        Run(candles.Count, (fieldId, index) => ReadCandleField(candles, fieldId, index), changedStartIndex);

    public FormulaResult Recalculate(IReadOnlyList<TrendItem> items, int changedStartIndex = 0) =>
        Run(items.Count, (fieldId, index) => ReadTrendField(items, fieldId, index), changedStartIndex);

    /// <summary>
    /// Same values as Recalculate; the result marks changedStartIndex as the first bar that
    /// changed, so the chart repaints only from there.
    /// </summary>
    public FormulaResult RecalculateIncremental(IReadOnlyList<CandleItem> candles, int changedStartIndex) =>
        Recalculate(candles, changedStartIndex);

    public FormulaResult RecalculateIncremental(IReadOnlyList<TrendItem> items, int changedStartIndex) =>
        Recalculate(items, changedStartIndex);

    public FormulaResult? Calculate(IReadOnlyList<TrendItem> items) => Recalculate(items, 0);

    /// <summary>Null when cancelled before the run.</summary>
    public FormulaResult? CalculateIncremental(IReadOnlyList<TrendItem> items, int changedStartIndex, CancellationToken token) =>
        token.IsCancellationRequested ? null : RecalculateIncremental(items, changedStartIndex);

    /// <summary>
    /// Adds the computed outputs as line styles when the model stores none, so settings show every
    /// line the formula draws. A model that has styles is returned as it is.
    /// </summary>
    public IndicatorModel ResolveCalculatedLineStyles(IndicatorModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        FormulaResult? result;
        lock (_sync)
        {
            result = _lastResult;
        }
        if (result == null || !result.IsValid || IndicatorLineStyle.ParseFromJson(model.LineStyles).Count > 0)
        {
            return model;
        }

        string calculated = IndicatorLineStyle.FromCalculatedResult(result, model.SourceCodeLang);
        if (string.IsNullOrEmpty(calculated))
        {
            return model;
        }

        var resolved = model.ShallowCopy();
        resolved.LineStyles = calculated;
        return resolved;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            DestroyEngine();
            _lastResult = null;
        }
    }

    private FormulaResult Run(int barCount, Func<long, int, double> readField, int changedStartIndex)
    {
        lock (_sync)
        {
            var model = _model;
            var result = new FormulaResult
            {
                IndicatorId = model?.IndicatorId ?? string.Empty,
                IndicatorName = model?.Name ?? string.Empty,
                DataCount = barCount,
                Revision = ++_revision,
                HistoricalRevision = _revision,
                LastUpdatedStartIndex = Math.Clamp(changedStartIndex, 0, Math.Max(0, barCount))
            };

            if (_disposed || model == null || _engineHandle == IntPtr.Zero || LastInitializationFailureKind != null)
            {
                result.ErrorMessage = "指标引擎未初始化";
                return result;
            }
            if (barCount == 0)
            {
                result.IsValid = true;
                _lastResult = result;
                return result;
            }

            var fieldIds = BaseFieldIds.Concat(_requiredInputFieldIds).Distinct().ToArray();
            var columnBuffers = new IntPtr[fieldIds.Length];
            var columns = new AnyCookerColumnData[fieldIds.Length];
            GCHandle columnsHandle = default;
            IntPtr execution = IntPtr.Zero;
            try
            {
                for (int c = 0; c < fieldIds.Length; c++)
                {
                    var values = new double[barCount];
                    for (int i = 0; i < barCount; i++)
                    {
                        values[i] = readField(fieldIds[c], i);
                    }
                    columnBuffers[c] = Marshal.AllocHGlobal(sizeof(double) * barCount);
                    Marshal.Copy(values, 0, columnBuffers[c], barCount);
                    columns[c] = CookerParser.CreateColumnData(fieldIds[c], columnBuffers[c], barCount);
                }
                columnsHandle = GCHandle.Alloc(columns, GCHandleType.Pinned);

                using var text = new NativeTextSet(model.SourceCode, model.Params, model.LineStyles, _securityCode, _securityMarket);
                ulong artifactMask = ResolveArtifactMask(model);
                var request = CookerParser.CreateExecuteRequest(
                    text.Script, text.Params, text.Style, text.Symbol, text.Market, _periodRealId,
                    columnsHandle.AddrOfPinnedObject(), columns.Length, barCount, artifactMask,
                    scriptLanguage: CookerParser.ResolveScriptLanguage(model.SourceCodeLang));
                int status = CookerParser.Execute(_engineHandle, ref request, out execution);
                if (status != CookerParser.StatusOk || execution == IntPtr.Zero || !IsResultOk(execution))
                {
                    result.ErrorMessage = ReadError(execution, status).Message;
                    LogHelper.Quote.LogWarn($"[FormulaEngine] 公式计算失败: indicator={result.IndicatorId}, error={result.ErrorMessage}");
                    return result;
                }

                ReadOutputs(execution, barCount, result);
                if (artifactMask != (ulong)CookerParser.ArtifactNone)
                {
                    result.RenderIrJson = CookerParser.ReadRenderIrJson(execution);
                }
                result.IsValid = true;
                _lastResult = result;
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                LogHelper.Quote.LogError($"[FormulaEngine] 公式计算异常: indicator={result.IndicatorId}, error={ex}");
                return result;
            }
            finally
            {
                if (execution != IntPtr.Zero) CookerParser.ResultDestroy(execution);
                if (columnsHandle.IsAllocated) columnsHandle.Free();
                foreach (var buffer in columnBuffers)
                {
                    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }

    /// <summary>
    /// One line per VM output, placed on the bars [ValueBegin, ValueBegin + ValueCount); bars
    /// outside that range stay NaN. Draw type, title flag and dashes come from the output's
    /// declaration in the source, colour and width from the model's stored line styles.
    /// </summary>
    private void ReadOutputs(IntPtr execution, int barCount, FormulaResult result)
    {
        if (CookerParser.ResultGetOutputCount(execution, out int outputCount) != CookerParser.ResultOk)
        {
            return;
        }

        var colorKeys = new List<string>(outputCount);
        var opacities = new List<double?>(outputCount);
        var visibleFlags = new List<bool>(outputCount);
        var drawTypes = new List<IndicatorDrawType>(outputCount);
        var widths = new List<int>(outputCount);
        var dashed = new List<bool>(outputCount);
        for (int outputIndex = 0; outputIndex < outputCount; outputIndex++)
        {
            var info = CookerParser.CreateOutputInfo();
            if (CookerParser.ResultGetOutputInfo(execution, outputIndex, ref info) != CookerParser.ResultOk)
            {
                continue;
            }

            var values = new double[barCount];
            Array.Fill(values, double.NaN);
            long begin = Math.Max(0, info.ValueBegin);
            long count = Math.Min(info.ValueCount, barCount - begin);
            if (count > 0)
            {
                var buffer = new double[count];
                if (CookerParser.ResultReadOutputValues(execution, outputIndex, 0, count, buffer, buffer.Length, out long actual) == CookerParser.ResultOk)
                {
                    Array.Copy(buffer, 0, values, begin, Math.Min(actual, count));
                }
            }

            string name = info.Name;
            var metadata = _outputMetadata.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            var style = _lineStyles.FirstOrDefault(s => string.Equals(s.LineName, name, StringComparison.OrdinalIgnoreCase))
                        ?? (outputIndex < _lineStyles.Count ? _lineStyles[outputIndex] : null);
            var drawType = metadata.Name == null ? IndicatorDrawType.Curve : metadata.DrawType;
            if (style != null && !style.IsVisible)
            {
                drawType = IndicatorDrawType.NotDraw;
            }

            var line = new IndicatorLine
            {
                FieldId = (int)info.FieldId,
                Name = _model != null && _model.RuntimeOutputNames.TryGetValue(name, out var displayName) ? displayName : name,
                SourceIndex = info.OutputIndex,
                DrawType = drawType,
                ColorKey = style?.ColorKey ?? string.Empty,
                Opacity = style?.Opacity,
                LineWidth = Math.Max(1, style?.LineThick ?? 1),
                ShowInTitle = metadata.Name == null || metadata.ShowInTitle,
                Values = values
            };
            result.Lines.Add(line);
            colorKeys.Add(line.ColorKey);
            opacities.Add(line.Opacity);
            visibleFlags.Add(drawType != IndicatorDrawType.NotDraw);
            drawTypes.Add(drawType);
            widths.Add(style?.LineThick ?? 0);
            dashed.Add(metadata.Name != null && metadata.IsDashed);
        }

        result.LineColorKeys = colorKeys;
        result.LineFieldOpacities = opacities;
        result.LineFieldIsVisibleFlags = visibleFlags;
        result.LineFieldDrawTypes = drawTypes;
        result.LineFieldWidths = widths;
        result.LineFieldIsDashed = dashed;
    }

    private void ReadParseSummary(IntPtr result)
    {
        int status = CookerParser.ReadParseSummary(result, out var summary, out bool supportsTradeFunction);
        if (status != CookerParser.ResultOk)
        {
            return;
        }
        HasTradeFunction = supportsTradeFunction && summary.ParseInfo.HasTradeFunction != 0;
        RequiredHistoryCount = Math.Max(0, Math.Max(summary.ParseInfo.RecommendedWarmupBars,
            Math.Max(summary.ParseInfo.MinPeriodCount, summary.ParseInfo.MaxPeriod)));

        var fieldIds = new List<long>();
        if (summary.RequiredFields != IntPtr.Zero && summary.RequiredFieldCount > 0)
        {
            var buffer = new long[summary.RequiredFieldCount];
            Marshal.Copy(summary.RequiredFields, buffer, 0, buffer.Length);
            foreach (long fieldId in buffer)
            {
                if (fieldId > 0 && !fieldIds.Contains(fieldId))
                {
                    fieldIds.Add(fieldId);
                }
            }
        }
        _requiredInputFieldIds = fieldIds.ToArray();
    }

    private static IReadOnlyList<IndicatorNoticeModel> ReadNoticeFunctions(IntPtr result)
    {
        var notices = new List<IndicatorNoticeModel>();
        foreach (var definition in CookerParser.ReadAlertDefinitions(result))
        {
            notices.Add(new IndicatorNoticeModel
            {
                Id = definition.AlertId,
                Name = string.IsNullOrEmpty(definition.Title) ? definition.Message : definition.Title,
                Formula = definition.SourceText,
                LineNumber = definition.SourceLine
            });
        }
        return notices;
    }

    private static bool IsResultOk(IntPtr result) =>
        CookerParser.ResultGetCode(result, out int code) == CookerParser.StatusOk && code == CookerParser.ResultOk;

    private static (string Message, int Line, int Column) ReadError(IntPtr result, int status)
    {
        if (result != IntPtr.Zero)
        {
            var error = CookerParser.CreateErrorInfo();
            if (CookerParser.ResultGetError(result, ref error) == CookerParser.StatusOk && !string.IsNullOrWhiteSpace(error.Message))
            {
                return (error.Message, Math.Max(0, error.ErrorLine), Math.Max(0, error.ErrorColumn));
            }
        }
        return (CookerParser.StatusName(status), 0, 0);
    }

    /// <summary>Pine scripts draw through the RenderIr artifact; Mai scripts only through outputs.</summary>
    private static ulong ResolveArtifactMask(IndicatorModel model) =>
        CookerParser.ResolveScriptLanguage(model.SourceCodeLang) == CookerParser.ScriptPine
            ? (ulong)CookerParser.ArtifactRenderIrJson
            : (ulong)CookerParser.ArtifactNone;

    private bool Fail(IndicatorActivationFailureKind kind, string message, int line, int column, IndicatorModel model, bool logFailure)
    {
        LastInitializationFailureKind = kind;
        LastInitializationError = message ?? string.Empty;
        LastInitializationErrorLine = line;
        LastInitializationErrorColumn = column;
        if (logFailure)
        {
            LogHelper.Quote.LogWarn($"[FormulaEngine] 指标初始化失败: indicator={model.IndicatorId}, kind={kind}, line={line}, column={column}, error={message}");
        }
        return false;
    }

    private void ResetInitializationState()
    {
        LastInitializationFailureKind = null;
        LastInitializationError = string.Empty;
        LastInitializationErrorLine = 0;
        LastInitializationErrorColumn = 0;
        HasTradeFunction = false;
        NoticeFunctions = [];
        RequiredHistoryCount = 0;
        _requiredInputFieldIds = [];
        _lastResult = null;
    }

    private bool EnsureEngine()
    {
        if (_engineHandle != IntPtr.Zero)
        {
            return true;
        }
        var options = new AnyCookerEngineOptions();
        CookerParser.InitEngineOptions(ref options);
        return CookerParser.EngineCreate(ref options, out _engineHandle) == CookerParser.StatusOk && _engineHandle != IntPtr.Zero;
    }

    private void DestroyEngine()
    {
        if (_engineHandle != IntPtr.Zero)
        {
            CookerParser.EngineDestroy(_engineHandle);
            _engineHandle = IntPtr.Zero;
        }
    }

    private static double ReadCandleField(IReadOnlyList<CandleItem> candles, long fieldId, int index)
    {
        var candle = candles[index];
        switch (fieldId)
        {
            case TimeFieldId: return EncodeTime(candle.Time);
            case DateFieldId: return EncodeDate(candle.Time);
            case PreCloseFieldId: return index > 0 ? candles[index - 1].Close : double.NaN;
            case OpenFieldId: return candle.Open;
            case HighFieldId: return candle.High;
            case LowFieldId: return candle.Low;
            case LatestFieldId:
            case CloseFieldId: return candle.Close;
            case VolumeFieldId: return candle.Volume;
            case AmountFieldId: return candle.Amount;
            case LeadIndexFieldId: return double.NaN;
        }
        if (fieldId == QuoteFields.position.FieldID) return candle.Position;
        if (fieldId == QuoteFields.QZXCJL.FieldID) return candle.QzxVolume;
        return fieldId is > 0 and <= uint.MaxValue ? candle.GetExtraValue((uint)fieldId) : double.NaN;
    }

    /// <summary>
    /// A trend point has one price, so open, high, low and close all read it.
    /// </summary>
    private static double ReadTrendField(IReadOnlyList<TrendItem> items, long fieldId, int index)
    {
        var item = items[index];
        switch (fieldId)
        {
            case TimeFieldId: return EncodeTime(item.Time);
            case DateFieldId: return EncodeDate(item.Time);
            case PreCloseFieldId: return index > 0 ? items[index - 1].Price : double.NaN;
            case OpenFieldId:
            case HighFieldId:
            case LowFieldId:
            case LatestFieldId:
            case CloseFieldId: return item.Price;
            case VolumeFieldId: return item.Volume;
            case AmountFieldId: return ReadRaw(item, QuoteFields.transaction_amount.FieldID);
            case LeadIndexFieldId: return item.LeadBarValue;
        }
        if (fieldId == QuoteFields.position.FieldID) return item.Position;
        if (fieldId == QuoteFields.deal_average.FieldID) return item.AveragePrice;
        if (fieldId == QuoteFields.QZXCJL.FieldID) return item.QzxVolume;
        return fieldId is > 0 and <= uint.MaxValue ? ReadRaw(item, (uint)fieldId) : double.NaN;
    }

    private static double ReadRaw(TrendItem item, uint fieldId) =>
        item.RawFieldValues != null && item.RawFieldValues.TryGetValue(fieldId, out double value) ? value : double.NaN;

    /// <summary>yyyyMMddHHmmss as a number.</summary>
    private static double EncodeTime(DateTime time) =>
        EncodeDate(time) * 1_000_000d + time.Hour * 10_000 + time.Minute * 100 + time.Second;

    /// <summary>yyyyMMdd as a number.</summary>
    private static double EncodeDate(DateTime time) => time.Year * 10_000 + time.Month * 100 + time.Day;

    /// <summary>
    /// The UTF-8 copies of the texts a request points to, freed together.
    /// </summary>
    private readonly struct NativeTextSet : IDisposable
    {
        public NativeTextSet(string? script, string? parameters, string? style, string symbol, string market)
        {
            Script = Marshal.StringToCoTaskMemUTF8(script ?? string.Empty);
            Params = Marshal.StringToCoTaskMemUTF8(parameters ?? string.Empty);
            Style = Marshal.StringToCoTaskMemUTF8(style ?? string.Empty);
            Symbol = Marshal.StringToCoTaskMemUTF8(symbol);
            Market = Marshal.StringToCoTaskMemUTF8(market);
        }

        public IntPtr Script { get; }
        public IntPtr Params { get; }
        public IntPtr Style { get; }
        public IntPtr Symbol { get; }
        public IntPtr Market { get; }

        public void Dispose()
        {
            Marshal.FreeCoTaskMem(Script);
            Marshal.FreeCoTaskMem(Params);
            Marshal.FreeCoTaskMem(Style);
            Marshal.FreeCoTaskMem(Symbol);
            Marshal.FreeCoTaskMem(Market);
        }
    }
}
