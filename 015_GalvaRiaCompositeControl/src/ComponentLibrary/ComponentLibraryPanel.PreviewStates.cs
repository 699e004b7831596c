using Avalonia.Controls;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>Button 组件交互态。</summary>
    private enum ButtonPreviewState
    {
        Normal,
        Hover,
        Pressed,
        Disabled
    }

    /// <summary>CheckBox 组件交互态。</summary>
    private enum CheckBoxPreviewState
    {
        Normal,
        Hover,
        Pressed,
        Disabled,
        Error
    }

    /// <summary>ComboBox 组件交互态。</summary>
    private enum ComboBoxPreviewState
    {
        Normal,
        Hover,
        Open,
        Active,
        Disabled
    }

    /// <summary>
    /// Visual states a component variant's colour tokens are grouped by, in the order the editor
    /// lists them (see ComponentVariantVisualStateOrder).
    /// </summary>
    private enum ComponentVariantVisualState
    {
        Default,
        PointerOver,
        Pressed,
        Focus,
        Active,
        ActivePointerOver,
        Error,
        Disabled
    }
}
