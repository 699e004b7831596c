/*
 * Holds validation errors, warnings, widget count and quality; valid only when no errors were
 * recorded.
 */
namespace GalvaRia.Business.AI;

public sealed class AILayoutTemplateValidationSummary
{
    public List<string> Errors { get; } = [];

    public List<string> Warnings { get; } = [];

    public int WidgetCount { get; set; }

    public int Quality { get; set; }

    public bool IsValid => Errors.Count == 0;
}
