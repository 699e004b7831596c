/*
 * Declares two immutable records. The first bundles an optional event handler and an optional
 * query handler that returns an object. The second names a bridge event with an optional payload.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Threading;
using GalvaRia.Interface;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using TextBox = Avalonia.Controls.TextBox;

namespace GalvaRia.CompositeControl;

public sealed record GalvaRiaBrowserBridgeCallbacks(
    Action<GalvaRiaBrowserBridgeEvent>? EventHandler = null,
    Func<GalvaRiaBrowserBridgeEvent, object?>? QueryHandler = null);

public sealed record GalvaRiaBrowserBridgeEvent(
    string EventName,
    object? Payload = null);
