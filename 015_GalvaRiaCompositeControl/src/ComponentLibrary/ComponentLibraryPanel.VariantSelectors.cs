/*
 * Builds the "font / size / motion" editing panel for one component variant in the component
 * library. BuildVariantMetricPanel adds a header whose reset action calls
 * ResetComponentVariantDefaults, then a card holding the rows that BuildVariantMetricRows picks by
 * testing the variant's ComponentKey. Each row is a selector bound to one of the panel's shared
 * _selected… fields. A change or reset writes that field and then calls
 * RefreshCurrentComponentDesigner, so the preview is rebuilt from the updated state.
 * GetComponentVariantColorStateInfo separately maps a color property name to the visual state it
 * belongs to and a display label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Globalization;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel : Border
    {
        /// <summary>
        /// Returns a vertical stack with a section header and a single card. The card is either an
        /// empty-state placeholder or a card listing every metric row that applies to the variant.
        /// </summary>
        private Control BuildVariantMetricPanel(BasicComponentVariantOption option)
        {
            var panel = new FxStackPanel
            {
                Spacing = 10d
            };
            // The header text says that only the font sizes, corner radii, spacings and adjustable
            // motion properties the current control actually uses are shown. Its reset callback
            // restores the variant's defaults through ResetComponentVariantDefaults.
            panel.Children.Add(CreateSectionHeader(
                option.DisplayName + "字体 / 尺寸 / 动效",
                "只展示当前控件实际使用的字号、圆角、间距和可动态调整的动效属性。",
                () => ResetComponentVariantDefaults(option)));

            // BuildVariantMetricRows is a lazy iterator that creates new controls each time it is
            // enumerated. Materializing it once means the Length test and the card receive the
            // same control instances, and none are built twice.
            var rows = BuildVariantMetricRows(option).ToArray();
            // With no rows, the placeholder card says the control uses no size or motion
            // properties directly. Otherwise the row count is shown as an invariant-culture
            // string, so five rows show "5", and the rows go into a flexible token card.
            panel.Children.Add(rows.Length == 0
                ? CreateEmptyVariantPropertyCard("字体 / 尺寸 / 动效", "当前控件没有直接使用尺寸或动效属性。")
                : CreateFlexibleTokenSectionCard("字体 / 尺寸 / 动效", rows.Length.ToString(CultureInfo.InvariantCulture), rows));

            return panel;
        }

        /// <summary>
        /// Yields rows in a fixed order: text variant, bold options, button icons, toggle-button
        /// icons, text-button icon, combo box, icon control, breadcrumb, overflow tab bar, tab
        /// control, numeric box, then motion rows and finally the variant's metric editors. Groups
        /// are tested independently, so one key can collect rows from several groups. For example,
        /// "avalonia.selection.iconToggleButton" contributes its three toggle rows ahead of the
        /// motion rows and metric editors.
        /// </summary>
        private IEnumerable<Control> BuildVariantMetricRows(BasicComponentVariantOption option)
        {
            // The text-variant selector is offered only when the variant declares support for it,
            // and it always comes first.
            if (option.SupportsTextVariant)
            {
                yield return CreateComponentTextVariantSelector(option);
            }

            // Text-block variants get a bold on/off toggle followed by the font weight used when
            // bold is on.
            if (IsFxTextBlockComponent(option.ComponentKey))
            {
                yield return CreateFxTextBlockBoldToggle(option.ComponentKey);
                yield return CreateFxTextBlockBoldFontWeightSelector(option.ComponentKey);
            }

            if (IsButtonComponent(option.ComponentKey))
            {
                // Icon-only buttons expose a single icon key. Other buttons expose separate
                // leading, trailing and loading icons. Both kinds then share the fill color row.
                if (IsButtonIconComponent(option.ComponentKey))
                {
                    yield return CreateButtonIconSelector();
                }
                else
                {
                    yield return CreateButtonLeadingIconSelector();
                    yield return CreateButtonTrailingIconSelector();
                    yield return CreateButtonLoadingIconSelector();
                }

                yield return CreateButtonIconFillColorSelector();
            }

            // These five keys are matched exactly but case-insensitively. A new suffix variant of
            // these toggle buttons only gets the icon and color rows if it is added to this list.
            if (string.Equals(option.ComponentKey, "avalonia.selection.iconToggleButton", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(option.ComponentKey, "avalonia.selection.iconToggleButton.emphasis", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(option.ComponentKey, "avalonia.selection.iconToggleButton.small", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(option.ComponentKey, "avalonia.selection.sidebarNavToggleButton", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(option.ComponentKey, "avalonia.selection.sidebarNavToggleButton.icon", StringComparison.OrdinalIgnoreCase))
            {
                yield return CreateIconToggleButtonIconSelector();
                yield return CreateToggleButtonIconFillColorSelector();
                yield return CreateToggleButtonActiveIconFillColorSelector();
            }

            if (IsTextButtonIconComponent(option.ComponentKey))
            {
                yield return CreateTextButtonIconSelector();
            }

            if (IsComboBoxComponent(option.ComponentKey))
            {
                yield return CreateComboBoxDisplayMemberPathSelector();
                yield return CreateComboBoxLeadingIconSelector();
                yield return CreateComboBoxIconFillColorSelector();
            }

            // The icon picker is shared by plain and bordered icon variants. The fill, hover and
            // size-pattern rows below are limited to the plain icon variant.
            if (IsGalvaRiaIconComponent(option.ComponentKey) || IsBorderedGalvaRiaIconComponent(option.ComponentKey))
            {
                yield return CreateGalvaRiaIconSelector();
            }

            if (IsGalvaRiaIconComponent(option.ComponentKey))
            {
                yield return CreateGalvaRiaIconFillColorSelector();
                yield return CreateGalvaRiaIconHoverFillColorSelector();
                yield return CreateGalvaRiaIconSizePatternSelector();
            }

            if (IsBreadcrumbComponent(option.ComponentKey))
            {
                yield return CreateBreadcrumbCurrentIndexSelector();
                yield return CreateBreadcrumbSeparatorIconSelector();
            }

            if (IsOverflowTabBarComponent(option.ComponentKey))
            {
                yield return CreateOverflowTabBarDisplayMemberPathSelector();
                yield return CreateOverflowTabBarOverflowTextSelector();
                yield return CreateOverflowTabBarIconSelector();
                yield return CreateOverflowTabBarSelectedTextSelector();
            }

            if (IsTabControlComponent(option.ComponentKey))
            {
                yield return CreateTabControlOverflowThresholdSelector();
            }

            if (IsNumericUpDownComponent(option.ComponentKey))
            {
                yield return CreateNumericDecimalPlacesSelector();
                yield return CreateNumericThousandSeparatorSelector();
            }

            // Motion rows come after all component-specific selectors, so those selectors appear
            // above the motion settings in the card.
            foreach (var row in BuildVariantMotionRows(option))
            {
                yield return row;
            }

            // The variant's own metric editors come last, each turned into a row by
            // BuildBasicMetricEditor in the order the variant lists them.
            foreach (var editor in option.MetricEditors)
                yield return BuildBasicMetricEditor(editor);
        }

        /// <summary>
        /// The current key is passed as a value, not a getter, so the selector starts from the key
        /// held when the row is built. Picking an icon stores the key and refreshes the preview.
        /// Reset restores the star icon. The final argument is false.
        /// </summary>
        private Grid CreateIconToggleButtonIconSelector()
        {
            return CreateIconSelector(
                "图标",
                "FxToggleButton.IconKey",
                _selectedIconToggleButtonIconKey,
                selectedIconKey =>
                {
                    _selectedIconToggleButtonIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedIconToggleButtonIconKey = FigmaIconKeys.CommonStar24;
                    RefreshCurrentComponentDesigner();
                },
                false);
        }

        /// <summary>
        /// Leading icon of a regular button. Reset clears the key to an empty string rather than
        /// choosing a default icon. The final argument is true.
        /// </summary>
        private Grid CreateButtonLeadingIconSelector()
        {
            return CreateIconSelector(
                "前置图标",
                "FxButton.LeadingIconKey",
                _selectedButtonLeadingIconKey,
                selectedIconKey =>
                {
                    _selectedButtonLeadingIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedButtonLeadingIconKey = string.Empty;
                    RefreshCurrentComponentDesigner();
                },
                true);
        }

        /// <summary>
        /// Icon of an icon-only button. Reset restores the settings icon, and the final argument is
        /// false.
        /// </summary>
        private Grid CreateButtonIconSelector()
        {
            return CreateIconSelector(
                "图标",
                "FxButton.IconKey",
                _selectedButtonIconKey,
                selectedIconKey =>
                {
                    _selectedButtonIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedButtonIconKey = FigmaIconKeys.CommonSetting24;
                    RefreshCurrentComponentDesigner();
                },
                false);
        }

        /// <summary>
        /// Trailing icon of a regular button. It mirrors the leading selector: reset clears the key
        /// to an empty string, and the final argument is true.
        /// </summary>
        private Grid CreateButtonTrailingIconSelector()
        {
            return CreateIconSelector(
                "后置图标",
                "FxButton.TrailingIconKey",
                _selectedButtonTrailingIconKey,
                selectedIconKey =>
                {
                    _selectedButtonTrailingIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedButtonTrailingIconKey = string.Empty;
                    RefreshCurrentComponentDesigner();
                },
                true);
        }

        /// <summary>
        /// Loading-state icon of a regular button. Reset returns to the shared loading tip icon
        /// rather than clearing the key.
        /// </summary>
        private Grid CreateButtonLoadingIconSelector()
        {
            return CreateIconSelector(
                "加载图标",
                "FxButton.LoadingIconKey",
                _selectedButtonLoadingIconKey,
                selectedIconKey =>
                {
                    _selectedButtonLoadingIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedButtonLoadingIconKey = TipIconKeys.Loading;
                    RefreshCurrentComponentDesigner();
                },
                false);
        }

        /// <summary>
        /// Dropdown selectors take a getter lambda, so the selected entry reflects the field when
        /// it is read rather than when the row was built. This list includes the default choice,
        /// and reset clears the brush key to an empty string.
        /// </summary>
        private Grid CreateButtonIconFillColorSelector()
        {
            return CreateLocalStringDropdownSelector(
                "图标颜色",
                "FxButton.IconFillColorKey",
                CreateBrushKeyChoiceDefinitions(includeDefaultChoice: true),
                () => _selectedButtonIconFillColorKey,
                value =>
                {
                    _selectedButtonIconFillColorKey = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedButtonIconFillColorKey = string.Empty;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// A single key drives the text button's leading or trailing icon, as the property label
        /// shows. Reset restores the right-arrow icon, and the final argument is true.
        /// </summary>
        private Grid CreateTextButtonIconSelector()
        {
            return CreateIconSelector(
                "图标",
                "FxButton.LeadingIconKey / TrailingIconKey",
                _selectedTextButtonIconKey,
                selectedIconKey =>
                {
                    _selectedTextButtonIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedTextButtonIconKey = FigmaIconKeys.CommonArrowRight24;
                    RefreshCurrentComponentDesigner();
                },
                true);
        }

        /// <summary>
        /// Used for both plain and bordered icon variants. Reset restores the search icon.
        /// </summary>
        private Grid CreateGalvaRiaIconSelector()
        {
            return CreateIconSelector(
                "图标",
                "GalvaRiaIcon.IconKey",
                _selectedGalvaRiaIconKey,
                selectedIconKey =>
                {
                    _selectedGalvaRiaIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedGalvaRiaIconKey = FigmaIconKeys.CommonSearch24;
                    RefreshCurrentComponentDesigner();
                },
                false);
        }

        /// <summary>
        /// Built without the default choice, so a concrete brush key is always selected. Reset
        /// restores "Brush.IconSecondary".
        /// </summary>
        private Grid CreateGalvaRiaIconFillColorSelector()
        {
            return CreateLocalStringDropdownSelector(
                "填充颜色",
                "GalvaRiaIcon.FillColorKey",
                CreateBrushKeyChoiceDefinitions(includeDefaultChoice: false),
                () => _selectedGalvaRiaIconFillColorKey,
                value =>
                {
                    _selectedGalvaRiaIconFillColorKey = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedGalvaRiaIconFillColorKey = "Brush.IconSecondary";
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Brush applied while the pointer is over the icon, with no default choice offered. Reset
        /// restores "Brush.IconActive".
        /// </summary>
        private Grid CreateGalvaRiaIconHoverFillColorSelector()
        {
            return CreateLocalStringDropdownSelector(
                "Hover 颜色",
                "GalvaRiaIcon.HoverFillResourceKey",
                CreateBrushKeyChoiceDefinitions(includeDefaultChoice: false),
                () => _selectedGalvaRiaIconHoverFillColorKey,
                value =>
                {
                    _selectedGalvaRiaIconHoverFillColorKey = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedGalvaRiaIconHoverFillColorKey = "Brush.IconActive";
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// The enum round-trips through its name: ToString yields e.g. "Standard", and
        /// Enum.TryParse maps it back to IconSizePattern.Standard. A value that does not parse
        /// leaves the field unchanged and skips the refresh.
        /// </summary>
        private Grid CreateGalvaRiaIconSizePatternSelector()
        {
            return CreateLocalStringDropdownSelector(
                "尺寸模式",
                "GalvaRiaIcon.SizePattern",
                CreateIconSizePatternChoiceDefinitions(),
                () => _selectedGalvaRiaIconSizePattern.ToString(),
                value =>
                {
                    if (Enum.TryParse<IconSizePattern>(value, out var pattern))
                    {
                        _selectedGalvaRiaIconSizePattern = pattern;
                        RefreshCurrentComponentDesigner();
                    }
                },
                () =>
                {
                    _selectedGalvaRiaIconSizePattern = IconSizePattern.Standard;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Selects which item property the combo box displays. Reset restores "Text".
        /// </summary>
        private Grid CreateComboBoxDisplayMemberPathSelector()
        {
            return CreateLocalStringDropdownSelector(
                "显示字段",
                "FxComboBox.DisplayMemberPath",
                CreateComboBoxDisplayMemberPathChoiceDefinitions(),
                () => _selectedComboBoxDisplayMemberPath,
                value =>
                {
                    _selectedComboBoxDisplayMemberPath = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedComboBoxDisplayMemberPath = "Text";
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// The index is shown as an invariant-culture string and parsed back to an int. Parsed
        /// values are clamped to 0–2, so "5" becomes 2 and "-1" becomes 0. Non-numeric input is
        /// ignored without a refresh. Reset selects index 2.
        /// </summary>
        private Grid CreateBreadcrumbCurrentIndexSelector()
        {
            return CreateLocalStringDropdownSelector(
                "当前层级",
                "FxBreadcrumb.CurrentIndex",
                CreateBreadcrumbCurrentIndexChoiceDefinitions(),
                () => _selectedBreadcrumbCurrentIndex.ToString(CultureInfo.InvariantCulture),
                value =>
                {
                    if (int.TryParse(value, out var selectedValue))
                    {
                        _selectedBreadcrumbCurrentIndex = Math.Clamp(selectedValue, 0, 2);
                        RefreshCurrentComponentDesigner();
                    }
                },
                () =>
                {
                    _selectedBreadcrumbCurrentIndex = 2;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Icon drawn between breadcrumb items. Reset restores the right-arrow icon.
        /// </summary>
        private Grid CreateBreadcrumbSeparatorIconSelector()
        {
            return CreateIconSelector(
                "分隔图标",
                "FxBreadcrumb.SeparatorIconKey",
                _selectedBreadcrumbSeparatorIconKey,
                selectedIconKey =>
                {
                    _selectedBreadcrumbSeparatorIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedBreadcrumbSeparatorIconKey = FigmaIconKeys.CommonArrowRight24;
                    RefreshCurrentComponentDesigner();
                },
                false);
        }

        /// <summary>
        /// Same pattern as the combo box display field, but stored in the overflow tab bar's own
        /// field. Reset restores "Text".
        /// </summary>
        private Grid CreateOverflowTabBarDisplayMemberPathSelector()
        {
            return CreateLocalStringDropdownSelector(
                "显示字段",
                "FxOverflowTabBar.DisplayMemberPath",
                CreateOverflowTabBarDisplayMemberPathChoiceDefinitions(),
                () => _selectedOverflowTabBarDisplayMemberPath,
                value =>
                {
                    _selectedOverflowTabBarDisplayMemberPath = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedOverflowTabBarDisplayMemberPath = "Text";
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Fixed text shown on the overflow entry. Reset restores the preset label "全部主力".
        /// </summary>
        private Grid CreateOverflowTabBarOverflowTextSelector()
        {
            return CreateLocalStringDropdownSelector(
                "溢出文案",
                "FxOverflowTabBar.OverflowText",
                CreateOverflowTabBarOverflowTextChoiceDefinitions(),
                () => _selectedOverflowTabBarOverflowText,
                value =>
                {
                    _selectedOverflowTabBarOverflowText = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedOverflowTabBarOverflowText = "全部主力";
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Icon on the overflow entry. Reset restores the small down-arrow icon.
        /// </summary>
        private Grid CreateOverflowTabBarIconSelector()
        {
            return CreateIconSelector(
                "溢出图标",
                "FxOverflowTabBar.OverflowIconKey",
                _selectedOverflowTabBarIconKey,
                selectedIconKey =>
                {
                    _selectedOverflowTabBarIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedOverflowTabBarIconKey = FigmaIconKeys.CommonArrowDown12;
                    RefreshCurrentComponentDesigner();
                },
                false);
        }

        /// <summary>
        /// Parsed values are clamped to 2–8, so "10" becomes 8 and "1" becomes 2. Unparsable input
        /// leaves the threshold as it is. Reset restores 4.
        /// </summary>
        private Grid CreateTabControlOverflowThresholdSelector()
        {
            return CreateLocalStringDropdownSelector(
                "溢出阈值",
                "FxTabControl.OverflowThreshold",
                CreateTabOverflowThresholdChoiceDefinitions(),
                () => _selectedTabOverflowThreshold.ToString(CultureInfo.InvariantCulture),
                value =>
                {
                    if (int.TryParse(value, out var selectedValue))
                    {
                        _selectedTabOverflowThreshold = Math.Clamp(selectedValue, 2, 8);
                        RefreshCurrentComponentDesigner();
                    }
                },
                () =>
                {
                    _selectedTabOverflowThreshold = 4;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Unlike the other selectors here, it takes the component key and keeps no field of its
        /// own. The current choice is resolved from the component's state, applying a preset is
        /// delegated to ApplyTabControlIndicatorStylePreset, and reset to
        /// ResetTabControlIndicatorStylePreset.
        /// </summary>
        private Grid CreateTabControlIndicatorStylePresetSelector(string componentKey)
        {
            return CreateLocalStringDropdownSelector(
                "指示块样式方案",
                "FxTabControl.IndicatorStylePreset",
                CreateTabIndicatorStylePresetChoiceDefinitions(),
                () => ResolveTabControlIndicatorStylePresetChoiceKey(componentKey),
                value =>
                {
                    // Choosing the custom entry, matched case-insensitively, returns without
                    // applying anything, so the existing settings are left untouched.
                    if (string.Equals(value, TabIndicatorStylePresetCustom, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    ApplyTabControlIndicatorStylePreset(componentKey, value);
                },
                () => ResetTabControlIndicatorStylePreset(componentKey));
        }

        /// <summary>
        /// bool.ToString yields "True" or "False", and bool.TryParse reads these back
        /// case-insensitively, so the value round-trips. Any unparsable value becomes false and
        /// still triggers a refresh. Reset selects following the selected item.
        /// </summary>
        private Grid CreateOverflowTabBarSelectedTextSelector()
        {
            return CreateLocalStringDropdownSelector(
                "文案模式",
                "FxOverflowTabBar.UseSelectedOverflowText",
                CreateBooleanChoiceDefinitions("跟随选中项", "固定文案"),
                () => _selectedOverflowTabBarUsesSelectedText.ToString(),
                value =>
                {
                    _selectedOverflowTabBarUsesSelectedText = bool.TryParse(value, out var selectedValue) && selectedValue;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedOverflowTabBarUsesSelectedText = true;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Parsed values are clamped to 0–8 decimal places, so "12" becomes 8. Unparsable input is
        /// ignored. Reset restores 2.
        /// </summary>
        private Grid CreateNumericDecimalPlacesSelector()
        {
            return CreateLocalStringDropdownSelector(
                "小数位数",
                "FxNumericUpDown.DecimalPlaces",
                CreateNumericDecimalPlaceChoiceDefinitions(),
                () => _selectedNumericDecimalPlaces.ToString(CultureInfo.InvariantCulture),
                value =>
                {
                    if (int.TryParse(value, out var selectedValue))
                    {
                        _selectedNumericDecimalPlaces = Math.Clamp(selectedValue, 0, 8);
                        RefreshCurrentComponentDesigner();
                    }
                },
                () =>
                {
                    _selectedNumericDecimalPlaces = 2;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Same boolean round-trip as the overflow text mode: unparsable input becomes false, and
        /// reset turns the separator back on.
        /// </summary>
        private Grid CreateNumericThousandSeparatorSelector()
        {
            return CreateLocalStringDropdownSelector(
                "千分位",
                "FxNumericUpDown.UseThousandSeparator",
                CreateBooleanChoiceDefinitions("显示千分位", "不显示千分位"),
                () => _selectedNumericUseThousandSeparator.ToString(),
                value =>
                {
                    _selectedNumericUseThousandSeparator = bool.TryParse(value, out var selectedValue) && selectedValue;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedNumericUseThousandSeparator = true;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Leading icon inside the combo box. Reset clears the key to an empty string, and the
        /// final argument is true.
        /// </summary>
        private Grid CreateComboBoxLeadingIconSelector()
        {
            return CreateIconSelector(
                "前置图标",
                "FxComboBox.LeadingIconKey",
                _selectedComboBoxIconKey,
                selectedIconKey =>
                {
                    _selectedComboBoxIconKey = selectedIconKey;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedComboBoxIconKey = string.Empty;
                    RefreshCurrentComponentDesigner();
                },
                true);
        }

        /// <summary>
        /// Built without the default choice. Reset restores "Brush.IconPrimary" rather than
        /// clearing the key.
        /// </summary>
        private Grid CreateComboBoxIconFillColorSelector()
        {
            return CreateLocalStringDropdownSelector(
                "图标颜色",
                "FxComboBox.IconFillColorKey",
                CreateBrushKeyChoiceDefinitions(includeDefaultChoice: false),
                () => _selectedComboBoxIconFillColorKey,
                value =>
                {
                    _selectedComboBoxIconFillColorKey = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedComboBoxIconFillColorKey = "Brush.IconPrimary";
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Icon brush for the toggle button's unchecked state. The list includes the default
        /// choice, and reset clears the key to an empty string.
        /// </summary>
        private Grid CreateToggleButtonIconFillColorSelector()
        {
            return CreateLocalStringDropdownSelector(
                "图标颜色",
                "FxToggleButton.IconFillColorKey",
                CreateBrushKeyChoiceDefinitions(includeDefaultChoice: true),
                () => _selectedToggleButtonIconFillColorKey,
                value =>
                {
                    _selectedToggleButtonIconFillColorKey = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedToggleButtonIconFillColorKey = string.Empty;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Icon brush for the checked state. It works like the unchecked brush selector but writes
        /// its own field, so the two colors can differ.
        /// </summary>
        private Grid CreateToggleButtonActiveIconFillColorSelector()
        {
            return CreateLocalStringDropdownSelector(
                "选中图标颜色",
                "FxToggleButton.ActiveIconFillColorKey",
                CreateBrushKeyChoiceDefinitions(includeDefaultChoice: true),
                () => _selectedToggleButtonActiveIconFillColorKey,
                value =>
                {
                    _selectedToggleButtonActiveIconFillColorKey = value;
                    RefreshCurrentComponentDesigner();
                },
                () =>
                {
                    _selectedToggleButtonActiveIconFillColorKey = string.Empty;
                    RefreshCurrentComponentDesigner();
                });
        }

        /// <summary>
        /// Matches exactly the two text-button keys, ignoring case. A null key compares unequal to
        /// both and yields false.
        /// </summary>
        private static bool IsTextButtonIconComponent(string? componentKey)
        {
            return string.Equals(componentKey, "button.text.trailingIcon", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(componentKey, "button.text.leadingIcon", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the "button.icon" key, compared case-insensitively, counts as an icon-only button.
        /// A null key yields false.
        /// </summary>
        private static bool IsButtonIconComponent(string? componentKey)
        {
            return string.Equals(componentKey, "button.icon", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a variant color property name to the visual state it belongs to and a display
        /// label. For example, "hoverBorder" gives PointerOver with the border-color label. Labels
        /// repeat across states, so the state is what tells them apart. Unknown names return null.
        /// </summary>
        private static (ComponentVariantVisualState State, string Label)? GetComponentVariantColorStateInfo(string componentKey, string propertyName)
        {
            // For the check toggle button, the two icon color entries are relabeled as the badge
            // area color and the badge check-mark color.
            var isCheckToggleButton = string.Equals(componentKey, "avalonia.selection.checkToggleButton", StringComparison.OrdinalIgnoreCase);
            // The string switch compares ordinally and is case-sensitive, so "Background" falls
            // through to the null arm rather than matching "background".
            return propertyName switch
            {
                "background" => (ComponentVariantVisualState.Default, "背景色"),
                "foreground" => (ComponentVariantVisualState.Default, "文字色"),
                "border" => (ComponentVariantVisualState.Default, "边框色"),
                "secondaryForeground" => (ComponentVariantVisualState.Default, "次级文字色"),
                "placeholderForeground" => (ComponentVariantVisualState.Default, "占位文字色"),
                "iconForeground" => (ComponentVariantVisualState.Default, isCheckToggleButton ? "角标区域色" : "图标色"),
                "hoverBackground" => (ComponentVariantVisualState.PointerOver, "背景色"),
                "hoverForeground" => (ComponentVariantVisualState.PointerOver, "文字色"),
                "hoverBorder" => (ComponentVariantVisualState.PointerOver, "边框色"),
                "pressedBackground" => (ComponentVariantVisualState.Pressed, "背景色"),
                "pressedForeground" => (ComponentVariantVisualState.Pressed, "文字色"),
                "pressedBorder" => (ComponentVariantVisualState.Pressed, "边框色"),
                "focusBorder" => (ComponentVariantVisualState.Focus, "边框色"),
                "activeBackground" => (ComponentVariantVisualState.Active, "背景色"),
                "activeForeground" => (ComponentVariantVisualState.Active, "文字色"),
                "activeBorder" => (ComponentVariantVisualState.Active, "边框色"),
                "activeIconForeground" => (ComponentVariantVisualState.Active, isCheckToggleButton ? "角标对勾色" : "图标色"),
                "activeHoverBackground" => (ComponentVariantVisualState.ActivePointerOver, "背景色"),
                "activeHoverForeground" => (ComponentVariantVisualState.ActivePointerOver, "文字色"),
                "activeHoverBorder" => (ComponentVariantVisualState.ActivePointerOver, "边框色"),
                "errorBorder" => (ComponentVariantVisualState.Error, "边框色"),
                "disabledBackground" => (ComponentVariantVisualState.Disabled, "背景色"),
                "disabledForeground" => (ComponentVariantVisualState.Disabled, "文字色"),
                "disabledBorder" => (ComponentVariantVisualState.Disabled, "边框色"),
                _ => null
            };
        }
    }
}
