/*
 * A filter entry pairing display text with a value restricted to enum types.
 */
using System;

namespace GalvaRia.CompositeControl.Option;

internal sealed record OptionNavigationFilterItem<T>(
    string Text,
    T Value)
    where T : struct, Enum;
