/*
 * Tab control styles, with Default as the only member.
 */
namespace GalvaRia.UI;

public enum FxTabControlVariant
{
    Default,
}
