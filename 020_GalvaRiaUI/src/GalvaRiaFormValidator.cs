/*
 * Runs field check functions registered through chained AddRule calls and writes their messages
 * into each field's ErrorText. Validate evaluates every rule in insertion order without stopping
 * early. All failure messages go into the returned result, each field shows only its first failing
 * message, and fields with no failure are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.UI;

/// <summary>
/// 适合企业 RIA 表单的轻量校验编排器，负责维护规则集合并统一驱动字段错误提示。
/// 设计原理：使用集中式校验入口聚合多个字段规则，先基于当前输入即时刷新每个字段的错误文本，
/// 再让 <see cref="GalvaRiaFormField"/> 只负责展示。这样既能避免每个页面都手写一套相同的校验样板，
/// 又能保持校验器对 Avalonia 和远程会话契约保持隔离。所有规则都显式执行，而不是提前短路，
/// 这样一次验证可以一次性给出完整的反馈列表。校验器支持链式调用。
/// </summary>
public sealed class GalvaRiaFormValidator
{
    private readonly List<GalvaRiaFormValidationRule> _rules = [];

    public IReadOnlyList<GalvaRiaFormValidationRule> Rules => _rules;

    public GalvaRiaFormValidator AddRule(GalvaRiaFormField field, Func<string> validator)
    {
        _rules.Add(new GalvaRiaFormValidationRule(field, validator));
        return this;
    }

    public void ClearErrors()
    {
        foreach (var field in _rules.Select(rule => rule.Field).Distinct())
        {
            field.ErrorText = string.Empty;
        }
    }

    public GalvaRiaFormValidationResult Validate()
    {
        var fieldErrors = new Dictionary<GalvaRiaFormField, string>();
        var errors = new List<string>();

        foreach (var rule in _rules)
        {
            // A rule that returns null, empty or whitespace counts as passing, and messages are
            // trimmed. Example: rules A and B on one field return "Required" and " Too long ". The
            // errors list then holds both messages, and the field shows Required because the first
            // message per field is kept.
            var message = rule.Validator()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(message))
            {
                continue;
            }

            errors.Add(message);
            if (!fieldErrors.ContainsKey(rule.Field))
            {
                fieldErrors[rule.Field] = message;
            }
        }

        foreach (var field in _rules.Select(rule => rule.Field).Distinct())
        {
            field.ErrorText = fieldErrors.TryGetValue(field, out var message)
                ? message
                : string.Empty;
        }

        return errors.Count == 0
            ? GalvaRiaFormValidationResult.Valid
            : new GalvaRiaFormValidationResult(errors);
    }
}
