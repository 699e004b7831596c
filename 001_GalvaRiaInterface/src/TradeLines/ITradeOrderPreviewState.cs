/*
 * Tracks one current TradeOrderPreview, which may be null; owners activate, deactivate and clear
 * it by an owner ID string.
 */
namespace GalvaRia.Interface.TradeLines;

public interface ITradeOrderPreviewState
{
    event Action<IReadOnlyCollection<string>>? Changed;

    TradeOrderPreview? Current { get; }

    void Activate(string ownerId);

    void Deactivate(string ownerId);

    void Publish(TradeOrderPreview preview);

    void Clear(string ownerId);
}
