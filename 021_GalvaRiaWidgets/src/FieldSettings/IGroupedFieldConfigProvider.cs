/*
 * Field config provider that adds a group title.
 */
namespace GalvaRia.Widgets.FieldSettings;

public interface IGroupedFieldConfigProvider : IFieldConfigProvider
{
    string GroupTitle { get; }
}
