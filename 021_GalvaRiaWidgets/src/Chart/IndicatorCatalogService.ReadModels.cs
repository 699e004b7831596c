using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 承载指标目录所有内外部协议 DTO 和内部结果结构，避免服务实现文件继续混入配置模型。
/// </summary>
public sealed partial class IndicatorCatalogService
{
    /// <summary>
    /// 正式云端详情 HTTP 返回的 <c>obj</c> 实体；入口标识统一使用正式 <c>id</c>。
    /// </summary>
    private sealed class CloudIndicatorDetailDto
    {
        /// <summary>正式云端指标 ID。</summary>
        [JsonPropertyName("id")]
        public string IndicatorId { get; init; } = string.Empty;

        /// <summary>指标分类。</summary>
        [JsonPropertyName("category_name")]
        public string Category { get; init; } = string.Empty;

        /// <summary>指标名称。</summary>
        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        /// <summary>产品影响协议。</summary>
        [JsonPropertyName("protocol")]
        public string Protocol { get; init; } = string.Empty;

        /// <summary>计算业务标识。</summary>
        [JsonPropertyName("business_type")]
        public string BusinessType { get; init; } = string.Empty;

        /// <summary>指标角色标识。</summary>
        [JsonPropertyName("indicator_type")]
        public string IndicatorType { get; init; } = string.Empty;

        /// <summary>指标脚本源码。</summary>
        [JsonPropertyName("source_code")]
        public string SourceCode { get; init; } = string.Empty;

        /// <summary>脚本语言标识。</summary>
        [JsonPropertyName("source_code_lang")]
        public string SourceCodeLanguage { get; init; } = string.Empty;

        /// <summary>云端协议内部版本。</summary>
        [JsonPropertyName("protocol_version")]
        public string ProtocolVersion { get; init; } = string.Empty;

        /// <summary>指标说明。</summary>
        [JsonPropertyName("description")]
        public string Description { get; init; } = string.Empty;

        /// <summary>JSON 协议的整数版本字段，<c>ProtocolVersion</c> 仅表达脚本内部协议版本。</summary>
        [JsonPropertyName("version")]
        public int Version { get; init; }

        /// <summary>图标地址集合。</summary>
        [JsonPropertyName("pic_urls")]
        public string[] PicUrls { get; init; } = [];

        /// <summary>补充标签。</summary>
        [JsonPropertyName("labels")]
        public string Labels { get; init; } = string.Empty;

        /// <summary>功能标签列表。</summary>
        [JsonPropertyName("features")]
        public List<string> Features { get; init; } = [];

        /// <summary>序列化后的属性对象；true/false 和行内/副图以 <c>draw_line_type</c> 为准。</summary>
        [JsonPropertyName("attribute")]
        public System.Text.Json.JsonElement Attribute { get; init; }

        /// <summary>计算周期。</summary>
        [JsonPropertyName("position_period")]
        public int PositionPeriod { get; init; }

        /// <summary>序列化后的默认参数对象。</summary>
        [JsonPropertyName("params")]
        public System.Text.Json.JsonElement Params { get; init; }

        /// <summary>源码加密标记。</summary>
        [JsonPropertyName("source_code_encrypt")]
        public bool SourceCodeEncrypt { get; init; }
    }

    /// <summary>
    /// 正式云端属性对象。
    /// </summary>
    private sealed class CloudIndicatorAttributeDto
    {
        /// <summary>画线类型；协议文档要求 Number，但存量服务实际返回字符串。</summary>
        [JsonPropertyName("draw_line_type")]
        public int? DrawLineType { get; init; }

        /// <summary>主副图样式。</summary>
        [JsonPropertyName("line_style")]
        public string LineStyle { get; init; } = string.Empty;

        /// <summary>副图额外刻度值文本。</summary>
        [JsonPropertyName("extra_yaxis_value")]
        public string ExtraYAxisValue { get; init; } = string.Empty;

        /// <summary>数值精度，-1 表示使用图表宿主默认精度。</summary>
        [JsonPropertyName("precision")]
        public int Precision { get; init; } = -1;

        /// <summary>角色与绘图标签。</summary>
        [JsonPropertyName("tags")]
        public string Tags { get; init; } = string.Empty;

        /// <summary>通知函数映射。</summary>
        [JsonPropertyName("notice_functions")]
        public List<IndicatorNoticeModel> NoticeFunctions { get; init; } = [];
    }

    /// <summary>
    /// 远程详情请求体，入口标识统一使用正式 <c>id</c>。
    /// </summary>
    private sealed class CloudIndicatorQueryRequest
    {
        /// <summary>指标唯一标识。</summary>
        [JsonPropertyName("id")]
        public string IndicatorId { get; init; } = string.Empty;

        /// <summary>指标类型字符串，与 <c>agent_indicator/query</c> 按名称请求保持一致。</summary>
        [JsonPropertyName("type")]
        public string IndicatorType { get; init; } = string.Empty;

        /// <summary>正式云端指标版本；详情查询必须携带当前 JSON 的 <c>version</c>。</summary>
        [JsonPropertyName("version")]
        public int IndicatorVersion { get; init; }
    }

    /// <summary>
    /// 指标保存时上送云端的最小字段集合。
    /// </summary>
    private sealed class IndicatorCloudSaveRequest
    {
        /// <summary>协议版本。</summary>
        [JsonPropertyName("version")]
        public int Version { get; init; }

        /// <summary>来源分类。</summary>
        [JsonPropertyName("business_type")]
        public string BusinessType { get; init; } = string.Empty;

