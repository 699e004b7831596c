/*
 * Numeric stepper layouts: compact, or overlaid on the input.
 */
namespace GalvaRia.UI;

public enum FxNumericStepperVariant
{
    Compact,
    InputOverlay,
}
