/*
 * Groups three trade-line contracts: a style table per line kind with a reset to defaults, an edit
 * flag tied to login state, and an order-preview state whose activation and clearing are keyed by
 * owner id. Each one raises a Changed event.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.TradeLines;

public interface ITradeLineStyleService
{
    event Action? Changed;

    IReadOnlyDictionary<TradeLineKind, TradeLineStyle> GetSnapshot();

    TradeLineStyle Get(TradeLineKind kind);

    void Set(TradeLineKind kind, TradeLineStyle style);

    void ResetDefaults();
}

public interface ITradeLoginStateService
{
    event Action? Changed;

    bool CanEdit { get; }
}

public interface ITradeOrderPreviewState
{
    event Action<IReadOnlyCollection<string>>? Changed;

    TradeOrderPreview? Current { get; }

    void Activate(string ownerId);

    void Deactivate(string ownerId);

    void Publish(TradeOrderPreview preview);

    void Clear(string ownerId);
}
