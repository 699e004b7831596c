namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Each positional parameter is redeclared as an init property that copies the constructor value.
/// </summary>
internal readonly record struct AnyCookerAlertDefinition(
    int Kind,
    string AlertId,
    string Title,
    string Message,
    string Frequency,
    string SourceText,
    int SourceLine)
{
    public int Kind { get; init; } = Kind;

    public string AlertId { get; init; } = AlertId;

    public string Title { get; init; } = Title;

    public string Message { get; init; } = Message;

    public string Frequency { get; init; } = Frequency;

    public string SourceText { get; init; } = SourceText;

    public int SourceLine { get; init; } = SourceLine;
}

/// <summary>
/// One alert definition as the SDK writes it through vm_result_read_alert_definitions. The text
/// fields are fixed UTF-8 buffers of the sizes CookerParser.CreateAlertDefinitionRecord allocates;
/// the string properties decode them the way AnyCookerOutputInfo.Name does.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct AnyCookerAlertDefinitionRecord
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public int Kind;
    public int SourceLine;

    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
    internal byte[]? AlertIdBytes;

    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 128)]
    internal byte[]? TitleBytes;

    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 256)]
    internal byte[]? MessageBytes;

    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)]
    internal byte[]? FrequencyBytes;

    public readonly string? AlertId => CookerParser.DecodeUtf8FixedString(AlertIdBytes);

    public readonly string? Title => CookerParser.DecodeUtf8FixedString(TitleBytes);

    public readonly string? Message => CookerParser.DecodeUtf8FixedString(MessageBytes);

    public readonly string? Frequency => CookerParser.DecodeUtf8FixedString(FrequencyBytes);
}
