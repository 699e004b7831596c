/*
 * Shows a fixed-size modal dialog that confirms exercising or abandoning an option. It has an
 * action-type combo box, a read-only contract box and a quantity stepper capped at the default
 * quantity. ShowAsync builds the window, awaits ShowDialog, then reads the confirmed flag, the
 * selected action and the quantity back from the inner content object. The content sets the
 * window's confirmed flag through a callback, and only after ConfirmAsync finds the clamped
 * quantity within range. Edits to the stepper's value or text are forced back into range, and a
 * guard flag stops the clamp's own writes from running it again.
 */
using GalvaRia.CompositeControl.Settings;
using GalvaRia.Model;
using GalvaRia.UI;
using System;
using System.Globalization;
using System.Threading.Tasks;
using AvaloniaWindow = Avalonia.Controls.Window;

using AvaloniaWindowStartupLocation = Avalonia.Controls.WindowStartupLocation;
using AvaloniaControl = Avalonia.Controls.Control;
using AvaloniaGrid = Avalonia.Controls.Grid;
using AvaloniaGridLengths = Avalonia.Controls.ColumnDefinitions;

using AvaloniaRowDefinitions = Avalonia.Controls.RowDefinitions;

using AvaloniaEventHandler = System.EventHandler<Avalonia.Input.KeyEventArgs>;

namespace GalvaRia.Trade.Widgets.PositionWidget;

