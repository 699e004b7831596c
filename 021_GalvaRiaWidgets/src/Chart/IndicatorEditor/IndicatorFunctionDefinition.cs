namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 麦语言函数定义。
/// </summary>
internal sealed record IndicatorFunctionDefinition(
    string Name,
    string Category,
    string ShortDefine,
    string FunctionDefine,
    string Instruction,
    string Remark,
    string Example,
    string ParameterDescription,
    int BracketFunction);
