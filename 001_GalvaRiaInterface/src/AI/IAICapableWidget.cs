namespace GalvaRia.Interface.AI;

public interface IAICapableWidget
{
    string WidgetTypeKey { get; }

    /// <summary>
    /// Current widget state as a JSON string for the assistant to read.
    /// </summary>
    string GetAIStateJson();

    /// <summary>
    /// Returns false on rejection, with the reason in message; key and value arrive as raw strings.
    /// </summary>
    bool TryApplyAIConfig(string key, string value, out string message);

    /// <summary>
    /// 当同一种 Widget 类型存在多个实例时元概念 URN 的补充名称（如 "卡方分布"）。
    /// 单实例 Widget 返回 null（或省略 override），不影响现有行为；
    /// 多实例 Widget 返回该实例的区分名，构成四元 URN：
    ///   fin://&lt;pageKey&gt;/widget/&lt;WidgetTypeKey&gt;/&lt;InstanceHint&gt;
    /// </summary>
    string? InstanceHint => null;
}
