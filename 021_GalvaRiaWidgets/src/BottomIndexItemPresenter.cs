/*
 * Owns one strip item: its view model, its control, and the spec and presentation options that
 * shape both. The presenter starts and resets with placeholder data. Apply turns a quote field map
 * into view data, overrides the name with ShortName when one is set, and keeps earlier values for
 * fields that arrive as "--". It returns the view model's change flag.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Widgets;

internal sealed class BottomIndexItemPresenter
{
    private readonly BottomIndexSpec _spec;
    private readonly BottomIndexItemControl _control;
    private readonly BottomIndexItemViewModel _viewModel;
    private readonly BottomIndexPresentationOptions _presentation;

    public BottomIndexItemPresenter(BottomIndexSpec spec, BottomIndexPresentationOptions presentation)
    {
        _spec = spec;
        _presentation = presentation;
        _viewModel = new BottomIndexItemViewModel(
            BottomIndexItemViewDataFactory.CreatePlaceholder(spec, presentation));
        _control = new BottomIndexItemControl(spec, _viewModel, presentation);
    }

    public Security Security => _spec.Security;

    public string DisplayName => _spec.Name;

    public BottomIndexItemControl Control => _control;

    public void SetConnected(bool connected)
    {
        _control.SetConnected(connected);
    }

    public void Reset()
    {
        _viewModel.Update(BottomIndexItemViewDataFactory.CreatePlaceholder(_spec, _presentation));
    }

    /// <summary>
    /// The current name falls back to the security code when the view model has none. The result is
    /// true only when the placeholder state or the name changed, as decided by
    /// BottomIndexItemViewModel.Update.
    /// </summary>
    public bool Apply(Dictionary<QuoteField, object?> fields)
    {
        var currentName = string.IsNullOrWhiteSpace(_viewModel.Name)
            ? _spec.Security.Code.ToString()
            : _viewModel.Name;
        var viewData = BottomIndexItemViewDataFactory.Create(_spec.Security, currentName, fields, _presentation);

        if (!string.IsNullOrWhiteSpace(_spec.ShortName))
        {
            viewData = viewData with { Name = _spec.ShortName! };
        }

        return _viewModel.Update(KeepPreviousValuesWhenMissing(viewData));
    }

    /// <summary>
    /// Each text travels with its brush key, so a kept value also keeps its colour. Example: a
    /// current LatestText of 3012.5 and an incoming "--" keep 3012.5 and its brush. The name, its
    /// brush and IsQuoteStrip always come from the incoming data.
    /// </summary>
    private BottomIndexItemViewData KeepPreviousValuesWhenMissing(
        BottomIndexItemViewData viewData)
    {
        var keepLatest = ShouldKeepPreviousValue(viewData.LatestText, _viewModel.LatestText);
        var keepRiseAmount = ShouldKeepPreviousValue(viewData.RiseAmountText, _viewModel.RiseAmountText);
        var keepRise = ShouldKeepPreviousValue(viewData.RiseText, _viewModel.RiseText);
        var keepTurnover = ShouldKeepPreviousValue(viewData.TurnoverText, _viewModel.TurnoverText);

        return new BottomIndexItemViewData(
            viewData.IsQuoteStrip,
            viewData.Name,
            keepLatest ? _viewModel.LatestText : viewData.LatestText,
            keepRiseAmount ? _viewModel.RiseAmountText : viewData.RiseAmountText,
            keepRise ? _viewModel.RiseText : viewData.RiseText,
            keepTurnover ? _viewModel.TurnoverText : viewData.TurnoverText,
            viewData.NameBrushKey,
            keepLatest ? _viewModel.LatestBrushKey : viewData.LatestBrushKey,
            keepRiseAmount ? _viewModel.RiseAmountBrushKey : viewData.RiseAmountBrushKey,
            keepRise ? _viewModel.RiseBrushKey : viewData.RiseBrushKey,
            keepTurnover ? _viewModel.TurnoverBrushKey : viewData.TurnoverBrushKey);
    }

    /// <summary>
    /// An exact "--" is kept only over a real value; an empty string or any other text replaces the
    /// current value.
    /// </summary>
    private static bool ShouldKeepPreviousValue(string incomingText, string currentText)
    {
        return incomingText == "--" &&
               currentText != "--";
    }
}
