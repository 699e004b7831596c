/*
 * Builds the default-quantity trade settings page from the shared Draft. The page has a card with
 * the quantity mode row and one follow-up row, a recommendation title, a second card of preset
 * rows and the position fill mode row, and a hint box. The fund-percent preset row uses a
 * borderless combo box as its label, and picking an option writes the normalized mode into
 * Draft.DefaultQuantity and saves at once. Stored mode strings go through
 * NormalizeFundPercentBaseMode both when the combo is built and when it changes, so any unknown
 * value shows and saves as the first option.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade;

internal sealed class TradeDefaultQuantitySettingsContent : TradeSettingsContentBase
{
    /// <summary>
    /// The combo is fixed at 76 wide while its drop-down is 148 wide, which is why the wider list
    /// is aligned to the combo's left edge below.
    /// </summary>
    private const double FundPercentModeComboWidth = 76d;
    private const double FundPercentModeDropDownWidth = 148d;
    private const double FundPercentModeSelectionTextRightReserve = 18d;

    internal TradeDefaultQuantitySettingsContent(TradeSettingsEditContext context) : base(context)
    {
        // Builds the content during construction, after base(context) has run, so Draft is read as
        // it stands at that moment.
        ReloadContent();
    }

    protected override Control BuildContentCore()
    {
        var root = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };

        var basicCard = CreateCardBody();
        basicCard.Children.Add(CreateDefaultQuantityModeRow());
        // Only one of the two rows is created, chosen from UseVarietyMode as read when the content
        // is built.
        basicCard.Children.Add(Draft.DefaultQuantity.UseVarietyMode
            ? CreateDefaultQuantityActionRow()
            : CreateDefaultFundPercentRow());
        root.Children.Add(CreateCard(basicCard));

        var orderPriceTitle = CreateRecommendationTitle();
        orderPriceTitle.Margin = new Thickness(0, 8, 0, 8);
        root.Children.Add(orderPriceTitle);

        var card = CreateCardBody();
        // Unlike the fund-percent row below, this preset row passes an empty unit suffix, while
        // that row passes "%".
        card.Children.Add(CreatePresetRow(
            "平仓下单价格",
            Draft.DefaultQuantity.MultiplierPresets,
            string.Empty,
            SaveMultiplierPresets));
        card.Children.Add(CreateFundPercentPresetRow());
        card.Children.Add(CreateDivider());
        card.Children.Add(CreatePositionFillModeRow());
        root.Children.Add(CreateCard(card));

        var hint = CreateHintBox();
        hint.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(hint);
        return root;
    }

    private Control CreateFundPercentPresetRow()
    {
        // Normalizing first guarantees the stored value equals one option's Value, so the combo
        // opens with a selection even when Draft holds null or an unknown string.
        var selectedMode = NormalizeFundPercentBaseMode(Draft.DefaultQuantity.FundPercentBaseMode);
        var modeComboBox = CreateFundPercentModeComboBox(selectedMode);
        modeComboBox.SelectionChanged += (_, _) =>
        {
            // A cleared selection leaves SelectedItem null, and such an event is ignored rather
            // than saved.
            if (modeComboBox.SelectedItem is not FundPercentModeOption option)
            {
                return;
            }

            Draft.DefaultQuantity.FundPercentBaseMode = NormalizeFundPercentBaseMode(option.Value);
            SaveDraftTradeSettings();
        };

        // This overload takes the combo box in place of a text label, so the mode selector sits
        // where the row title would be.
        return CreatePresetRow(
            modeComboBox,
            Draft.DefaultQuantity.FundPercentPresets,
            "%",
            SaveFundPercentPresets);
    }

    private static FxComboBox CreateFundPercentModeComboBox(string selectedMode)
    {
        // The lookup is exact and ordinal, and it finds a match only because the caller passes a
        // normalized value; any other string would leave SelectedItem null.
        var selectedOption = FundPercentModeOptions.FirstOrDefault(
            option => string.Equals(option.Value, selectedMode, StringComparison.Ordinal));
        var comboBox = new FxComboBox
        {
            ItemsSource = FundPercentModeOptions,
            SelectedItem = selectedOption,
            DisplayMemberPath = nameof(FundPercentModeOption.DisplayName),
            Variant = FxComboBoxVariant.SecondaryMedium,
            ItemVariant = FxItemVariant.Default,
            ItemConfig = new FxItemConfig
            {
                SelectedBackgroundKey = "Brush.SurfaceActive"
            },
            Width = FundPercentModeComboWidth,
            MinWidth = FundPercentModeComboWidth,
            DropDownWidth = FundPercentModeDropDownWidth,
            AlignWiderDropDownToLeftEdge = true,
            ExpandSelectionContentIntoGlyphColumn = true,
            SelectionContentRightReserve = FundPercentModeSelectionTextRightReserve,
            Height = 24,
            MinHeight = 24,
            MaxHeight = 24,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            FontWeight = Avalonia.Media.FontWeight.Medium,
            Size = GalvaRiaControlSize.Small
        };
        SettingsControlFactory.ApplySettingsComboBoxPopupStyle(comboBox);
        comboBox.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone);
        // Both the base and the medium-text token groups are overridden, setting the background,
        // border and state backgrounds to transparent so that only the selected text shows.
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox", "background", "Brush.Transparent");
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox", "border", "Brush.Transparent");
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox", "hoverBackground", "Brush.Transparent");
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox.text.medium", "background", "Brush.Transparent");
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox.text.medium", "border", "Brush.Transparent");
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox.text.medium", "hoverBackground", "Brush.Transparent");
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox.text.medium", "pressedBackground", "Brush.Transparent");
        comboBox.OverrideBrushToken("avalonia.datetime.comboBox.text.medium", "activeBackground", "Brush.Transparent");
        return comboBox;
    }

    /// <summary>
    /// Only an exact ordinal match of the second option's value is kept; null, empty, differently
    /// cased or any other text maps to the first option.
    /// </summary>
    private static string NormalizeFundPercentBaseMode(string? value)
    {
        return string.Equals(value, "权益资金百分比", StringComparison.Ordinal)
            ? "权益资金百分比"
            : "可用资金百分比";
    }

    /// <summary>
    /// Value is what gets stored in Draft, and DisplayName is what the combo shows through
    /// DisplayMemberPath; the array order is the list order.
    /// </summary>
    private static readonly FundPercentModeOption[] FundPercentModeOptions =
    [
        new("可用资金百分比", "可用资金占比"),
        new("权益资金百分比", "权益资金占比")
    ];

    /// <summary>
    /// An immutable pairing of stored value and display text, compared by reference when the combo
    /// tracks its selection.
    /// </summary>
    private sealed class FundPercentModeOption
    {
        public FundPercentModeOption(string value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public string Value { get; }

        public string DisplayName { get; }
    }
}
