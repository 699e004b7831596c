/*
 * Builds a DataGrid subclass whose whole look comes from one FxDataGridStyleOptions object. The
 * constructor binds the component theme and calls ApplyGalvaRiaDataGridStyle. That method sets
 * grid properties, overrides theme resource keys in the grid's own Resources, builds ControlThemes
 * for headers, rows and cells, appends a long list of selector styles to Styles, and wires the
 * alternating-row handler. The row and cell themes derive from themes the application has
 * registered; the header theme instead swaps in a plain border-and-presenter template.
 * StyleKeyOverride keeps the stock DataGrid template, and OnApplyTemplate turns on horizontal
 * wheel scrolling for the scroll viewers that template creates.
 */
using Avalonia;
using System;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Threading;

namespace GalvaRia.UI;

public class FxDataGrid : DataGrid
{
    /// <summary>
    /// Header template used when options.HeaderControlTemplate is null. It is static and shared by
    /// every grid, which works because a FuncControlTemplate runs its function once per header and
    /// so builds a fresh border and presenter each time.
    /// </summary>
    private static readonly FuncControlTemplate<DataGridColumnHeader> DefaultColumnHeaderTemplate =
        new(static (_, _) =>
        {
            // Carries the part name a ContentControl looks for when it registers its content
            // presenter, so the header's Content is hosted here.
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // The template bindings forward the header's own Content, ContentTemplate and
            // alignments, so the header theme and styles that set these on DataGridColumnHeader
            // reach the presenter.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            // A transparent, zero-width border, so the header draws only its background and
            // content.
            var border = new Border
            {
                ClipToBounds = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Child = presenter
            };
            // Background, Padding and MinHeight are bound from the header, so HeaderBackground,
            // the hover background, HeaderPadding and HeaderHeight from the styles show up on this
            // border.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            border.Bind(Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty));

            return border;
        });

    public FxDataGrid()
    {
        // Runs before the style is applied; ApplyGalvaRiaDataGridStyle then sets Background,
        // Foreground and the other properties it covers directly on the grid.
        FxComponentThemeBinder.Bind(this, "avalonia.items.dataGrid");
        ApplyGalvaRiaDataGridStyle();
    }

