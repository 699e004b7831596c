using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// The binary copy of a cloud indicator's logic beside its JSON model. No code in this product
/// reads such a copy and its format is not known here, so Save writes nothing; the JSON model
/// written by PersistEditorModelAsync stays the only stored form.
/// </summary>
internal static class IndicatorLogicBinaryStore
{
    public static void Save(string directory, IndicatorModel model)
    {
    }
}
