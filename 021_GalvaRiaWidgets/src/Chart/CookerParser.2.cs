/*
 * Wraps a native formula virtual machine through P/Invoke. It exposes engine, parse, execute and
 * result-reading entry points, plus builders for the request and result structs those calls take.
 * Initialize runs at most once per process: it checks the native API version and records whether
 * the library loaded, and IsLoaded triggers it lazily. Parse and Execute hand back a result handle
 * that the ResultGet and Read helpers query. Variable-length text is fetched in two steps: one
 * call with a null buffer learns the needed length, then a second call fills a pooled buffer of
 * that length plus one byte.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart;

public static class CookerParser
{
    /// <summary>
    /// Native calls are compared against these zero codes for success. Any other status can be
    /// turned into text with StatusName.
    /// </summary>
    public const int StatusOk = 0;
    public const int ResultOk = 0;

    /// <summary>
    /// Script language codes. Both request builders always set ScriptMai.
    /// </summary>
    public const int ScriptMai = 0;
    public const int ScriptHithink = 3;

    public const int ArtifactNone = 0;
    /// <summary>
    /// Artifact kinds are single bits, so several can be OR-ed into a request's artifactMask.
    /// ReadRenderIrJson fetches this one.
    /// </summary>
    public const int ArtifactRenderIrJson = 1 << 0;
    /// <summary>
    /// Run mode values for CreateExecuteRequest, which defaults to bootstrap.
    /// </summary>
    public const int RunModeBootstrap = 1;
    public const int RunModeIncremental = 2;
    public const int RenderIrModeFull = 0;
    public const int RenderIrModeDelta = 1;
    public const int RenderIrBarActionFullReset = 0;
    public const int RenderIrBarActionReplaceLast = 1;
    public const int RenderIrBarActionAppend = 2;
    public const int RenderIrBarActionReplaceRange = 3;
    /// <summary>
    /// Substituted by both request builders for any period ID of zero or less.
    /// </summary>
    public const int DefaultPeriodRealId = 0x4000;
    /// <summary>
    /// ABI versions are stamped, together with Marshal.SizeOf sizes, into each struct header. The
    /// native side thus receives the managed layout's size and version.
    /// </summary>
    public const int EngineOptionsAbiVersion = 1;
    public const int ParseRequestAbiVersion = 1;
    public const int ExecuteRequestAbiVersion = 1;
    public const int RuntimeLimitsAbiVersion = 1;
    public const int ColumnDataAbiVersion = 1;
    public const int ResultStructAbiVersion = 1;
    public const int DataProviderProtocolAbiVersion = 1;
    /// <summary>
    /// Series length cap placed in the runtime limits override of every execute request.
    /// </summary>
    public const long DefaultMaxSeriesSize = 10_000_000L;

    private const string DllName = "libAnyCookerVMCore";
    /// <summary>
    /// Becomes true after the first Initialize attempt, whether it succeeded or not, so a failed
    /// load is never retried. _isLoaded holds the outcome.
    /// </summary>
    private static bool _initialized;
    private static bool _isLoaded;

    /// <summary>
    /// Returns a native pointer to a UTF-8 status name. Initialize and StatusName decode it with
    /// PtrToUtf8String.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_status_to_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint StatusToString(int status);

    [DllImport(DllName, EntryPoint = "vm_get_api_version_major", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetApiVersionMajor();

    [DllImport(DllName, EntryPoint = "vm_get_api_version_minor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetApiVersionMinor();

    [DllImport(DllName, EntryPoint = "vm_get_api_version_patch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetApiVersionPatch();

    [DllImport(DllName, EntryPoint = "vm_init_engine_options", CallingConvention = CallingConvention.Cdecl)]
    public static extern void InitEngineOptions(ref AnyCookerEngineOptions options);

    [DllImport(DllName, EntryPoint = "vm_engine_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern int EngineCreate(ref AnyCookerEngineOptions options, out nint engineHandle);

    [DllImport(DllName, EntryPoint = "vm_engine_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern int EngineDestroy(nint engineHandle);

    [DllImport(DllName, EntryPoint = "vm_parse", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Parse(nint engineHandle, ref AnyCookerParseRequest request, out nint resultHandle);

    [DllImport(DllName, EntryPoint = "vm_execute", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Execute(nint engineHandle, ref AnyCookerExecuteRequest request, out nint resultHandle);

    [DllImport(DllName, EntryPoint = "vm_result_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultDestroy(nint resultHandle);

    [DllImport(DllName, EntryPoint = "vm_result_get_code", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetCode(nint resultHandle, out int resultCode);

    [DllImport(DllName, EntryPoint = "vm_result_get_error", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetError(nint resultHandle, ref AnyCookerErrorInfo errorInfo);

    [DllImport(DllName, EntryPoint = "vm_result_get_stats", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetStats(nint resultHandle, ref AnyCookerResultStats stats);

    [DllImport(DllName, EntryPoint = "vm_result_get_parse_summary", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetParseSummary(
        nint resultHandle,
        ref AnyCookerParseSummary summary);

    /// <summary>
    /// Same native entry as ResultGetParseSummary, bound to the older struct shape so that
    /// ReadParseSummary can fall back to it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_result_get_parse_summary", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetLegacyParseSummary(
        nint resultHandle,
        ref AnyCookerLegacyParseSummary summary);

    [DllImport(DllName, EntryPoint = "vm_result_get_alert_definition_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetAlertDefinitionCount(nint resultHandle, out int count);

    /// <summary>
    /// The records array is marshalled in both directions. Headers prepared by
    /// CreateAlertDefinitionRecord go in, filled records come back, and actualCount reports how
    /// many were written.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_result_read_alert_definitions", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultReadAlertDefinitions(
        nint resultHandle,
        long startIndex,
        int maxCount,
        [In, Out] AnyCookerAlertDefinitionRecord[] records,
        out int actualCount);

    /// <summary>
    /// Called first with a null buffer and zero length to learn outputLength, then again with a
    /// real buffer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_result_get_alert_definition_source", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetAlertDefinitionSource(
        nint resultHandle,
        int definitionIndex,
        [Out] byte[]? outputBuffer,
        long bufferLength,
        out long outputLength);

    [DllImport(DllName, EntryPoint = "vm_result_get_output_count", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetOutputCount(nint resultHandle, out int outputCount);

    [DllImport(DllName, EntryPoint = "vm_result_get_output_info", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetOutputInfo(
        nint resultHandle,
        int outputIndex,
        ref AnyCookerOutputInfo outputInfo);

    [DllImport(DllName, EntryPoint = "vm_result_read_output_values", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultReadOutputValues(
        nint resultHandle,
        int outputIndex,
        long startIndex,
        long maxCount,
        double[]? outputValues,
        long outputLength,
        out long actualCount);

    [DllImport(DllName, EntryPoint = "vm_result_get_json_artifact", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetJsonArtifact(
        nint resultHandle, int artifactKind,
        [Out] byte[]? outputBuffer, long bufferLength, out long outputLength);

    /// <summary>
    /// Reading this property runs Initialize first, so the first access pays for the version check.
    /// </summary>
    public static bool IsLoaded
    {
        get
        {
            Initialize();
            return _isLoaded;
        }
    }

    public static void Initialize()
    {
        // Double-checked: the unlocked test skips the lock once initialisation is done. The locked
        // test stops a second waiting thread from repeating the work.
        if (_initialized)
            return;

        lock (_initLock)
        {
            if (_initialized)
                return;

            try
            {
                int major = GetApiVersionMajor();
                int minor = GetApiVersionMinor();
                int patch = GetApiVersionPatch();
                // Accepts major version 10 with minor 5 or higher. So 10.5 and 10.9 pass, while
                // 10.4 and 11.0 throw into the catch below.
                if (major != 10 || minor < 5)
                    throw new InvalidOperationException($"AnyCooker SDK 版本不匹配: expected=10.5+, actual={major}.{minor}.{patch}");
                // The library counts as loaded only when it answers and gives a non-empty name for
                // the OK status.
                _isLoaded = !string.IsNullOrEmpty(PtrToUtf8String(StatusToString(StatusOk)));
            }
            catch (Exception ex)
            {
                // Any exception, including a missing library or entry point, leaves _isLoaded
                // false and is only logged. Nothing is rethrown.
                _isLoaded = false;
                LogHelper.Quote.LogError("[AnyCooker] SDK 加载失败: " + ex.Message);
            }
            finally
            {
                // Set even on failure, so later calls return immediately.
                _initialized = true;
            }
        }
    }

    public static string StatusName(int status)
    {
        // If the native call throws, for example because the library is absent, the caller gets a
        // fallback label instead. Status 7 yields Status=7.
        try
        {
            return PtrToUtf8String(StatusToString(status));
        }
        catch
        {
            return $"Status={status}";
        }
    }

    public static AnyCookerRuntimeLimits CreateRuntimeLimits()
    {
        return new AnyCookerRuntimeLimits
        {
            Size = Marshal.SizeOf<AnyCookerRuntimeLimits>(),
            AbiVersion = RuntimeLimitsAbiVersion,
            MaxSeriesSize = DefaultMaxSeriesSize
        };
    }

    public static AnyCookerColumnData CreateColumnData(long fieldId, nint data, long count)
    {
        return new AnyCookerColumnData
        {
            Size = Marshal.SizeOf<AnyCookerColumnData>(),
            AbiVersion = ColumnDataAbiVersion,
            FieldId = fieldId,
            Data = data,
            Count = count
        };
    }

    public static AnyCookerDataProviderHandle CreateDataProviderHandle()
    {
        return new AnyCookerDataProviderHandle
        {
            Size = Marshal.SizeOf<AnyCookerDataProviderHandle>(),
            AbiVersion = DataProviderProtocolAbiVersion
        };
    }

    public static AnyCookerParseRequest CreateParseRequest(
        nint script,
        nint parametersJson,
        nint styleJson,
        nint symbol,
        nint market,
        int periodRealId,
        ulong artifactMask = ArtifactNone)
    {
        // A periodRealId of 0 or below becomes DefaultPeriodRealId; positive values pass through
        // unchanged.
        return new AnyCookerParseRequest
        {
            Size = Marshal.SizeOf<AnyCookerParseRequest>(),
            AbiVersion = ParseRequestAbiVersion,
            Script = script,
            ParamsJson = parametersJson,
            StyleJson = styleJson,
            ScriptLanguage = ScriptMai,
            Symbol = symbol,
            Market = market,
            PeriodRealId = periodRealId > 0 ? periodRealId : DefaultPeriodRealId,
            ArtifactMask = artifactMask
        };
    }

    public static AnyCookerExecuteRequest CreateExecuteRequest(
        nint script,
        nint parametersJson,
        nint styleJson,
        nint symbol,
        nint market,
        int periodRealId,
        nint columns,
        int columnCount,
        int bars,
        ulong artifactMask,
        int runMode = RunModeBootstrap,
        long renderCursorVersion = 0,
        long renderCursorEndIndex = -1)
    {
        // Each execute request gets a fresh data-provider header and runtime limits. Unless the
        // caller passes a render cursor, it carries version 0 and end index -1.
        return new AnyCookerExecuteRequest
        {
            Size = Marshal.SizeOf<AnyCookerExecuteRequest>(),
            AbiVersion = ExecuteRequestAbiVersion,
            Script = script,
            ParamsJson = parametersJson,
            StyleJson = styleJson,
            ScriptLanguage = ScriptMai,
            Symbol = symbol,
            Market = market,
            PeriodRealId = periodRealId > 0 ? periodRealId : DefaultPeriodRealId,
            ArtifactMask = artifactMask,
            Columns = columns,
            NumColumns = columnCount,
            Bars = bars,
            RunMode = runMode,
            DataProvider = CreateDataProviderHandle(),
            RuntimeLimitsOverride = CreateRuntimeLimits(),
            RenderCursorVersion = renderCursorVersion,
            RenderCursorEndIndex = renderCursorEndIndex
        };
    }

    public static AnyCookerOutputInfo CreateOutputInfo()
    {
        return new AnyCookerOutputInfo
        {
            Size = Marshal.SizeOf<AnyCookerOutputInfo>(),
            AbiVersion = ResultStructAbiVersion,
            NameBytes = new byte[64]
        };
    }

    public static AnyCookerErrorInfo CreateErrorInfo()
    {
        return new AnyCookerErrorInfo
        {
            MessageBytes = new byte[512]
        };
    }

    public static AnyCookerResultStats CreateResultStats()
    {
        return new AnyCookerResultStats
        {
            Size = Marshal.SizeOf<AnyCookerResultStats>(),
            AbiVersion = ResultStructAbiVersion
        };
    }

    public static AnyCookerParseSummary CreateParseSummary()
    {
        return new AnyCookerParseSummary
        {
            Size = Marshal.SizeOf<AnyCookerParseSummary>(),
            AbiVersion = ResultStructAbiVersion,
            ParseInfo = new AnyCookerParseInfo
            {
                Size = Marshal.SizeOf<AnyCookerParseInfo>(),
                AbiVersion = ResultStructAbiVersion
            }
        };
    }

    internal static int ReadParseSummary(
        nint resultHandle,
        out AnyCookerParseSummary summary,
        out bool supportsTradeFunction)
    {
        // The current layout is tried first. It is accepted only when the call succeeds and the
        // native side wrote back Size values at least as large as both managed structs. Only then
        // is supportsTradeFunction reported true.
        summary = CreateParseSummary();
        int result = ResultGetParseSummary(resultHandle, ref summary);
        if (result == ResultOk
            && summary.Size >= Marshal.SizeOf<AnyCookerParseSummary>()
            && summary.ParseInfo.Size >= Marshal.SizeOf<AnyCookerParseInfo>())
        {
            supportsTradeFunction = true;
            return result;
        }

        // Otherwise the same entry is read with the legacy layout and its shared fields are copied
        // into the new summary. Fields the legacy layout lacks keep their CreateParseSummary
        // values, and supportsTradeFunction stays false.
        AnyCookerLegacyParseSummary legacy = CreateLegacyParseSummary();
        int legacyResult = ResultGetLegacyParseSummary(resultHandle, ref legacy);
        if (legacyResult == ResultOk)
        {
            summary.ParseInfo.MaxPeriod = legacy.ParseInfo.MaxPeriod;
            summary.ParseInfo.MinPeriodCount = legacy.ParseInfo.MinPeriodCount;
            summary.ParseInfo.RecommendedWarmupBars = legacy.ParseInfo.RecommendedWarmupBars;
            summary.ParseInfo.HasBacktrackFunction = legacy.ParseInfo.HasBacktrackFunction;
            summary.ParseInfo.NeedRequestExtraData = legacy.ParseInfo.NeedRequestExtraData;
            summary.RequiredFields = legacy.RequiredFields;
            summary.RequiredFieldCount = legacy.RequiredFieldCount;
            summary.ExtraKlineFields = legacy.ExtraKlineFields;
            summary.ExtraKlineFieldCount = legacy.ExtraKlineFieldCount;
            summary.RealtimeFields = legacy.RealtimeFields;
            summary.RealtimeFieldCount = legacy.RealtimeFieldCount;
            summary.DependFunctions = legacy.DependFunctions;
            summary.DependFunctionCount = legacy.DependFunctionCount;
            summary.OutputFieldMap = legacy.OutputFieldMap;
            summary.OutputFieldMapCount = legacy.OutputFieldMapCount;
            summary.CrossPeriods = legacy.CrossPeriods;
            summary.CrossPeriodCount = legacy.CrossPeriodCount;
            summary.CrossSecurities = legacy.CrossSecurities;
            summary.CrossSecurityCount = legacy.CrossSecurityCount;
            supportsTradeFunction = false;
            return legacyResult;
        }

        // Both reads failed. The legacy status is returned, and summary holds whatever the first
        // call left in it.
        supportsTradeFunction = false;
        return legacyResult;
    }

    private static AnyCookerLegacyParseSummary CreateLegacyParseSummary()
    {
        return new AnyCookerLegacyParseSummary
        {
            Size = Marshal.SizeOf<AnyCookerLegacyParseSummary>(),
            AbiVersion = ResultStructAbiVersion,
            ParseInfo = new AnyCookerLegacyParseInfo
            {
                Size = Marshal.SizeOf<AnyCookerLegacyParseInfo>(),
                AbiVersion = ResultStructAbiVersion
            }
        };
    }

    internal static IReadOnlyList<AnyCookerAlertDefinition> ReadAlertDefinitions(nint resultHandle)
    {
        // A zero handle gives an empty list without any native call.
        if (resultHandle == nint.Zero)
            return Array.Empty<AnyCookerAlertDefinition>();

        int result = ResultGetAlertDefinitionCount(resultHandle, out int count);
        // A failing count call throws, with the status name in the message. A count of 0 returns
        // empty without allocating records.
        if (result != ResultOk || count < 0)
            throw new InvalidOperationException("读取预警定义数量失败：" + StatusName(result));
        if (count == 0)
            return Array.Empty<AnyCookerAlertDefinition>();

        var records = new AnyCookerAlertDefinitionRecord[count];
        // Each record gets its size, version, fixed text buffers and a SourceLine of -1 before the
        // native read fills it.
        for (int index = 0; index < records.Length; index++)
            records[index] = CreateAlertDefinitionRecord();

        result = ResultReadAlertDefinitions(resultHandle, 0, count, records, out int actualCount);
        // A non-OK status, or an actual count that differs from the count read earlier, is treated
        // as failure.
        if (result != ResultOk || actualCount != count)
            throw new InvalidOperationException(
                "读取预警定义失败，请检查配套 SDK：" + StatusName(result));

        var definitions = new List<AnyCookerAlertDefinition>(actualCount);
        for (int index = 0; index < actualCount; index++)
        {
            AnyCookerAlertDefinitionRecord record = records[index];
            definitions.Add(new AnyCookerAlertDefinition(
                record.Kind,
                record.AlertId ?? string.Empty,
                record.Title ?? string.Empty,
                record.Message ?? string.Empty,
                record.Frequency ?? string.Empty,
                ReadAlertDefinitionSource(resultHandle, index),
                record.SourceLine));
        }

        return definitions;
    }

    private static string ReadAlertDefinitionSource(nint resultHandle, int definitionIndex)
    {
        int result = ResultGetAlertDefinitionSource(
            resultHandle,
            definitionIndex,
            null,
            0,
            out long requiredLength);
        // Lengths above int.MaxValue - 1 are rejected so the +1 for the rented buffer cannot
        // overflow int. An empty source returns without renting.
        if (result != ResultOk || requiredLength < 0 || requiredLength > int.MaxValue - 1)
            throw new InvalidOperationException("读取预警源码长度失败：" + StatusName(result));
        if (requiredLength == 0)
            return string.Empty;

        // The pool may return a larger array than requested; its full length is passed, and the
        // copied length must stay below it. For requiredLength 10, at least 11 bytes are rented
        // and copiedLength must be less than buffer.Length.
        byte[] buffer = ArrayPool<byte>.Shared.Rent((int)requiredLength + 1);
        try
        {
            result = ResultGetAlertDefinitionSource(
                resultHandle,
                definitionIndex,
                buffer,
                buffer.Length,
                out long copiedLength);
            if (result != ResultOk || copiedLength < 0 || copiedLength >= buffer.Length)
                throw new InvalidOperationException("读取预警源码失败：" + StatusName(result));

            return Encoding.UTF8.GetString(buffer, 0, (int)copiedLength);
        }
        finally
        {
            // The array goes back to the pool in finally, so it is returned even when a read
            // throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static AnyCookerAlertDefinitionRecord CreateAlertDefinitionRecord()
    {
        return new AnyCookerAlertDefinitionRecord
        {
            Size = Marshal.SizeOf<AnyCookerAlertDefinitionRecord>(),
            AbiVersion = ResultStructAbiVersion,
            AlertIdBytes = new byte[64],
            TitleBytes = new byte[128],
            MessageBytes = new byte[256],
            FrequencyBytes = new byte[32],
            SourceLine = -1
        };
    }

    public static string ReadRenderIrJson(nint resultHandle)
    {
        // Unlike the alert readers, any failure here, or a zero length, gives an empty string
        // instead of an exception.
        if (ResultGetJsonArtifact(resultHandle, ArtifactRenderIrJson, null, 0, out long requiredLength) != ResultOk || requiredLength <= 0 || requiredLength > int.MaxValue - 1)
            return string.Empty;

        int bufferLength = checked((int)requiredLength + 1);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(bufferLength);
        try
        {
            // The second call may report any length up to the whole rented array, and that many
            // bytes are decoded.
            return ResultGetJsonArtifact(resultHandle, ArtifactRenderIrJson, buffer, buffer.Length, out requiredLength) == ResultOk && requiredLength > 0 && requiredLength <= buffer.Length
                ? Encoding.UTF8.GetString(buffer, 0, (int)requiredLength)
                : string.Empty;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public static string PtrToUtf8String(nint ptr)
    {
        // A zero pointer and a null conversion both become the empty string.
        return ptr == nint.Zero ? string.Empty : Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
    }

    internal static string DecodeUtf8FixedString(byte[] buffer)
    {
        if (buffer is null || buffer.Length == 0)
            return string.Empty;

        // Decodes up to the first zero byte, or the whole array if there is none. For example,
        // bytes 0x41 0x42 0x00 0x43 decode to AB.
        int end = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, end >= 0 ? end : buffer.Length);
    }

    /// <summary>
    /// Lock for Initialize. As a static field initializer, it is set up with the type, so it exists
    /// before Initialize first locks on it.
    /// </summary>
    private static readonly object _initLock = new();
}
