/*
 * Carries a ready URL, epoch, owner window and liveness check together as one value.
 */
using System;
using GalvaRia.Ai.Runtime;
using Avalonia.Controls;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record HostControlAuxiliaryRoot(
    SuperCodeReadyUrl Ready,
    long Epoch,
    Window Owner,
    Func<bool> IsLive);