/// <summary>
/// 行权二次确认对话框。
/// 包含行权类型、合约和手数输入。
/// </summary>
internal sealed class OptionExerciseDialog : GalvaRiaModalDialogWindow
  {
    /// <summary>
    /// Width and height are also pinned as both minimum and maximum in the constructor, so the
    /// window keeps this exact size.
    /// </summary>
    private const double DialogWidth = 408;
    private const double DialogHeight = 210;
    private const double ContentGap = 12;
    private const double FieldHeight = 36;
    private const double ActionButtonHeight = 32;
    private const double ActionButtonWidth = 58;
    private const double FieldCornerRadius = 8;
    /// <summary>
    /// The three field widths become the form grid's column widths; the separate drop-down width
    /// lets the opened list be wider than the 92-unit field.
    /// </summary>
    private const double ActionTypeFieldWidth = 92;
    private const double ActionTypeDropDownWidth = 120;
    private const double ContractFieldWidth = 170;
    private const double QuantityFieldWidth = 84;

    /// <summary>
    /// Holds the input controls; ShowAsync reads the selected action and the quantity from it after
    /// the window closes.
    /// </summary>
    private readonly OptionExerciseDialogContent _content;
    /// <summary>
    /// Only becomes true through the callback handed to the content, which runs only in
    /// ConfirmAsync; Escape or any other close leaves it false.
    /// </summary>
    private bool _confirmed;

    private OptionExerciseDialog(string symbol, int defaultQuantity, bool isOutOfMoney)
      : base("行权", null, DialogWidth, DialogHeight)
      {
        // The lambda captures this window, so the content can flag confirmation without holding a
        // reference to the dialog.
        _content = new OptionExerciseDialogContent(symbol, defaultQuantity, isOutOfMoney, () => _confirmed = true);
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        WindowStartupLocation = AvaloniaWindowStartupLocation.CenterOwner;
        ConfigureStandardDialogContent(_content, new GalvaRiaModalDialogFooterConfig(
          [
            new GalvaRiaModalDialogActionConfig(
              text: "取消",
              variant: GalvaRiaButtonVariant.Secondary,
              behavior: GalvaRiaModalDialogActionBehavior.Cancel,
              minWidth: ActionButtonWidth),
            new GalvaRiaModalDialogActionConfig(
              text: "执行",
              variant: GalvaRiaButtonVariant.Primary,
              behavior: GalvaRiaModalDialogActionBehavior.Confirm,
              minWidth: ActionButtonWidth)
          ],
          style: GalvaRiaModalDialogFooterStyle.Inline,
          buttonHeight: ActionButtonHeight), _content);
        // Escape closes without setting _confirmed, so ShowAsync then returns Confirmed as false.
        KeyDown += (_, e) =>
        {
          if (e.Key == Avalonia.Input.Key.Escape)
          {
            Close();
          }
        };
      }

    protected override Avalonia.CornerRadius GetWindowCornerRadius() =>
      new(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusLg));

    /// <summary>
    /// The action type and quantity are returned even when the dialog was cancelled, so callers
    /// must check Confirmed before using them.
    /// </summary>
    public static async Task<(bool Confirmed, ActionType ActionType, int Quantity)> ShowAsync(
      AvaloniaWindow parent,
      string symbol,
      int defaultQuantity,
      bool isOutOfMoney)
    {
      var dialog = new OptionExerciseDialog(symbol, defaultQuantity, isOutOfMoney);
      await dialog.ShowDialog(parent);
      return (dialog._confirmed, dialog._content.SelectedActionType, dialog._content.Quantity);
    }

    private sealed class OptionExerciseDialogContent : GalvaRiaModalDialogContentBase
    {
      private readonly FxNumericStepper _quantityInput;
      private readonly FxComboBox _actionTypeBox;
      private readonly Action _onConfirm;
      /// <summary>
      /// Never below 1: a default quantity of 0 or -3 still gives a cap of 1, which matches the
      /// stepper's Maximum.
      /// </summary>
      private readonly int _maxQuantity;
      /// <summary>
      /// Set while ClampQuantityInput writes to the stepper, so any change events those writes
      /// raise do not clamp again.
      /// </summary>
      private bool _isClampingQuantityInput;

      public OptionExerciseDialogContent(
        string symbol,
        int defaultQuantity,
        bool isOutOfMoney,
        Action onConfirm)
      {
        _maxQuantity = Math.Max(1, defaultQuantity);
        _onConfirm = onConfirm;
        _quantityInput = CreateQuantityInput(defaultQuantity);
        _actionTypeBox = CreateActionTypeField();
        // Value and text changes both clamp first and then notify, so the dialog state is
        // re-evaluated against the already-clamped quantity.
        _quantityInput.ValueChanged += (_, _) =>
        {
          ClampQuantityInput();
          NotifyDialogStateChanged();
        };
        _quantityInput.TextChanged += (_, _) =>
        {
          ClampQuantityInput();
          NotifyDialogStateChanged();
        };
        // Clamps once more when focus leaves, without raising a state notification.
        _quantityInput.LostFocus += (_, _) => ClampQuantityInput();
        Content = BuildContent(symbol, isOutOfMoney);
      }

      public int Quantity => (int)_quantityInput.Value;

      /// <summary>
      /// Falls back to Execute when nothing is selected or the selection is not an action item.
      /// </summary>
      public ActionType SelectedActionType =>
        _actionTypeBox.SelectedItem is OptionExerciseActionItem item ? item.ActionType : ActionType.Execute;

      /// <summary>
      /// With a cap of 5, a quantity of 5 passes and 6 or 0 fails.
      /// </summary>
      public override bool CanConfirm => Quantity > 0 && Quantity <= _maxQuantity;

      public override void OnDialogOpened() => _quantityInput.Focus();

      /// <summary>
      /// Clamps first so that typed text not yet applied is brought into range before the check; on
      /// failure it returns false and the callback is not called.
      /// </summary>
      public override Task<bool> ConfirmAsync()
      {
        ClampQuantityInput();
        if (!CanConfirm)
        {
          return Task.FromResult(false);
        }

        _onConfirm();
        return Task.FromResult(true);
      }

      /// <summary>
      /// Stacks the form grid with the out-of-money warning below it, and adds the warning only
      /// when that flag is set.
      /// </summary>
      private AvaloniaControl BuildContent(string symbol, bool isOutOfMoney)
      {
        var root = new FxStackPanel
        {
          Orientation = Avalonia.Layout.Orientation.Vertical,
          Spacing = ContentGap,
          Margin = new Avalonia.Thickness(0)
        };
        root.Children.Add(CreateFormGrid(symbol));
        if (isOutOfMoney)
        {
          var warning = new FxTextBlock
          {
            Text = "注意：当前期权处于虚值状态。",
            Margin = new Avalonia.Thickness(0)
          };
          TextBlockExtension.SetForegroundKey(warning, "Brush.TextTertiary");
          TextBlockExtension.SetFontSizeKey(warning, FontKeys.Smaller);
          root.Children.Add(warning);
        }

        return root;
      }

      /// <summary>
      /// Three fixed-width columns over two auto rows: labels go in row 0 and their inputs in row
      /// 1, column by column.
      /// </summary>
      private AvaloniaControl CreateFormGrid(string symbol)
      {
        var grid = new AvaloniaGrid
        {
          ColumnDefinitions = new AvaloniaGridLengths($"{ActionTypeFieldWidth},{ContractFieldWidth},{QuantityFieldWidth}"),
          RowDefinitions = new AvaloniaRowDefinitions("Auto,Auto"),
          ColumnSpacing = ContentGap,
          RowSpacing = 8
        };

        AddFormField(grid, 0, "行权类型", _actionTypeBox);
        AddFormField(grid, 1, "合约", CreateContractField(symbol));
        // Only the quantity column gets a limit hint, showing the cap in invariant culture so the
        // digits do not depend on locale.
        AddFormField(grid, 2, "手数", _quantityInput, _maxQuantity.ToString(CultureInfo.InvariantCulture));
        return grid;
      }

      /// <summary>
      /// Forces the value control to FieldHeight. With a non-empty limitValue, the header becomes a
      /// horizontal row of the label plus a bottom-aligned "less or equal" icon and the limit text;
      /// otherwise the label alone is the header.
      /// </summary>
      private static void AddFormField(
        AvaloniaGrid form,
        int column,
        string label,
        AvaloniaControl value,
        string? limitValue = null)
      {
        value.Height = FieldHeight;
        value.MinHeight = FieldHeight;
        value.MaxHeight = FieldHeight;
        value.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var labelView = new FxTextBlock
        {
          Text = label,
          VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        TextBlockExtension.SetForegroundKey(labelView, "Brush.TextPrimary");
        TextBlockExtension.SetFontSizeKey(labelView, FontKeys.Normal);

        AvaloniaControl header = labelView;
        if (!string.IsNullOrEmpty(limitValue))
        {
          var limitIcon = new GalvaRiaIcon(
            FigmaIconKeys.CommonLessEqual12,
            fillColorKey: "Brush.TextTertiary",
            hoverColorKey: "Brush.TextTertiary")
          {
            Width = 9,
            Height = 9,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 1, 0)
          };
          var limitText = new FxTextBlock
          {
            Text = limitValue,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
          };
          TextBlockExtension.SetForegroundKey(limitText, "Brush.TextTertiary");
          TextBlockExtension.SetFontSizeKey(limitText, FontKeys.Smallest);

          var limitHint = new FxStackPanel
          {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(6, 0, 0, 1)
          };
          limitHint.Children.Add(limitIcon);
          limitHint.Children.Add(limitText);

          var headerRow = new FxStackPanel
          {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
          };
          headerRow.Children.Add(labelView);
          headerRow.Children.Add(limitHint);
          header = headerRow;
        }

        // Header and value share the column index, with the header in row 0 above the value in row
        // 1.
        AvaloniaGrid.SetColumn(header, column);
        AvaloniaGrid.SetRow(header, 0);
        form.Children.Add(header);

        AvaloniaGrid.SetColumn(value, column);
        AvaloniaGrid.SetRow(value, 1);
        form.Children.Add(value);
      }

      /// <summary>
      /// The contract is only displayed, not edited: the symbol sits in a bordered box and is
      /// trimmed with an ellipsis when it is wider than 170 units.
      /// </summary>
      private static AvaloniaControl CreateContractField(string symbol)
      {
        var text = new FxTextBlock
        {
          Text = symbol,
          TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
          VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        TextBlockExtension.SetForegroundKey(text, "Brush.TextTertiary");
        TextBlockExtension.SetFontSizeKey(text, FontKeys.Small);
        var border = new FxBorder
        {
          Child = text,
          Width = ContractFieldWidth,
          Height = FieldHeight,
          BorderThickness = new Avalonia.Thickness(1),
          CornerRadius = new Avalonia.CornerRadius(FieldCornerRadius),
          Padding = new Avalonia.Thickness(8, 0, 8, 0),
          VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        BorderExtension.SetBackgroundKey(border, "Brush.SurfaceButtonBase");
        BorderExtension.SetBorderBrushKey(border, "Brush.Border04");
        return border;
      }

      /// <summary>
      /// Two items, Execute first and preselected. Width and height are pinned as exact, minimum
      /// and maximum, so the field stays 92 by 36.
      /// </summary>
      private static FxComboBox CreateActionTypeField()
      {
        OptionExerciseActionItem[] items =
        [
          new("行权", ActionType.Execute),
          new("放弃", ActionType.Abandon)
        ];
        var comboBox = SettingsControlFactory.CreatePrimaryComboBox(items, items[0], ActionTypeDropDownWidth);
        comboBox.Width = ActionTypeFieldWidth;
        comboBox.MinWidth = ActionTypeFieldWidth;
        comboBox.MaxWidth = ActionTypeFieldWidth;
        comboBox.Height = FieldHeight;
        comboBox.MinHeight = FieldHeight;
        comboBox.MaxHeight = FieldHeight;
        comboBox.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        ControlExtension.SetFontSizeKey(comboBox, FontKeys.Normal);
        // ItemConfig is updated with a with-expression, which produces a copy that keeps the other
        // settings and only sets the font size; a new config is created when none exists.
        comboBox.ItemConfig = comboBox.ItemConfig is null
          ? new FxItemConfig { FontSizeKey = FontKeys.Normal }
          : comboBox.ItemConfig with { FontSizeKey = FontKeys.Normal };
        // The closed box shows item.ToString(), which the action item record overrides to return
        // its display text.
        comboBox.SelectionBoxItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>(
          (item, _) =>
          {
            var text = new FxTextBlock
            {
              Text = item?.ToString() ?? string.Empty,
              VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
              TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            TextBlockExtension.SetForegroundKey(text, "Brush.TextPrimary");
            TextBlockExtension.SetFontSizeKey(text, FontKeys.Normal);
            return text;
          },
          supportsRecycling: false);
        return comboBox;
      }

      /// <summary>
      /// Integer-only stepper ranging from 1 to max(1, defaultQuantity), starting at that top
      /// value; for example, a default of 3 starts at 3 with range 1 to 3.
      /// </summary>
      private static FxNumericStepper CreateQuantityInput(int defaultQuantity)
      {
        var input = new FxNumericStepper
        {
          Value = Math.Max(1, defaultQuantity),
          Minimum = 1,
          Maximum = Math.Max(1, defaultQuantity),
          Step = 1,
          DecimalPlaces = 0,
          Height = FieldHeight,
          MinHeight = FieldHeight,
          MaxHeight = FieldHeight,
          Width = QuantityFieldWidth,
          Variant = FxNumericStepperVariant.Compact,
          RestrictToNumericInput = true,
          InputTextAlignment = Avalonia.Media.TextAlignment.Left,
          ShowSpinButtons = true
        };
        return input;
      }

      /// <summary>
      /// Parses the stepper text, clamps it to 1 through the cap and writes the result back to both
      /// the value and the text. Text that does not parse is left alone, so the stepper's current
      /// Value still decides CanConfirm.
      /// </summary>
      private void ClampQuantityInput()
      {
        if (_isClampingQuantityInput)
        {
          return;
        }

        // Integer style allows surrounding whitespace and a leading sign but no decimal point or
        // group separators, so "2.5" fails both cultures and nothing is changed.
        if (!decimal.TryParse(_quantityInput.Text, System.Globalization.NumberStyles.Integer, CultureInfo.CurrentCulture, out var rawValue) &&
            !decimal.TryParse(_quantityInput.Text, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out rawValue))
        {
          return;
        }

        // With a cap of 5, text "8" clamps to 5 and text "0" or "-2" clamps to 1.
        var clampedValue = Math.Clamp(rawValue, 1, _maxQuantity);
        // Skips writing only when the value already equals the clamped number and the typed number
        // was already in range.
        if (clampedValue == _quantityInput.Value && clampedValue == rawValue)
        {
          return;
        }

        // The flag is raised before writing, in case these writes raise the ValueChanged and
        // TextChanged handlers that call this method again.
        _isClampingQuantityInput = true;
        try
        {
          _quantityInput.Value = clampedValue;
          // "F0" with the invariant culture writes a plain whole number, such as 5.
          _quantityInput.Text = clampedValue.ToString("F0", CultureInfo.InvariantCulture);
        }
        finally
        {
          // Resetting in finally keeps the guard from staying stuck if a setter throws, which
          // would otherwise stop all later clamping.
          _isClampingQuantityInput = false;
        }
      }

      /// <summary>
      /// Pairs the display text with its action type; the ToString override is what the combo box
      /// shows.
      /// </summary>
      private sealed record OptionExerciseActionItem(string Text, ActionType ActionType)
      {
        public override string ToString() => Text;
      }
    }
  }
