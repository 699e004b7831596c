/*
 * Declares nested record types that describe editor rows for the component library panel. They
 * cover color tokens with a default reference key, metric tokens with optional semantic choices,
 * color rows grouped by visual state, string choices, and combo box options.
 */
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Interface;
using GalvaRia.Model;
using GalvaRia.UI;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
namespace GalvaRia.CompositeControl.ComponentLibrary
{
    /// <summary>
    /// 部件库展示面板
    /// </summary>
    internal sealed partial class ComponentLibraryPanel : Border
    {
        private sealed partial record BasicComponentVariantOption;

        private sealed record BasicColorEditorDefinition(
            string TokenName,
            string Description,
            string DefaultReferenceKey);

        /// <summary>
        /// Choices and DefaultChoiceResourceKey default to null when omitted, so a metric row may
        /// carry no choice list; a choice built without FixedValue gets double.NaN.
        /// </summary>
        private sealed record BasicMetricEditorDefinition(
            string DisplayTokenName,
            string ResourceKey,
            string Description,
            IReadOnlyList<BasicMetricChoiceDefinition>? Choices = null,
            string? DefaultChoiceResourceKey = null);

        /// <summary>
        /// Groups the color rows edited for one ComponentVariantVisualState under a shared title.
        /// </summary>
        private sealed record ComponentVariantColorStateGroup(
            ComponentVariantVisualState State,
            string Title,
            IReadOnlyList<BasicColorEditorDefinition> Rows);

        /// <summary>
        /// 基础部件数值项可选择的语义化取值。
        /// </summary>
        internal sealed record BasicMetricChoiceDefinition(
            string DisplayName,
            string ResourceKey,
            double FixedValue = double.NaN);

        private sealed record BasicStringChoiceDefinition(
            string DisplayName,
            string ResourceKey);

        private sealed partial record BasicComboBoxOption(
            string Text,
            string Code,
            string Description)
        {
            /// <summary>
            /// Overrides the record's generated ToString, so any display that falls back to
            /// ToString shows only Text instead of the full member listing.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }
        }
    }
}
