namespace GalvaRia.Widgets.FieldSettings;

/// <summary>
/// A provider whose fields are all always shown: the settings window only lets the user reorder
/// them, never hide or add one.
/// </summary>
public interface IOrderOnlyFieldConfigProvider : IFieldConfigProvider
{
}
