/*
 * Wraps the native formula engine's C API through P/Invoke for parsing and running indicator
 * scripts. IsLoaded runs Initialize, which checks the library's API version once and records
 * whether the library answered. The Create helpers set each request and result struct's Size from
 * Marshal.SizeOf and its ABI version constant, where the struct has those fields, and the Read
 * helpers turn result handles into managed strings and alert records. Variable-length native text
 * comes back in two calls: the first, with a null buffer, returns the length, and the second fills
 * a pooled buffer.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// AnyCooker C API 的 Avalonia P/Invoke 门面。
/// SDK 负责公式 ABI、struct size、UTF-8 buffer 解包；本类只保留 GalvaRia 已消费的薄包装。
/// </summary>
public static class CookerParser
{
    /// <summary>
    /// Status codes and result codes both use 0 for success; the Read helpers compare native return
    /// values with ResultOk.
    /// </summary>
    public const int StatusOk = 0;
    public const int ResultOk = 0;

    // ============================================================
    // ScriptLanguage 常量（omega-core/4.10.2 AnyCooker 适配）
    // SDK 通过此字段区分 Mai(0) 和 Pine(1) 的解析器选择；
    // 本包装层必须把这两个字段真实传下去，C# 不能继续额外疑似写死语言。
    // ScriptHithink 仅作 ABI 常量保留；GalvaRia 运行时不构建非 Mai/Pine 脚本。
    // ============================================================
    public const int ScriptMai = 0;    // Mai（默认） → SDK scriptLanguage=0
    public const int ScriptPine = 1;   // PINE → SDK scriptLanguage=1
    public const int ScriptHithink = 3;

    /// <summary>
    /// Artifact kinds, run modes and render IR actions go to the native calls as plain ints, so
    /// these values must stay equal to the native constants.
    /// </summary>
    public const int ArtifactNone = 0;
    public const int ArtifactRenderIrJson = 1;
    public const int RunModeBootstrap = 1;
    public const int RunModeIncremental = 2;
    public const int RenderIrModeFull = 0;
    public const int RenderIrModeDelta = 1;
    public const int RenderIrBarActionFullReset = 0;
    public const int RenderIrBarActionReplaceLast = 1;
    public const int RenderIrBarActionAppend = 2;
    public const int RenderIrBarActionReplaceRange = 3;
    /// <summary>
    /// Both request builders use this whenever the caller passes a period of zero or less, so
    /// periodRealId 0 becomes 16384.
    /// </summary>
    public const int DefaultPeriodRealId = 16384; // Day
    /// <summary>
    /// Each versioned struct is stamped with one of these in AbiVersion, alongside its Size.
    /// </summary>
    public const int EngineOptionsAbiVersion = 1;
    public const int ParseRequestAbiVersion = 1;
    public const int ExecuteRequestAbiVersion = 1;
    public const int RuntimeLimitsAbiVersion = 1;
    public const int ColumnDataAbiVersion = 1;
    public const int ResultStructAbiVersion = 1;
    public const int DataProviderProtocolAbiVersion = 1;
    /// <summary>
    /// Written into the runtime limits override that is attached to every execute request.
    /// </summary>
    public const long DefaultMaxSeriesSize = 10000000;
    /// <summary>
    /// Guards the one-time version check in Initialize.
    /// </summary>
    private static readonly object _initLock = new object();

    /// <summary>
    /// Every import below binds to this one library name.
    /// </summary>
    private const string DllName = "libAnyCookerVMCore.dylib";

    /// <summary>
    /// _initialized becomes true after the first attempt, whether or not it succeeded; _isLoaded
    /// holds the outcome.
    /// </summary>
    private static bool _initialized;
    private static bool _isLoaded;

    /// <summary>
    /// Returns a pointer to a native UTF-8 string, which callers read through PtrToUtf8String.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_status_to_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr StatusToString(int status);

    [DllImport(DllName, EntryPoint = "vm_get_api_version_major", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetApiVersionMajor();

    [DllImport(DllName, EntryPoint = "vm_get_api_version_minor", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetApiVersionMinor();

    [DllImport(DllName, EntryPoint = "vm_get_api_version_patch", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetApiVersionPatch();

    [DllImport(DllName, EntryPoint = "vm_init_engine_options", CallingConvention = CallingConvention.Cdecl)]
    public static extern void InitEngineOptions(ref AnyCookerEngineOptions options);

    [DllImport(DllName, EntryPoint = "vm_engine_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern int EngineCreate(ref AnyCookerEngineOptions options, out IntPtr engineHandle);

    [DllImport(DllName, EntryPoint = "vm_engine_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern int EngineDestroy(IntPtr engineHandle);

    [DllImport(DllName, EntryPoint = "vm_parse", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Parse(IntPtr engineHandle, ref AnyCookerParseRequest request, out IntPtr resultHandle);

    [DllImport(DllName, EntryPoint = "vm_execute", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Execute(IntPtr engineHandle, ref AnyCookerExecuteRequest request, out IntPtr resultHandle);

    [DllImport(DllName, EntryPoint = "vm_result_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultDestroy(IntPtr resultHandle);

    [DllImport(DllName, EntryPoint = "vm_result_get_code", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetCode(IntPtr resultHandle, out int resultCode);

    [DllImport(DllName, EntryPoint = "vm_result_get_error", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetError(IntPtr resultHandle, ref AnyCookerErrorInfo errorInfo);

    [DllImport(DllName, EntryPoint = "vm_result_get_stats", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetStats(IntPtr resultHandle, ref AnyCookerResultStats stats);

    [DllImport(DllName, EntryPoint = "vm_result_get_parse_summary", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetParseSummary(IntPtr resultHandle, ref AnyCookerParseSummary summary);

    [DllImport(DllName, EntryPoint = "vm_result_get_alert_definition_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetAlertDefinitionCount(IntPtr resultHandle, out int count);

    /// <summary>
    /// Fills the caller-supplied record array from startIndex and reports how many records were
    /// written.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_result_read_alert_definitions", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultReadAlertDefinitions(
        IntPtr resultHandle,
        long startIndex,
        int maxCount,
        [In, Out] AnyCookerAlertDefinitionRecord[] records,
        out int actualCount);

    /// <summary>
    /// First called with a null buffer and zero length to learn the source length, then again with
    /// a buffer that receives the bytes.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_result_get_alert_definition_source", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetAlertDefinitionSource(
        IntPtr resultHandle,
        int definitionIndex,
        [Out] byte[]? outputBuffer,
        long bufferLength,
        out long outputLength);

    [DllImport(DllName, EntryPoint = "vm_result_get_output_count", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetOutputCount(IntPtr resultHandle, out int outputCount);

    [DllImport(DllName, EntryPoint = "vm_result_get_output_info", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultGetOutputInfo(IntPtr resultHandle, int outputIndex, ref AnyCookerOutputInfo outputInfo);

    [DllImport(DllName, EntryPoint = "vm_result_read_output_values", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResultReadOutputValues(IntPtr resultHandle, int outputIndex, long startIndex, long maxCount, double[] outputValues, long outputLength, out long actualCount);

    /// <summary>
    /// Uses the same length-then-copy protocol as the alert source, with the artifact chosen by
    /// kind.
    /// </summary>
    [DllImport(DllName, EntryPoint = "vm_result_get_json_artifact", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ResultGetJsonArtifact(IntPtr resultHandle, int artifactKind, [Out] byte[]? outputBuffer, long bufferLength, out long outputLength);

    /// <summary>
    /// SDK 已加载并通过版本校验时返回 true。
    /// </summary>
    public static bool IsLoaded
    {
        get
        {
            // Reading the property triggers initialization, so the first check pays for the
            // version calls.
            Initialize();
            return _isLoaded;
        }
    }

    /// <summary>
    /// 初始化 SDK：校验版本并确认 dylib 可迁移调用。
    /// 多线程并发触发时只初始化一次。
    /// </summary>
    public static void Initialize()
    {
        // Double-checked: the unlocked test skips the lock once initialization is done, and the
        // test inside the lock stops a waiting thread from repeating the work.
        if (_initialized) return;

        lock (_initLock)
        {
            if (_initialized) return;
            try
            {
                // A missing library or entry point throws from these calls and is caught below.
                // With major 10 required and minor at least 5, version 10.4 or 11.0 throws while
                // 10.9 passes.
                var apiMajor = GetApiVersionMajor();
                var apiMinor = GetApiVersionMinor();
                var apiPatch = GetApiVersionPatch();
                // 要求 ABI 10.5 及以上，允许同主版本的小版本升级。
                if (apiMajor != 10 || apiMinor < 5)
                    throw new InvalidOperationException($"AnyCooker SDK 版本不匹配: expected=10.5+, actual={apiMajor}.{apiMinor}.{apiPatch}");
                // The library counts as loaded only when the status text for StatusOk is
                // non-empty.
                _isLoaded = !string.IsNullOrEmpty(PtrToUtf8String(StatusToString(StatusOk)));
            }
            catch (Exception e)
            {
                _isLoaded = false;
                LogHelper.Quote.LogError("[AnyCooker] SDK 加载失败: " + e.Message);
            }
            finally
            {
                // Set in finally, so a failed load is not retried; later calls return at once with
                // _isLoaded still false.
                _initialized = true;
            }
        }
    }

    public static string StatusName(int status)
    {
        // If the native call throws, for example because the library cannot be loaded, a
        // placeholder such as Status=3 is returned instead.
        try { return PtrToUtf8String(StatusToString(status)); }
        catch { return $"Status={status}"; }
    }

    public static AnyCookerRuntimeLimits CreateRuntimeLimits()
    {
        // Every execute request gets a fresh limits struct with the default series cap.
        return new AnyCookerRuntimeLimits
        {
            Size = Marshal.SizeOf<AnyCookerRuntimeLimits>(),
            AbiVersion = RuntimeLimitsAbiVersion,
            MaxSeriesSize = DefaultMaxSeriesSize
        };
    }

    public static AnyCookerColumnData CreateColumnData(long fieldId, IntPtr data, long count)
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

    public static int ResolveScriptLanguage(string? sourceCodeLanguage)
    {
        // Only the text PINE, ignoring case and surrounding spaces, selects Pine, so " pine "
        // gives 1. Null, empty or any other text gives Mai, which is 0.
        return string.Equals(sourceCodeLanguage?.Trim(), "PINE", StringComparison.OrdinalIgnoreCase) ? ScriptPine : ScriptMai;
    }

    public static AnyCookerParseRequest CreateParseRequest(
        IntPtr script,
        IntPtr parametersJson,
        IntPtr styleJson,
        IntPtr symbol,
        IntPtr market,
        int periodRealId,
        ulong artifactMask = 0,
        int scriptLanguage = ScriptMai)
    {
        // The pointer arguments are stored as given; this method allocates nothing for them.
        return new AnyCookerParseRequest
        {
            Size = Marshal.SizeOf<AnyCookerParseRequest>(),
            AbiVersion = ParseRequestAbiVersion,
            Script = script,
            ParamsJson = parametersJson,
            StyleJson = styleJson,
            ScriptLanguage = scriptLanguage,
            Symbol = symbol,
            Market = market,
            PeriodRealId = periodRealId > 0 ? periodRealId : DefaultPeriodRealId,
            ArtifactMask = artifactMask
        };
    }

    public static AnyCookerExecuteRequest CreateExecuteRequest(
        IntPtr script,
        IntPtr parametersJson,
        IntPtr styleJson,
        IntPtr symbol,
        IntPtr market,
        int periodRealId,
        IntPtr columns,
        int columnCount,
        int bars,
        ulong artifactMask,
        int runMode = RunModeBootstrap,
        long renderCursorVersion = 0,
        long renderCursorEndIndex = -1,
        int scriptLanguage = ScriptMai)
    {
        // With the defaults, this starts a bootstrap run with render cursor version 0 and end
        // index -1. Each call also creates a new data provider handle and runtime limits.
        return new AnyCookerExecuteRequest
        {
            Size = Marshal.SizeOf<AnyCookerExecuteRequest>(),
            AbiVersion = ExecuteRequestAbiVersion,
            Script = script,
            ParamsJson = parametersJson,
            StyleJson = styleJson,
            ScriptLanguage = scriptLanguage,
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
        // NameBytes is allocated at the field's SizeConst length of 64 bytes before the struct is
        // passed by reference.
        return new AnyCookerOutputInfo
        {
            Size = Marshal.SizeOf<AnyCookerOutputInfo>(),
            AbiVersion = ResultStructAbiVersion,
            NameBytes = new byte[AnyCookerOutputInfo.NameBufferSize]
        };
    }

    public static AnyCookerErrorInfo CreateErrorInfo()
    {
        // This struct has no Size or AbiVersion fields, so only the 512-byte message buffer is
        // prepared.
        return new AnyCookerErrorInfo
        {
            MessageBytes = new byte[AnyCookerErrorInfo.MessageBufferSize]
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
        // The nested parse info is stamped separately because its size is checked on its own after
        // the call.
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

    internal static int ReadParseSummary(IntPtr resultHandle, out AnyCookerParseSummary summary, out bool supportsTradeFunction)
    {
        summary = CreateParseSummary();
        // Both sizes start at the managed struct sizes and are read again after the call. A
        // smaller value written back by the native side turns supportsTradeFunction off, while the
        // status is still returned unchanged.
        var status = ResultGetParseSummary(resultHandle, ref summary);
        // size 是前向兼容 ABI 的签名：旧 SDK 必须跳过 TradeFunction 语义分析。
        supportsTradeFunction = status == ResultOk &&
            summary.Size >= Marshal.SizeOf<AnyCookerParseSummary>() &&
            summary.ParseInfo.Size >= Marshal.SizeOf<AnyCookerParseInfo>();
        return status;
    }

    internal static IReadOnlyList<AnyCookerAlertDefinition> ReadAlertDefinitions(nint resultHandle)
    {
        // A zero handle yields an empty list without any native call.
        if (resultHandle == IntPtr.Zero)
            return [];

        var status = ResultGetAlertDefinitionCount(resultHandle, out var count);
        // A failing status or a negative count throws, and zero definitions return an empty list
        // without allocating records.
        if (status != ResultOk || count < 0)
            throw new InvalidOperationException("读取预警定义数量失败：" + StatusName(status));
        if (count == 0)
            return [];

        var records = new AnyCookerAlertDefinitionRecord[count];
        // Each record is stamped with size, version and fixed text buffers before the native call
        // fills it.
        for (var i = 0; i < records.Length; i++) records[i] = CreateAlertDefinitionRecord();
        status = ResultReadAlertDefinitions(resultHandle, 0, count, records, out var actual);
        // All definitions are read in one call starting at index 0, and a short read counts as a
        // failure.
        if (status != ResultOk || actual != count)
            throw new InvalidOperationException("读取预警定义失败，请检查配套 SDK：" + StatusName(status));

        var definitions = new List<AnyCookerAlertDefinition>(actual);
        for (var i = 0; i < actual; i++)
        {
            var record = records[i];
            // Missing text fields become empty strings, and each definition's source is fetched by
            // index with its own two-call read.
            definitions.Add(new AnyCookerAlertDefinition(
                record.Kind,
                record.AlertId ?? string.Empty,
                record.Title ?? string.Empty,
                record.Message ?? string.Empty,
                record.Frequency ?? string.Empty,
                ReadAlertDefinitionSource(resultHandle, i),
                record.SourceLine));
        }
        return definitions;
    }

    private static string ReadAlertDefinitionSource(nint resultHandle, int definitionIndex)
    {
        var status = ResultGetAlertDefinitionSource(resultHandle, definitionIndex, null, 0, out var length);
        // A length above int.MaxValue - 1 is rejected so that length + 1 cannot overflow the
        // checked cast below, and zero means an empty source.
        if (status != ResultOk || length < 0 || length > int.MaxValue - 1)
            throw new InvalidOperationException("读取预警源码长度失败：" + StatusName(status));
        if (length == 0)
            return string.Empty;

        // One extra byte is requested. The pool may return a larger array, so its real length is
        // passed and the reported length must stay below it. For a length of 10, at least 11 bytes
        // are rented and only the first 10 are decoded.
        var buffer = ArrayPool<byte>.Shared.Rent(checked((int)length + 1));
        try
        {
            status = ResultGetAlertDefinitionSource(resultHandle, definitionIndex, buffer, buffer.Length, out length);
            if (status != ResultOk || length < 0 || length >= buffer.Length)
                throw new InvalidOperationException("读取预警源码失败：" + StatusName(status));
            return Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
        finally
        {
            // The rented buffer is returned in finally, even when the second call or decoding
            // throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The text buffers for id, title, message and frequency are 64, 128, 256 and 32 bytes.
    /// SourceLine starts at -1 before the native side fills the record.
    /// </summary>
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

    public static string ReadRenderIrJson(IntPtr resultHandle)
    {
        // Unlike alert sources, every failure here gives an empty string rather than an exception.
        // This covers a bad status, a zero or negative length, and a length too large for an int.
        var status = ResultGetJsonArtifact(resultHandle, ArtifactRenderIrJson, null, 0, out var length);
        if (status != ResultOk || length <= 0) return string.Empty;
        if (length > int.MaxValue - 1) return string.Empty;

        var bufferLength = checked((int)length + 1);
        var buffer = ArrayPool<byte>.Shared.Rent(bufferLength);
        try
        {
            status = ResultGetJsonArtifact(resultHandle, ArtifactRenderIrJson, buffer, buffer.Length, out length);
            return status == ResultOk && length > 0 && length <= buffer.Length
                ? Encoding.UTF8.GetString(buffer, 0, (int)length)
                : string.Empty;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public static string PtrToUtf8String(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero) return string.Empty;
        // A zero pointer returns an empty string; otherwise bytes up to the first NUL are decoded
        // as UTF-8.
        return Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
    }

    internal static string DecodeUtf8FixedString(byte[]? buffer)
    {
        if (buffer == null || buffer.Length == 0) return string.Empty;
        // Decoding stops at the first zero byte, or covers the whole array when there is none. A
        // buffer holding 'M', 'A', 0, 'X' decodes to "MA".
        var terminator = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, terminator >= 0 ? terminator : buffer.Length);
    }
}

/// <summary>
/// Sequential layout makes the field order here the native memory layout, so reordering or resizing
/// fields changes what the native side reads and writes.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct AnyCookerErrorInfo
{
    public const int MessageBufferSize = 512;
    public int ErrorCode;
    public int ErrorLine;
    public int ErrorColumn;
    /// <summary>
    /// A fixed 512-byte UTF-8 buffer marshaled inline; Message decodes it up to the first zero
    /// byte.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = MessageBufferSize)]
    internal byte[]? MessageBytes;

    public string Message => CookerParser.DecodeUtf8FixedString(MessageBytes);
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct AnyCookerOutputInfo
{
    public const int NameBufferSize = 64;

    public int Size;
    public int AbiVersion;
    /// <summary>
    /// Reserved0 is part of the layout and must stay between AbiVersion and OutputIndex.
    /// </summary>
    public ulong Reserved0;
    public int OutputIndex;
    public long FieldId;
    public long ValueCount;
    public long ValueBegin;
    public int Flags;
    /// <summary>
    /// A 64-byte inline name buffer, which Name decodes the same way as error messages.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = NameBufferSize)]
    internal byte[]? NameBytes;

    public string Name => CookerParser.DecodeUtf8FixedString(NameBytes);
}
