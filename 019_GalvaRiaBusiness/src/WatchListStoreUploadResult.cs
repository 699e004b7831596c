/*
 * Carries the outcome of a watch-list cloud upload: success with a version, a version conflict
 * with the conflicting version and a default message, or a plain failure with version 0.
 */
namespace GalvaRia.Business;

internal sealed record WatchListStoreUploadResult(
    bool IsSuccess,
    bool IsVersionConflict,
    long Version = 0,
    string? ErrorMessage = null)
{
    public static WatchListStoreUploadResult Success(long version = 0)
    {
        return new WatchListStoreUploadResult(true, false, version, null);
    }

    public static WatchListStoreUploadResult VersionConflict(long version, string? errorMessage = null)
    {
        return new WatchListStoreUploadResult(false, true, version, errorMessage ?? "自选云端版本冲突");
    }

    public static WatchListStoreUploadResult Failure(string errorMessage)
    {
        return new WatchListStoreUploadResult(false, false, 0, errorMessage);
    }
}
