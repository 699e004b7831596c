/*
 * Declares a settable error flag for form controls.
 */
namespace GalvaRia.UI;

public interface CalreVioFormControl
{
    bool IsError { get; set; }
}
