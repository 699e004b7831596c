namespace GalvaRia.Widgets.News;

/// <summary>
/// 表示服务层返回的原始资讯记录。
/// 这里不直接耦合聚宽接口字段，后续切换到其他服务时也能保持上层接口不变。
/// </summary>
/// <param name="Id">资讯记录唯一标识。</param>
/// <param name="Title">资讯标题。</param>
/// <param name="Url">跳转链接。</param>
/// <param name="Source">资讯来源。</param>
/// <param name="PublishTime">发布时间。</param>
internal sealed record NewsItem(string Id, string Title, string Url, string Source, DateTime PublishTime);
