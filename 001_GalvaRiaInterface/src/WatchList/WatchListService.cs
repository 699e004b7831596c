/*
 * Defines the watch-list service contract and the result records it returns. Queries return a
 * WatchListQueryResult, and every mutation returns a WatchListMutationResult whose status,
 * resulting list and Added/Removed sets let callers tell a real change from a no-op or a pure
 * reorder. WatchListChanged pairs a list type with such a mutation result. Two interface members
 * carry default bodies: the filtering query falls back to the unfiltered one, and the strict stock
 * read reports failure unless overridden.
 */
namespace GalvaRia.Interface.WatchList
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using GalvaRia.Model;

    /// <summary>
    /// Pairs the security to take out with the one to put in its place; a list of these is the
    /// batch passed to ReplaceManyAsync.
    /// </summary>
    public sealed record WatchListSecurityReplacement(Security OldSecurity, Security NewSecurity);

    public interface IWatchListService
    {
        event Action<WatchListType, WatchListMutationResult>? WatchListChanged;

        Task<WatchListQueryResult> QueryAsync();

        /// <summary>
        /// The filtering form; a service that keeps one list answers it with QueryAsync().
        /// </summary>
        Task<WatchListQueryResult> QueryAsync(bool? futuresOnly) => QueryAsync();
        Task<WatchListQueryResult> QueryAllAsync();
        WatchListQueryResult GetLoadedSnapshot();
        /// <summary>
        /// Default body: without an override this reads nothing and completes at once with
        /// InvalidResponse, an empty list and a fixed error message.
        /// </summary>
        Task<WatchListQueryResult> QueryStockFreshAsync()
            => Task.FromResult(WatchListQueryResult.Failure(
                WatchListQueryStatus.InvalidResponse,
                "不支持严格读取"));
        Task SyncNowAsync(CancellationToken cancellationToken = default);
        bool CanMutate(WatchListType watchListType);
        Task<bool> ContainsAsync(Security security, WatchListType watchListType);
        /// <summary>
        /// Unlike ContainsAsync, it takes no list type and returns a bool directly instead of a
        /// Task.
        /// </summary>
        bool ContainsInLoadedSnapshot(Security security);
        /// <summary>
        /// addToBegin defaults to true, so a caller that omits it asks for the security to go at
        /// the front.
        /// </summary>
        Task<WatchListMutationResult> AddAsync(
            Security security,
            WatchListType watchListType,
            bool addToBegin = true);
        /// <summary>
        /// The only mutation here that takes no list type.
        /// </summary>
        Task<WatchListMutationResult> RemoveAsync(Security security);
        Task<WatchListMutationResult> MoveToTopAsync(Security security, WatchListType watchListType);
        Task<WatchListMutationResult> MoveToBottomAsync(Security security, WatchListType watchListType);
        Task<WatchListMutationResult> MoveToIndexAsync(
            Security security,
            WatchListType watchListType,
            int targetIndex);
        /// <summary>
        /// anchor, cancellationToken and canCommit are optional, so a plain call passes only the
        /// securities, list type and placement.
        /// </summary>
        Task<WatchListMutationResult> MoveManyAsync(
            IReadOnlyList<Security> securities,
            WatchListType watchListType,
            WatchListPlacement placement,
            Security? anchor = null,
            CancellationToken cancellationToken = default,
            Func<bool>? canCommit = null);
        Task<WatchListMutationResult> ReplaceAsync(
            Security oldSecurity,
            Security newSecurity,
            WatchListType watchListType);
        Task<WatchListMutationResult> ReplaceManyAsync(
            IReadOnlyList<WatchListSecurityReplacement> replacements,
            WatchListType watchListType);
    }

    /// <summary>
    /// Written with an explicit constructor and Deconstruct, so it works like a positional record:
    /// new(status, list, message) and var (s, l, e) = result, while its properties stay init-only.
    /// </summary>
    public sealed record WatchListQueryResult
    {
        public WatchListQueryResult(
            WatchListQueryStatus Status,
            IReadOnlyList<Security> Securities,
            string? ErrorMessage = null)
        {
            this.Status = Status;
            this.Securities = Securities;
            this.ErrorMessage = ErrorMessage;
        }

        public WatchListQueryStatus Status { get; init; }
        public IReadOnlyList<Security> Securities { get; init; }
        public string? ErrorMessage { get; init; }

        public bool IsSuccess => Status == WatchListQueryStatus.Success;
        /// <summary>
        /// Stale is its own status, so a stale result reports IsSuccess false. Stale() gives it an
        /// empty list.
        /// </summary>
        public bool IsStale => Status == WatchListQueryStatus.Stale;

        public static WatchListQueryResult Success(IReadOnlyList<Security> securities) =>
            new(WatchListQueryStatus.Success, securities);

        /// <summary>
        /// Failures made here carry an empty list, so Securities can be enumerated without a null
        /// check.
        /// </summary>
        public static WatchListQueryResult Failure(
            WatchListQueryStatus status,
            string? errorMessage = null) =>
            new(status, [], errorMessage);

        public static WatchListQueryResult Stale() =>
            new(WatchListQueryStatus.Stale, []);

        public void Deconstruct(
            out WatchListQueryStatus Status,
            out IReadOnlyList<Security> Securities,
            out string? ErrorMessage)
        {
            Status = this.Status;
            Securities = this.Securities;
            ErrorMessage = this.ErrorMessage;
        }
    }

    public sealed record WatchListMutationResult
    {
        public WatchListMutationResult(
            WatchListMutationStatus Status,
            IReadOnlyList<Security> Securities,
            string? ErrorMessage = null)
        {
            this.Status = Status;
            this.Securities = Securities;
            this.ErrorMessage = ErrorMessage;
            // Both lists start empty on every constructor call. Results from the other factories
            // therefore report no additions or removals.
            Added = [];
            Removed = [];
        }

        public WatchListMutationStatus Status { get; init; }
        public IReadOnlyList<Security> Securities { get; init; }
        public string? ErrorMessage { get; init; }
        public IReadOnlyList<Security> Added { get; init; }
        public IReadOnlyList<Security> Removed { get; init; }

        /// <summary>
        /// NoChange counts as success but not as a change: NoChange gives IsSuccess true and
        /// HasChanges false, while Success gives both true.
        /// </summary>
        public bool IsSuccess => Status is WatchListMutationStatus.Success or WatchListMutationStatus.NoChange;
        public bool HasChanges => Status == WatchListMutationStatus.Success;
        /// <summary>
        /// Computed from the two lists alone, so it is also true for NoChange and failure results.
        /// Example: Success(list, [], []) after a move gives true, while Success(list, [x], [])
        /// gives false.
        /// </summary>
        public bool IsReorderOnly => Added.Count == 0 && Removed.Count == 0;

        public static WatchListMutationResult Success(IReadOnlyList<Security> securities) =>
            new(WatchListMutationStatus.Success, securities);

        /// <summary>
        /// Overload for mutations that change membership. Its initializer replaces the empty Added
        /// and Removed lists set by the constructor.
        /// </summary>
        public static WatchListMutationResult Success(
            IReadOnlyList<Security> securities,
            IReadOnlyList<Security> added,
            IReadOnlyList<Security> removed) =>
            new(WatchListMutationStatus.Success, securities)
            {
                Added = added,
                Removed = removed
            };

        public static WatchListMutationResult NoChange(IReadOnlyList<Security> securities) =>
            new(WatchListMutationStatus.NoChange, securities);

        public static WatchListMutationResult Failure(
            WatchListMutationStatus status,
            string? errorMessage = null) =>
            new(status, [], errorMessage);

        /// <summary>
        /// Yields only status, list and message. Added and Removed must be read from the
        /// properties.
        /// </summary>
        public void Deconstruct(
            out WatchListMutationStatus Status,
            out IReadOnlyList<Security> Securities,
            out string? ErrorMessage)
        {
            Status = this.Status;
            Securities = this.Securities;
            ErrorMessage = this.ErrorMessage;
        }
    }
}
