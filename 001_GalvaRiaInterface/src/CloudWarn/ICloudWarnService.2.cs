/*
 * Declares the cloud warn service. It covers per-security warn state and display state, building
 * the management URL, trigger notifications, and adding, reading, updating and deleting price
 * warns tied to drawings. Six events split the changes into state, display state, cloud drawing
 * warns, local drawing warns, triggers, and a CloudWarnDataAltered event with no payload. Security
 * and id parameters are nullable throughout, so callers may pass null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.CloudWarn
{
    public enum CloudWarnDisplayStatus
    {
        None,
        Running,
        Active,
        Disabled
    }

    public enum CloudWarnTriggerStatus
    {
        Open,
        Close,
        Deleted
    }

    public enum CloudWarnRunningState
    {
        Running,
        Closed,
        Expired
    }

    public enum CloudWarnTriggerType
    {
        Basic,
        Formula,
        Abnormal
    }

    public enum CloudWarnPriceDirection
    {
        RiseToOrAbove,
        FallToOrBelow
    }

    public interface ICloudWarnService
    {
        event Action<Security, bool>? SecurityCloudWarnStateChanged;
        event Action<Security, CloudWarnSecurityDisplayState>? SecurityCloudWarnDisplayStateChanged;
        event Action<Security>? DrawingPriceWarnsChanged;
        event Action<Security>? LocalDrawingPriceWarnsChanged;
        event Action<CloudWarnTriggerNotification>? CloudWarnTriggered;
        event Action? CloudWarnDataAltered;

        /// <summary>
        /// This is a plain string property with no event of its own, so it is read after a drawing
        /// price warn call fails to get the reason.
        /// </summary>
        string LastDrawingPriceWarnFailureReason { get; }

        /// <summary>
        /// The security can be null. Only themeMode has a non-null default, and openAddWarn is off
        /// unless it is requested.
        /// </summary>
        string BuildManageUrl(Security? security, string? displayName = null, bool openAddWarn = false, string themeMode = "dark");
        bool HasCloudWarn(Security? security);
        int ApplyWebWarningInformation(string? type, string? listJson);
        CloudWarnSecurityDisplayState GetSecurityDisplayState(Security? security);
        void MarkCloudWarnTriggerAsRead(CloudWarnTriggerNotification? notification);
        Task RefreshSecurityStateAsync(Security? security, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<CloudWarnDrawingPriceWarn>> GetDrawingPriceWarnsAsync(Security? security, CancellationToken cancellationToken = default);
        Task<CloudWarnPriceBounds> GetDrawingPriceBoundsAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Add answers with a string, while Update answers with a bool and Delete takes a security
        /// with a warn id.
        /// </summary>
        Task<string> AddDrawingPriceWarnAsync(CloudWarnDrawingRequest request, CancellationToken cancellationToken = default);
        Task<bool> UpdateDrawingPriceWarnAsync(CloudWarnDrawingRequest request, CancellationToken cancellationToken = default);
        Task<bool> DeleteDrawingPriceWarnAsync(Security? security, string? warnId, CancellationToken cancellationToken = default);
    }
}
