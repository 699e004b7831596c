/*
 * Reads process environment variables and converts them to strings, integers, booleans or a
 * case-insensitive string set, returning the caller's default when a variable is unset, blank or
 * unparsable. Every call reads the variable again, and nothing is cached. GetBool goes through
 * TryParseBool, which recognizes both true words and false words. GetTruthyBool instead treats any
 * non-blank value outside its true list as false, not as the default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvaRia.Util
{
    /// <summary>
    /// 环境变量解析 helper。
    /// 原则：先读环境变量，读不到或解析失败再回落到调用方提供的默认值。
    ///
    /// 命名约定：所有 helper 都要求调用方显式给出 defaultValue，避免在 helper 内部
    /// 隐式注入环境相关的常量。配置解析完成后调用方仍然需要做边界校验，helper
    /// 只做语法层面的解析。
    /// </summary>
    public static class EnvironmentVariableHelper
    {
        public static string GetString(string name, string defaultValue)
        {
            string? value = Environment.GetEnvironmentVariable(name);
            // The value is trimmed, so "  abc " returns "abc".
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        public static string? GetOptionalString(string name)
        {
            string? value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public static int GetInt32(string name, int defaultValue)
        {
            // Invariant culture with NumberStyles.Integer allows surrounding whitespace and a
            // leading sign. An unset variable, "12a" or an overflowing "3000000000" all yield
            // defaultValue.
            return int.TryParse(
                Environment.GetEnvironmentVariable(name),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int value)
                ? value
                : defaultValue;
        }

        public static bool GetBool(string name, bool defaultValue)
        {
            // "off" gives false, but "maybe" fails to parse and gives defaultValue.
            return TryParseBool(Environment.GetEnvironmentVariable(name), out bool value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// 仅把 1/true/yes/on（大小写无关、首尾空白容忍）视为真。
        /// 未设置或仅含空白时回到调用方 <paramref name="defaultValue"/>。
        /// </summary>
        public static bool GetTruthyBool(string name, bool defaultValue)
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            string normalized = value.Trim();
            // "enabled" or "0" returns false here; defaultValue is reached only by an unset or
            // blank variable.
            return string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
        }

        public static IReadOnlySet<string> GetStringSet(string name, params char[] separators)
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                // The empty set uses the same case-insensitive comparer, so Contains behaves the
                // same as on a populated set.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            // A null or empty separators array falls back to the three default separators.
            char[] splitters = separators is { Length: > 0 } ? separators : [',', ';', '|'];
            // "a, B;;b" yields two entries, "a" and "B": the empty piece is dropped, pieces are
            // trimmed, and "b" is a case-insensitive duplicate of "B".
            return value
                .Split(splitters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private static bool TryParseBool(string? value, out bool result)
        {
            // Assigned first so the out value is defined on every failure path.
            result = false;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim();
            // bool.TryParse accepts "true" and "false" in any letter case.
            if (bool.TryParse(normalized, out result))
            {
                return true;
            }

            if (string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                return true;
            }

            if (string.Equals(normalized, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "off", StringComparison.OrdinalIgnoreCase))
            {
                result = false;
                return true;
            }

            // Any other text, such as "2", reports failure so the caller uses its default.
            return false;
        }
    }
}