        /// <summary>本地稳定标识。WPF 原版 <c>POST /agent_indicator/save</c> 的主键键名为 <c>id</c>。</summary>
        [JsonPropertyName("id")]
        public string IndicatorId { get; init; } = string.Empty;

        /// <summary>显示名称。</summary>
        [JsonPropertyName("name")]
        public string IndicatorName { get; init; } = string.Empty;

        /// <summary>脚本源码。</summary>
        [JsonPropertyName("source_code")]
        public string SourceCode { get; init; } = string.Empty;

        /// <summary>脚本语言。</summary>
        [JsonPropertyName("source_code_lang")]
        public string SourceCodeLanguage { get; init; } = string.Empty;

        /// <summary>说明文本。</summary>
        [JsonPropertyName("description")]
        public string Description { get; init; } = string.Empty;

        /// <summary>产品渠道标识。</summary>
        [JsonPropertyName("channel")]
        public string Channel { get; init; } = string.Empty;

        /// <summary>计算协议标识。</summary>
        [JsonPropertyName("protocol")]
        public string Protocol { get; init; } = string.Empty;

        /// <summary>协议内部版本标识的原始协议键名为 <c>protocal_version</c>，这是接口的一部分。</summary>
        [JsonPropertyName("protocal_version")]
        public string ProtocolVersion { get; init; } = string.Empty;

        /// <summary>SDK 版本标识。</summary>
        [JsonPropertyName("sdk_version")]
        public string SdkVersion { get; init; } = string.Empty;

        /// <summary>参数对象。</summary>
        [JsonPropertyName("params")]
        public string Params { get; init; } = string.Empty;

        /// <summary>客户端稳定 ID，用于标识创建设备；<c>id</c> 字段才是指标主键。</summary>
        [JsonPropertyName("client_id")]
        public string ClientId { get; init; } = string.Empty;

        /// <summary>角色与副图样式。</summary>
        [JsonPropertyName("attribute")]
        public string Attribute { get; init; } = string.Empty;

        /// <summary>功能标签列表。</summary>
        [JsonPropertyName("features")]
        public List<string> Features { get; init; } = [];

        /// <summary>计算周期。</summary>
        [JsonPropertyName("position_period")]
        public int PositionPeriod { get; init; }

        /// <summary>true 表示副图按主图数值绘制；WPF 用它决定是否渲染副图面板。</summary>
        [JsonPropertyName("forced_overlay")]
        public bool ForcedOverlay { get; init; }
    }

    /// <summary>
    /// 删除云端指标时隔离上传的字段，避免复用保存请求后把产品元数据泄漏给远程协议。
    /// </summary>
    private sealed class IndicatorCloudDeleteRequest
    {
        /// <summary>指标唯一标识。</summary>
        [JsonPropertyName("id")]
        public string IndicatorId { get; init; } = string.Empty;

        /// <summary>来源分类。</summary>
        [JsonPropertyName("business_type")]
        public string BusinessType { get; init; } = string.Empty;

        /// <summary>客户端稳定 ID，用于标识删除操作创建设备。</summary>
        [JsonPropertyName("client_id")]
        public string ClientId { get; init; } = string.Empty;
    }

    /// <summary>
    /// 保存指标时上送云端的属性对象。
    /// </summary>
    private sealed class IndicatorCloudAttribute
    {
        /// <summary>画线类型。</summary>
        [JsonPropertyName("draw_line_type")]
        public int DrawLineType { get; init; }

        /// <summary>主副图样式。</summary>
        [JsonPropertyName("line_style")]
        public string LineStyle { get; init; } = string.Empty;

        /// <summary>副图额外刻度值文本。</summary>
        [JsonPropertyName("extra_yaxis_value")]
        public string ExtraYAxisValue { get; init; } = string.Empty;

        /// <summary>数值精度，-1 表示使用图表宿主默认精度。</summary>
        [JsonPropertyName("precision")]
        public int Precision { get; init; } = -1;

        /// <summary>角色与绘图标签。</summary>
        [JsonPropertyName("tags")]
        public string Tags { get; init; } = string.Empty;

        /// <summary>通知函数映射。</summary>
        [JsonPropertyName("notice_functions")]
        public IReadOnlyList<IndicatorNoticeModel> NoticeFunctions { get; init; } = [];
    }

    /// <summary>
    /// 正式云端列表查询返回真实 <c>success</c>；详情查询返回 <c>obj</c>。
    /// </summary>
    private readonly partial record struct CloudIndicatorCatalogQueryResult
    {
        /// <summary>表示硬失败的固定结果。</summary>
        public static CloudIndicatorCatalogQueryResult Failed { get; } = new(-1, null);
    }

    /// <summary>
    /// 远程详情查询的内部结果，保留服务端状态码和类型化指标。
    /// </summary>
    private readonly record struct CloudIndicatorDetailQueryResult(
        int StatusCode,
        IndicatorModel? Model)
    {
        /// <summary>表示网络、身份或协议硬失败的固定结果。</summary>
        public static CloudIndicatorDetailQueryResult Failed { get; } = new(-1, null);

        /// <summary>当前云端响应是否明确表达指标已下架。</summary>
        public bool IsUnavailable => IndicatorCatalogService.IsUnavailableCloudIndicatorStatusCode(StatusCode);
    }

    /// <summary>
    /// 批量详情响应解析后的内部结果。
    /// </summary>
    private readonly record struct CloudIndicatorDetailParseResult(
        int StatusCode,
        IReadOnlyList<IndicatorModel>? Models);
}
