/*
 * Result of a Pine indicator operation, with optional error text, detail, id and activation error.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;
internal sealed record DshPineOutcome(string? Error, string? Detail = null, string? Id = null, string? ActivationError = null);
