/*
 * Tag text styles: a title and three label sizes.
 */
namespace GalvaRia.UI;

public enum FxTagVariant
{
    Title,
    Label16,
    Label14,
    Label12,
}
