/*
 * Types for local form validation: a result that holds cleaned error messages, and a rule that
 * pairs a field with a function producing its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace GalvaRia.UI;

/// <summary>
/// 描述一次表单本地校验的结果。
/// </summary>
public sealed class GalvaRiaFormValidationResult
{
    public GalvaRiaFormValidationResult(IEnumerable<string> errors)
    {
        // Blank and null entries are dropped and the rest are trimmed, so [" a ", "", null]
        // becomes ["a"].
        Errors = errors
            .Where(error => !string.IsNullOrWhiteSpace(error))
            .Select(error => error.Trim())
            .ToArray();
    }

    public IReadOnlyList<string> Errors { get; }

    /// <summary>
    /// Valid exactly when no non-blank message survived the cleanup.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// A shared empty result whose IsValid is true.
    /// </summary>
    public static GalvaRiaFormValidationResult Valid { get; } = new(Array.Empty<string>());
}

/// <summary>
/// 描述一个表单字段及其本地校验规则。
/// </summary>
public sealed class GalvaRiaFormValidationRule
{
    public GalvaRiaFormValidationRule(GalvaRiaFormField field, Func<string?> validator)
    {
        // Both arguments are required; a null field or validator throws ArgumentNullException.
        Field = field ?? throw new ArgumentNullException(nameof(field));
        Validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    public GalvaRiaFormField Field { get; }

    public Func<string?> Validator { get; }
}
