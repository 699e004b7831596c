/*
 * Interface for cloud sync of drawn lines. A session is started and ended asynchronously.
 * Subscriptions return an IDisposable that ends them. Mutations are queued singly, in batches, or
 * as one delete-all-unlocked request.
 */
namespace GalvaRia.Interface.Chart;

public interface IDrawLineCloudSyncService
{
    Task StartSessionAsync(CancellationToken cancellationToken = default);

    Task EndSessionAsync(CancellationToken cancellationToken = default);

    IDisposable Subscribe(DrawLineCloudScope scope, Action<DrawLineCloudSnapshot> onSnapshot);

    void Enqueue(DrawLineCloudMutation mutation);

    void EnqueueBatch(IReadOnlyList<DrawLineCloudMutation> mutations);

    void EnqueueDeleteAllUnlocked(DrawLineCloudDeleteAllScope scope);
}