    /// <summary>
    /// Can be called again with other options. Each call overwrites the direct properties, resource
    /// entries and themes, but it appends a new set of styles to Styles rather than replacing the
    /// earlier set.
    /// </summary>
    public void ApplyGalvaRiaDataGridStyle(FxDataGridStyleOptions? options = null)
    {
        // A null argument means the shared default options, so the constructor's call without
        // arguments gets the default look.
        options ??= FxDataGridStyleOptions.Default;

        Background = options.Background;

        // A blank or whitespace key falls back to the fixed Foreground brush. Otherwise the
        // foreground follows the named resource and changes when that resource is replaced, for
        // example on a theme switch.
        if (string.IsNullOrWhiteSpace(options.ForegroundBrushKey))
        {
            Foreground = options.Foreground;
        }
        else
        {
            Bind(
                TemplatedControl.ForegroundProperty,
                new DynamicResourceExtension(options.ForegroundBrushKey));
        }

        BorderBrush = options.BorderBrush;
        BorderThickness = options.BorderThickness;
        RowBackground = options.RowBackground;
        RowHeight = options.RowHeight;

        // The line brushes are transparent whatever GridLinesVisibility the options choose, so
        // lines may still take layout space but never show.
        HorizontalGridLinesBrush = Brushes.Transparent;
        VerticalGridLinesBrush = Brushes.Transparent;
        GridLinesVisibility = options.GridLinesVisibility;

        // Entries in the grid's own Resources are found before application-level ones. This
        // overrides these stock theme keys only inside this grid.
        Resources["DataGridGridLinesBrush"] = Brushes.Transparent;
        Resources["DataGridFillerColumnGridLinesBrush"] = Brushes.Transparent;

        // All four selected variants use the same brush, so a selected row looks the same whether
        // the grid is focused, unfocused or hovered.
        Resources["DataGridRowSelectedBackgroundBrush"] = options.SelectedRowBackground;
        Resources["DataGridRowSelectedUnfocusedBackgroundBrush"] = options.SelectedRowBackground;
        Resources["DataGridRowSelectedHoveredBackgroundBrush"] = options.SelectedRowBackground;
        Resources["DataGridRowSelectedHoveredUnfocusedBackgroundBrush"] = options.SelectedRowBackground;

        // Full opacity for each selected variant, so SelectedRowBackground shows at its own
        // strength instead of faded.
        Resources["DataGridRowSelectedBackgroundOpacity"] = 1.0;
        Resources["DataGridRowSelectedUnfocusedBackgroundOpacity"] = 1.0;
        Resources["DataGridRowSelectedHoveredBackgroundOpacity"] = 1.0;
        Resources["DataGridRowSelectedHoveredUnfocusedBackgroundOpacity"] = 1.0;

        // Cell background and focus visuals are transparent, so the row background is the only
        // colour seen under cell content.
        Resources["DataGridCellBackgroundBrush"] = Brushes.Transparent;
        Resources["DataGridCellFocusVisualPrimaryBrush"] = Brushes.Transparent;
        Resources["DataGridCellFocusVisualSecondaryBrush"] = Brushes.Transparent;

        // The row and cell themes can come back null when no base theme is found; the styles added
        // below still cover those elements then.
        ColumnHeaderTheme = CreateColumnHeaderTheme(options);
        RowTheme = CreateRowTheme(options);
        CellTheme = CreateCellTheme(options);

        // Headers only for columns, one selected row at a time, and the grid itself stays out of
        // focus and the tab order.
        HeadersVisibility = DataGridHeadersVisibility.Column;
        SelectionMode = DataGridSelectionMode.Single;
        MinColumnWidth = options.MinColumnWidth;
        Focusable = false;
        IsTabStop = false;

        // Each value is either a DynamicResourceExtension or a fixed brush, and both can be passed
        // to a Setter. The same values are reused by the styles below.
        var foreground = ResolveBrushValue(options.ForegroundBrushKey, options.Foreground);
        var headerForeground = ResolveBrushValue(options.HeaderForegroundBrushKey, options.HeaderForeground);

        // Repeats the header theme's values as a style, so they apply even where a header gets
        // another theme. Here the header BorderBrush comes from options while the thickness is
        // still zero.
        Styles.Add(new Style(static x => x.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, options.HeaderControlTemplate ?? DefaultColumnHeaderTemplate),
                new Setter(TemplatedControl.BackgroundProperty, options.HeaderBackground),
                new Setter(TemplatedControl.ForegroundProperty, headerForeground),
                new Setter(TemplatedControl.BorderBrushProperty, options.HeaderBorderBrush),
                new Setter(TemplatedControl.BorderThicknessProperty, RemoveGridBorder(options.HeaderBorderThickness)),
                new Setter(TemplatedControl.PaddingProperty, options.HeaderPadding),
                new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension(options.FontFamilyKey)),
                new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(options.HeaderFontSizeKey)),
                new Setter(TemplatedControl.FontWeightProperty, options.HeaderFontWeight),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, options.HeaderHorizontalContentAlignment),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MinHeightProperty, options.HeaderHeight)
            }
        });

        // Pushes the header colour and font onto every TextBlock inside a header, which also
        // reaches text built by a custom HeaderTemplate.
        Styles.Add(new Style(static x => x.OfType<DataGridColumnHeader>()
                .Descendant()
                .OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, headerForeground),
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension(options.FontFamilyKey)),
                new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension(options.HeaderFontSizeKey)),
                new Setter(TextBlock.FontWeightProperty, options.HeaderFontWeight),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Added only when a template is given; otherwise headers keep the content template they
        // already have.
        if (options.HeaderTemplate is not null)
        {
            Styles.Add(new Style(static x => x.OfType<DataGridColumnHeader>())
            {
                Setters =
                {
                    new Setter(ContentControl.ContentTemplateProperty, options.HeaderTemplate)
                }
            });
        }

        // Clears every border inside the header strip, including any separators the stock
        // presenter template draws with borders.
        Styles.Add(new Style(static x => x.OfType<DataGridColumnHeadersPresenter>()
                .Descendant()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(global::Avalonia.Controls.Border.BorderThicknessProperty, new Thickness(0))
            }
        });

        // Gives the header strip the same background as the headers, so no gap of another colour
        // shows past the last column.
        Styles.Add(new Style(static x => x.OfType<DataGridColumnHeadersPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, options.HeaderBackground),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
            }
        });

        // Matches every Rectangle anywhere in the grid's tree, not only those in the header area,
        // and makes its fill transparent.
        Styles.Add(new Style(static x => x.OfType<Rectangle>())
        {
            Setters =
            {
                new Setter(Shape.FillProperty, Brushes.Transparent)
            }
        });

        // Hover background for headers; the default template binds Border.Background to the
        // header, so this colour reaches the screen.
        Styles.Add(new Style(static x => x.OfType<DataGridColumnHeader>()
            .Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, options.HeaderHoverBackground)
            }
        });

        // Row look is set twice: on the row here, and on the Border inside its template further
        // down. The colour then shows whichever of the two paints. Height and MinHeight are both
        // RowHeight, so rows are fixed in height.
        Styles.Add(new Style(static x => x.OfType<DataGridRow>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, options.RowBackground),
                new Setter(TemplatedControl.ForegroundProperty, foreground),
                new Setter(Layoutable.HeightProperty, options.RowHeight),
                new Setter(Layoutable.MinHeightProperty, options.RowHeight)
            }
        });

        // Depends on ApplyAlternatingRowClass adding the class. It comes before the hover and
        // selected styles, so hover and selection still win on odd rows.
        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
            .Class("fx-alt-row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, options.AlternatingRowBackground)
            }
        });

        // Same colours for the Border inside the row template, which would otherwise paint the
        // stock row background over the row's own.
        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BackgroundProperty, options.RowBackground),
                new Setter(global::Avalonia.Controls.Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(global::Avalonia.Controls.Border.BorderThicknessProperty, new Thickness(0))
            }
        });

        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
                .Class("fx-alt-row")
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BackgroundProperty, options.AlternatingRowBackground)
            }
        });

        // Hover comes after the alternating styles and before the selected ones. So a hovered
        // plain or odd row gets RowHoverBackground, but a hovered selected row does not.
        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
            .Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, options.RowHoverBackground)
            }
        });

        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
                .Class(":pointerover")
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BackgroundProperty, options.RowHoverBackground)
            }
        });

        // The selected styles are added after hover, so SelectedRowBackground wins on a row that
        // is both selected and hovered.
        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
            .Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, options.SelectedRowBackground)
            }
        });

        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
                .Class(":selected")
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BackgroundProperty, options.SelectedRowBackground)
            }
        });

        // Names the selected-and-hovered case outright, at higher selector specificity, so hover
        // cannot replace the selection colour.
        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
                .Class(":selected")
                .Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, options.SelectedRowBackground)
            }
        });

        Styles.Add(new Style(static x => x.OfType<DataGridRow>()
                .Class(":selected")
                .Class(":pointerover")
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BackgroundProperty, options.SelectedRowBackground)
            }
        });

        // Presenters inside a selected row stay transparent, so they do not cover the row's
        // selection colour.
        Styles.Add(new Style(x => x.OfType<DataGridRow>()
                .Class(":selected")
                .Descendant()
                .OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });

        // Cells carry no background, border or focus visual of their own. Focusable false keeps
        // clicks and keys from moving focus into single cells.
        Styles.Add(new Style(static x => x.OfType<DataGridCell>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, foreground),
                new Setter(TemplatedControl.BorderBrushProperty, options.CellBorderBrush),
                new Setter(TemplatedControl.BorderThicknessProperty, RemoveGridBorder(options.CellBorderThickness)),
                new Setter(TemplatedControl.PaddingProperty, options.CellPadding),
                new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension(options.FontFamilyKey)),
                new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(options.CellFontSizeKey)),
                new Setter(TemplatedControl.FontWeightProperty, options.CellFontWeight),
                new Setter(InputElement.FocusableProperty, false),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        // Pushes the cell colour, font and alignment onto every TextBlock in a cell, including
        // those made by column templates.
        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Descendant()
                .OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, foreground),
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension(options.FontFamilyKey)),
                new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension(options.CellFontSizeKey)),
                new Setter(TextBlock.FontWeightProperty, options.CellFontWeight),
                new Setter(TextBlock.TextAlignmentProperty, options.CellTextAlignment),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Keeps the cell background transparent in each of these states, so the row's colour, not
        // a stock state colour, stays visible.
        ApplyTransparentCellState(":selected");
        ApplyTransparentCellState(":focus");
        ApplyTransparentCellState(":current");
        ApplyTransparentCellState(":focus-within");

        // Clears both the background and the focus adorner for keyboard-visible focus.
        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Class(":focus-visible"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        // Combined states get their own rules at higher specificity, so a stock rule that names
        // both states cannot win over the single-state rules above.
        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Class(":selected")
                .Class(":current"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });

        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Class(":selected")
                .Class(":focus-visible"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Class(":selected")
                .Class(":focus-within"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });

        // Clears the background, border brush and border thickness on the Border in the cell
        // template, so cells never draw separators.
        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BackgroundProperty, Brushes.Transparent),
                new Setter(global::Avalonia.Controls.Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(global::Avalonia.Controls.Border.BorderThicknessProperty, new Thickness(0))
            }
        });

        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Class(":selected")
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BackgroundProperty, Brushes.Transparent)
            }
        });

        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Class(":selected")
                .Descendant()
                .OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });

        // No focus frame on a row when focus is reached by keyboard.
        Styles.Add(new Style(x => x.OfType<DataGridRow>()
                .Class(":focus-visible")
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(global::Avalonia.Controls.Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        // Buttons inside cells lose their focus border and adorner, so they match the flat look of
        // the grid.
        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Descendant()
                .OfType<Button>()
                .Class(":focus-visible"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Descendant()
                .OfType<Button>()
                .Class(":focus"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        // Also clears the border brush on the Border inside the focused button's template, which
        // the button's own BorderBrush may not reach.
        Styles.Add(new Style(x => x.OfType<DataGridCell>()
                .Descendant()
                .OfType<Button>()
                .Class(":focus-visible")
                .Template()
                .OfType<global::Avalonia.Controls.Border>())
        {
            Setters =
            {
                new Setter(global::Avalonia.Controls.Border.BorderBrushProperty, Brushes.Transparent)
            }
        });

        // Unsubscribe first, so repeated calls never attach the handler twice, and turning
        // alternation off really removes it.
        LoadingRow -= ApplyAlternatingRowClass;

        if (options.UseAlternatingRows)
        {
            LoadingRow += ApplyAlternatingRowClass;
        }
    }

    /// <summary>
    /// Adds one transparent-background style for the given cell pseudo-class, e.g. ":current". The
    /// lambda captures pseudoClass, so it cannot be static like the other selectors.
    /// </summary>
    private void ApplyTransparentCellState(string pseudoClass)
    {
        Styles.Add(new Style(x => x.OfType<DataGridCell>()
            .Class(pseudoClass))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });
    }

    /// <summary>
    /// Not based on an existing theme: it sets the template itself, either the options' template or
    /// DefaultColumnHeaderTemplate. Border brush and thickness are fixed to transparent and zero
    /// here, unlike the header style in ApplyGalvaRiaDataGridStyle.
    /// </summary>
    private static ControlTheme CreateColumnHeaderTheme(FxDataGridStyleOptions options)
    {
        var headerForeground = ResolveBrushValue(options.HeaderForegroundBrushKey, options.HeaderForeground);

        return new ControlTheme(typeof(DataGridColumnHeader))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, options.HeaderControlTemplate ?? DefaultColumnHeaderTemplate),
                new Setter(TemplatedControl.BackgroundProperty, options.HeaderBackground),
                new Setter(TemplatedControl.ForegroundProperty, headerForeground),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, options.HeaderPadding),
                new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension(options.FontFamilyKey)),
                new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(options.HeaderFontSizeKey)),
                new Setter(TemplatedControl.FontWeightProperty, options.HeaderFontWeight),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, options.HeaderHorizontalContentAlignment),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MinHeightProperty, options.HeaderHeight)
            }
        };
    }

    private static ControlTheme? CreateDataGridElementTheme(Type targetType, Action<ControlTheme> configureTheme)
    {
        // Returns null when there is no running application or no ControlTheme registered for the
        // type, e.g. in a designer or a test host. The caller then assigns null to RowTheme or
        // CellTheme and the stock theme applies, so the styles added in ApplyGalvaRiaDataGridStyle
        // carry the look on their own.
        if (Avalonia.Application.Current is not { } app
            || !app.TryFindResource(targetType, out var resourceValue)
            || resourceValue is not ControlTheme baseTheme)
        {
            return null;
        }

        // BasedOn keeps the stock template and setters, and only the setters added by
        // configureTheme are layered on top.
        var theme = new ControlTheme(targetType)
        {
            BasedOn = baseTheme
        };

        // The callback adds setters and child styles to the new theme before it is returned.
        configureTheme(theme);

        return theme;
    }

    /// <summary>
    /// Builds a row theme on top of the application's DataGridRow theme. It sets the same values as
    /// the row styles, plus removing the focus adorner.
    /// </summary>
    private static ControlTheme? CreateRowTheme(FxDataGridStyleOptions options)
    {
        var foreground = ResolveBrushValue(options.ForegroundBrushKey, options.Foreground);

        return CreateDataGridElementTheme(typeof(DataGridRow), theme =>
        {
            theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, options.RowBackground));
            theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, foreground));
            theme.Setters.Add(new Setter(Layoutable.HeightProperty, options.RowHeight));
            theme.Setters.Add(new Setter(Layoutable.MinHeightProperty, options.RowHeight));
            theme.Setters.Add(new Setter(Control.FocusAdornerProperty, null));

            // Fills the template's Rectangle named BackgroundRectangle with SelectedRowBackground
            // at opacity 1 in three states: selected, selected with focus, and selected with
            // hover.
            ApplyRowSelectionRectangleState(x =>
                x.Nesting().Class(":selected"));

            ApplyRowSelectionRectangleState(x =>
                x.Nesting().Class(":selected").Class(":focus"));

            ApplyRowSelectionRectangleState(x =>
                x.Nesting().Class(":selected").Class(":pointerover"));

            // Local helper that captures theme and options. Each call adds one child style whose
            // selector is the given state followed by the template rectangle.
            void ApplyRowSelectionRectangleState(Func<Selector, Selector> selectorBuilder)
            {
                theme.Children.Add(new Style(x =>
                    selectorBuilder(x)
                        .Template()
                        .OfType<Rectangle>()
                        .Name("BackgroundRectangle"))
                {
                    Setters =
                    {
                        new Setter(Shape.FillProperty, options.SelectedRowBackground),
                        new Setter(global::Avalonia.Visual.OpacityProperty, 1.0)
                    }
                });
            }
        });
    }

    /// <summary>
    /// Builds a cell theme on top of the application's DataGridCell theme, with the same values as
    /// the cell style in ApplyGalvaRiaDataGridStyle.
    /// </summary>
    private static ControlTheme? CreateCellTheme(FxDataGridStyleOptions options)
    {
        var foreground = ResolveBrushValue(options.ForegroundBrushKey, options.Foreground);

        return CreateDataGridElementTheme(typeof(DataGridCell), theme =>
        {
            theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
            theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, foreground));
            theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, options.CellBorderBrush));
            theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, RemoveGridBorder(options.CellBorderThickness)));
            theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, options.CellPadding));
            theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension(options.FontFamilyKey)));
            theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(options.CellFontSizeKey)));
            theme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, options.CellFontWeight));
            theme.Setters.Add(new Setter(InputElement.FocusableProperty, false));
            theme.Setters.Add(new Setter(Control.FocusAdornerProperty, null));
        });
    }

    /// <summary>
    /// Returns zero thickness for any input. For example, a CellBorderThickness of 1 still gives
    /// Thickness(0), so header and cell borders are drawn at zero width.
    /// </summary>
    private static Thickness RemoveGridBorder(Thickness borderThickness)
    {
        return new Thickness(0);
    }

    /// <summary>
    /// Whitespace-only keys count as absent. For example, key " " with a red fallback returns the
    /// red brush, while key "X" returns a dynamic lookup of "X".
    /// </summary>
    private static object ResolveBrushValue(string? brushKey, IBrush fallback)
    {
        if (!string.IsNullOrWhiteSpace(brushKey))
        {
            return new DynamicResourceExtension(brushKey);
        }

        return fallback;
    }

    /// <summary>
    /// DataGrid reuses row containers, so a row that had the class may be loaded again at an even
    /// index. The else branch removes the class then.
    /// </summary>
    private static void ApplyAlternatingRowClass(object? sender, DataGridRowEventArgs e)
    {
        // Index 0 is not alternate, index 1 and 3 are. A negative index never gets the class.
        if (e.Row.Index >= 0 && e.Row.Index % 2 == 1)
        {
            e.Row.Classes.Add("fx-alt-row");
        }
        else
        {
            e.Row.Classes.Remove("fx-alt-row");
        }
    }
    /// <summary>
    /// The scroll viewers exist only after the base template is applied, so the search has to run
    /// after base.OnApplyTemplate.
    /// </summary>
    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        EnableHorizontalWheelScrollForInnerScrollViewers();
    }

    /// <summary>
    /// Walks the visual tree once. Scroll viewers created later, after this template pass, are not
    /// reached by this loop.
    /// </summary>
    private void EnableHorizontalWheelScrollForInnerScrollViewers()
    {
        foreach (var scrollViewer in this.GetVisualDescendants().OfType<ScrollViewer>())
        {
            HorizontalWheelScrollBehavior.SetIsEnabled(scrollViewer, true);
        }
    }
    /// <summary>
    /// Makes Avalonia look up the stock DataGrid theme and template for this subclass; without it,
    /// a theme keyed by FxDataGrid would be sought instead.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(DataGrid);
}
