/*
 * Immutable record pairing an item's type and parent category with its name.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record DshInformationItem(string Type, string ParentCategory, string Name);
