using GalvaRia.Model;

namespace GalvaRia.Interface.CloudWarn
{
    /// <summary>
    /// 画线预警更新/删除请求参数
    /// </summary>
    public sealed record CloudWarnDrawingRequest
    {
        /// <summary>
        /// 明确指定更新/删除目标的证券
        /// </summary>
        public required Security Security { get; init; }

        /// <summary>
        /// 证券名称，供服务端展示使用；未知时会按需补查并失败降级为空
        /// </summary>
        public string SecurityName { get; init; } = string.Empty;

        /// <summary>
        /// 更新/删除后的触发价格
        /// </summary>
        public required double Price { get; init; }

        /// <summary>
        /// 更新/删除后的触发方向
        /// </summary>
        public required CloudWarnPriceDirection Direction { get; init; }

        /// <summary>
        /// 需要更新/删除的服务端画线标识
        /// </summary>
        public required string WarnId { get; init; }
    }
}
