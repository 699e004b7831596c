namespace GalvaRia.Business;

/// <summary>
/// A watch-list store that can also download the list fresh: no local snapshot fallback, and only
/// while the write lock key still matches the current account.
/// </summary>
internal interface IFreshWatchListStore : IWatchListStore
{
    System.Threading.Tasks.Task<WatchListStoreSnapshot> DownloadFreshAsync(string expectedLockKey);
}
