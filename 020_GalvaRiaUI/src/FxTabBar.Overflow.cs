/*
 * Declares an immutable record holding an overflow-menu entry's value, index, display text and
 * selected flag, compared by value.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace GalvaRia.UI;

public sealed record FxOverflowTabBarOverflowMenuItem(object? Value, int Index, string Text, bool IsSelected);
