namespace GalvaRia.Product.Pages.Feature;

/// <summary>The feature pages of the AI shell.</summary>
public enum AiFeaturePageKind
{
    Catalog,
    Documents,
    Tasks,
    Projects,
    Backtest,
    News,
    Funds,
    Feedback
}
