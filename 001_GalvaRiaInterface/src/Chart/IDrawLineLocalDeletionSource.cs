/*
 * Interface for subscribing to, and announcing, local drawing deletions by id.
 */
namespace GalvaRia.Interface.Chart;

public interface IDrawLineLocalDeletionSource
{
    IDisposable SubscribeLocalDeletions(DrawLineCloudScope scope, Action<string> onDeleted);

    void NotifyLocalDeletion(DrawLineCloudScope scope, string localId);
}
