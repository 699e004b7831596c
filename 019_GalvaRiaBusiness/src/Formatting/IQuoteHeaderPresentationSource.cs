using GalvaRia.Model;

namespace GalvaRia.Business.Formatting;

/// <summary>
/// 为表头控件提供某证券的表头呈现；呈现变化（如用户改了字段偏好）时发出 Changed。
/// </summary>
public interface IQuoteHeaderPresentationSource
{
    event Action? Changed;

    QuoteHeaderPresentation GetPresentation(Security security);
}

/// <summary>
/// 接受表头呈现来源的控件；传 null 时回到控件自带的呈现。
/// </summary>
public interface IQuoteHeaderPresentationTarget
{
    void SetPresentationSource(IQuoteHeaderPresentationSource? source);
}
