/*
 * Declares the cloud-warning contract. Consumers read each security's warning state and display
 * state. They manage drawing price warns through async get, add, update and delete calls. They
 * react to events raised when state, drawings, triggers or overall data change. A small
 * price-bounds record closes the file.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.CloudWarn;

public interface ICloudWarnService
{
    event Action<Security, bool>? SecurityCloudWarnStateChanged;

    event Action<Security, CloudWarnSecurityDisplayState>? SecurityCloudWarnDisplayStateChanged;

    event Action<Security>? DrawingPriceWarnsChanged;

    event Action<Security>? LocalDrawingPriceWarnsChanged;

    event Action<CloudWarnTriggerNotification>? CloudWarnTriggered;

    event Action? CloudWarnDataAltered;

    /// <summary>
    /// Gives the most recent drawing price warn failure as plain text, outside the ResultInfo
    /// values that the async calls return.
    /// </summary>
    string LastDrawingPriceWarnFailureReason { get; }

    string BuildManageUrl(Security security, string? displayName = null, bool openAddWarn = false, string themeMode = "dark");

    bool HasCloudWarn(Security security);

    /// <summary>
    /// listJson may be null, so implementations have to accept a missing list for the given type.
    /// </summary>
    int ApplyWebWarningInformation(string type, string? listJson);

    CloudWarnSecurityDisplayState GetSecurityDisplayState(Security security);

    void MarkCloudWarnTriggerAsRead(CloudWarnTriggerNotification notification);

    Task RefreshSecurityStateAsync(Security security, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CloudWarnDrawingPriceWarn>> GetDrawingPriceWarnsAsync(Security security, CancellationToken cancellationToken = default);

    Task<CloudWarnPriceBounds> GetDrawingPriceBoundsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Add returns a ResultInfo that carries a string, while update and delete return a plain
    /// ResultInfo. Delete is keyed by the security plus the warn id rather than by a request.
    /// </summary>
    Task<ResultInfo<string>> AddDrawingPriceWarnAsync(CloudWarnDrawingRequest request, CancellationToken cancellationToken = default);

    Task<ResultInfo> UpdateDrawingPriceWarnAsync(CloudWarnDrawingRequest request, CancellationToken cancellationToken = default);

    Task<ResultInfo> DeleteDrawingPriceWarnAsync(Security security, string warnId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Min and Max are decimal, not double, so price limits keep their decimal digits exactly.
/// </summary>
public sealed record CloudWarnPriceBounds(decimal Min, decimal Max);
