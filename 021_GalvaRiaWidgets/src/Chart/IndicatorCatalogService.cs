/*
 * Keeps the indicator catalog for the current account: a snapshot built on demand under a lock, a
 * shortcut list, and a layout of user-named custom groups, each kept in its own store. The
 * constructor stores the request delegates, subscribes to four event-bus pushes and starts a cloud
 * parameter refresh. Creating, renaming, saving the layout of, and deleting custom groups all
 * follow one pattern: begin an operation, wait on a single-slot semaphore, resolve the account,
 * read the snapshot, and validate the request. They then change indicator categories or delete
 * indicators one at a time, and finally store the new layout. Layouts and shortcut lists are
 * updated in memory and published before the persist result is known.
 */
using GalvaRia.Model.Indicator;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.Chart;

public sealed partial class IndicatorCatalogService : GalvaRia.Interface.Chart.IIndicatorCatalogService, IDisposable
{
	private const string DefaultIndicatorCategory = "默认分组";
	private const string CustomIndicatorType = "CUSTOM";
	private const string SystemIndicatorType = "SYSTEM";
	private const string SquareIndicatorType = "SQUARE";
	private const string ActivityIndicatorType = "ACTIVITY";
	private const string SquareUploadLabelKey = "ugc_to_square";
	private const int CloudDetailBatchSize = 100;
	private const int RemoteRequestTimeoutMs = 4000;
	private const int CloudIndicatorDeletedStatusCode = -2000;
	private const int CloudIndicatorForbiddenStatusCode = -653;
	private const string RuntimeCacheFileExtension = ".json";
	/// <summary>
	/// Upper bound on a trimmed group name's length, checked in IsValidCustomGroupName: a
	/// 64-character name passes and a 65-character name fails.
	/// </summary>
	private const int MaxCustomIndicatorGroupNameLength = 64;
	private const string IndicatorLibraryOpenRefreshReason = "indicator-library-open";
	private const string SquareInstallPushReason = "gms-square-install-change";
	private const string SquareSubscriptionRefreshReason = "square-subscription-changed";
	private const string SquareWindowClosedRefreshReason = "square-window-closed";
	private const int CloudSyncRequestAttempts = 3;
	private const string CustomPushReason = "gms-custom-indicator-change";
	private const string AuthUpdatePushReason = "gms-auth-update";
	private const string LoginSuccessRefreshReason = "login-success";
	private readonly IDisposable _customIndicatorPushSubscription;
	private readonly IDisposable _indicatorExtrasPushSubscription;
	private readonly IDisposable _squareIndicatorInstallSubscription;
	private readonly IDisposable _authUpdatePushSubscription;
	/// <summary>
	/// Lock taken by GetSnapshot around reading and building _snapshot, so concurrent first calls
	/// build it only once.
	/// </summary>
	private readonly object _gate = new();
	private readonly SemaphoreSlim _refreshGate = new(1, 1);
	private readonly SemaphoreSlim _cloudDetailGate = new(1, 1);
	private readonly CancellationTokenSource _lifetimeCancellation = new();
	private readonly Dictionary<string, GalvaRia.Model.Indicator.IndicatorCatalogItem> _remoteItemsById = new(StringComparer.Ordinal);
	private readonly Dictionary<string, GalvaRia.Model.Indicator.IndicatorCatalogModelState> _modelStatesById = new(StringComparer.Ordinal);
	private readonly HashSet<string> _cloudIndicatorIdsConvertedToLocal = new(StringComparer.Ordinal);
	private readonly HashSet<string> _remoteIndicatorIdsMissingFromAvailable = new(StringComparer.Ordinal);
	private readonly HashSet<string> _loggedRuntimeDiagnosticKeys = new(StringComparer.Ordinal);
	private readonly HashSet<string> _rejectedPythonMappingIds = new(StringComparer.Ordinal);
	private readonly IndicatorShortcutListStore _shortcutListStore = new();
	private readonly IndicatorCustomGroupLayoutStore _customGroupLayoutStore = new();
	private readonly PythonIndicatorLocalMappingCatalog _pythonIndicatorMappings = PythonIndicatorLocalMappingCatalog.LoadDefault();
	/// <summary>
	/// Single-slot semaphore that serializes the four custom group operations, so each one reads
	/// the snapshot and writes a layout without another operation running between those steps.
	/// </summary>
	private readonly SemaphoreSlim _customGroupOperationGate = new(1, 1);
	private readonly CancellationTokenSource _customGroupCancellation = new();
	private IndicatorCatalogSnapshot? _snapshot;
	private long _version;
	private string _runtimeCacheAccount = string.Empty;
	private string _modelAccount = ResolveCurrentAccount();
	private long _accountVersion;
	private DateTimeOffset _lastIndicatorLibraryOpenRefreshUtc = DateTimeOffset.MinValue;
	private int _activeRefreshCount;
	private readonly HashSet<string> _indicatorLibraryOpenRefreshAccountsInFlight = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, SquareSubscriptionChange> _pendingSquareChanges = new(StringComparer.Ordinal);
	private long _lastSquareSynchronizedVersion = -1L;
	private bool _refreshResourcesDisposed;
	private int _activeCustomGroupOperationCount;
	private bool _customGroupResourcesDisposed;
	private bool _lifecycleCancellationCompleted;
	private bool _disposed;
	private Task<bool>? _squareSynchronizationTask;
	private long _squareChangeVersion;
	/// <summary>
	/// Request and retry-delay functions supplied through the constructors rather than called
	/// directly.
	/// </summary>
	private readonly Func<CancellationToken, Task<string>> _requestAvailable;
	private readonly Func<IndicatorCatalogItem, CancellationToken, Task<string>> _requestDetail;
	private readonly Func<TimeSpan, CancellationToken, Task> _delaySyncRetry;

	public event EventHandler<IndicatorCatalogChangedEventArgs>? Changed;

	public IndicatorCatalogService()
		: this(RequestAvailableResponseAsync, RequestDetailResponseAsync)
	{
	}

	/// <summary>
	/// Stores the delegates before registering cache models and subscribing to pushes, and calls
	/// RefreshIndicatorCloudParametersAsync last without awaiting it, so the constructor can return
	/// before that refresh finishes.
	/// </summary>
	internal IndicatorCatalogService(
		Func<CancellationToken, Task<string>> requestAvailable,
		Func<IndicatorCatalogItem, CancellationToken, Task<string>> requestDetail,
		Func<TimeSpan, CancellationToken, Task>? delaySyncRetry = null)
	{
		_requestAvailable = requestAvailable;
		_requestDetail = requestDetail;
		// A null delay falls back to Task.Delay, whose (TimeSpan, CancellationToken) overload
		// matches the delegate type.
		_delaySyncRetry = delaySyncRetry ?? Task.Delay;
		RegisterRuntimeCacheModels();
		// Each subscription handle is kept in a readonly IDisposable field, and each handler
		// passes only the event's Data to its On...Push method.
		_customIndicatorPushSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Chart.IndicatorCustomPushedEvent>(e => OnCustomIndicatorPush(e.Data));
		_indicatorExtrasPushSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Chart.IndicatorExtrasPushedEvent>(e => OnIndicatorExtrasPush(e.Data));
		_squareIndicatorInstallSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Chart.IndicatorSquareInstallChangedEvent>(e => OnSquareIndicatorInstallPush(e.Data));
		_authUpdatePushSubscription = GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Gms.GmsAuthUpdatePushedEvent>(e => OnAuthUpdatePush(e.Data));
		RefreshIndicatorCloudParametersAsync();
	}

	public GalvaRia.Model.Indicator.IndicatorCatalogSnapshot GetSnapshot()
	{
		EnsureNotDisposed();
		lock (_gate)
		{
			// Builds the snapshot on the first call and caches it. Later calls return the same
			// instance for as long as the field stays non-null.
			return _snapshot ?? (_snapshot = BuildSnapshot());
		}
	}

	public IReadOnlyList<string> GetShortcutIndicatorIds()
	{
		EnsureNotDisposed();
		return _shortcutListStore.GetIds();
	}

	public bool SaveShortcutIndicatorIds(IEnumerable<string> indicatorIds, string reason = "shortcut-list-save")
	{
		EnsureNotDisposed();
		// Publishes only after the store accepts and saves the ids; a refused save returns false
		// with nothing published.
		if (!_shortcutListStore.Save(indicatorIds))
		{
			return false;
		}

		PublishLocalSnapshot(reason, null);
		return true;
	}

	/// <summary>
	/// Updates the shortcut list in memory and publishes it before persisting, so listeners see the
	/// new ids at once. The returned value is the persistence result, which can be false even
	/// though the publish has already happened.
	/// </summary>
	public async Task<bool> SaveShortcutIndicatorIdsAsync(
		IEnumerable<string> indicatorIds,
		string reason = "shortcut-list-save",
		CancellationToken cancellationToken = default)
	{
		EnsureNotDisposed();
		if (!_shortcutListStore.TryUpdateInMemory(indicatorIds, out var saveRequest))
		{
			return false;
		}

		PublishShortcutSnapshot(reason);
		return await _shortcutListStore.PersistAsync(saveRequest, cancellationToken).ConfigureAwait(false);
	}

	public GalvaRia.Model.Indicator.IndicatorCustomGroupLayout GetCustomIndicatorGroupLayout()
	{
		EnsureNotDisposed();
		// Goes through GetSnapshot, so the first call may build the snapshot.
		return GetSnapshot().CustomIndicatorGroups;
	}

	public async Task<bool> CreateCustomIndicatorGroupAsync(string groupName, CancellationToken cancellationToken = default)
	{
		// The operation's token source is disposed when the method returns, and
		// EndCustomGroupOperation runs in finally on every path, including cancellation while
		// waiting for the gate.
		using var operationCancellation = BeginCustomGroupOperation(cancellationToken);
		var gateAcquired = false;
		try
		{
			await _customGroupOperationGate.WaitAsync(operationCancellation.Token).ConfigureAwait(false);
			gateAcquired = true;
			if (!TryResolveAccountForCustomGroup(out var account))
			{
				return false;
			}

			var snapshot = GetSnapshotForCustomGroupOperation(operationCancellation.Token);
			var normalizedName = groupName?.Trim() ?? string.Empty;
			// The trimmed name must pass IsValidCustomGroupName and must not equal the default
			// category, any existing group or any item name, all compared case-insensitively.
			// Example: if a group "Trend" exists, "trend" is refused.
			if (!IsValidCustomGroupName(normalizedName) ||
				string.Equals(normalizedName, DefaultIndicatorCategory, StringComparison.OrdinalIgnoreCase) ||
				FindGroupName(snapshot.CustomIndicatorGroups, normalizedName) is not null ||
				snapshot.Items.Any(item => string.Equals(item.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}

			var groupNames = snapshot.CustomIndicatorGroups.GroupNames.ToList();
			// The default group is moved to the front before the new group is appended, so the
			// default ends up first and the new group last.
			EnsureDefaultGroupFirst(groupNames);
			groupNames.Add(normalizedName);
			var layout = CreateLayoutWithGroup(snapshot.CustomIndicatorGroups, groupNames, normalizedName);
			return await SaveCustomGroupLayoutAsync(account, layout, "indicator-custom-group-create", operationCancellation.Token).ConfigureAwait(false);
		}
		finally
		{
			// Release only if WaitAsync completed. Releasing a SemaphoreSlim(1,1) that was never
			// taken throws SemaphoreFullException, which would hide the original cancellation.
			if (gateAcquired)
			{
				_customGroupOperationGate.Release();
			}
			EndCustomGroupOperation();
		}
	}

	public async Task<bool> RenameCustomIndicatorGroupAsync(string groupName, string newGroupName, CancellationToken cancellationToken = default)
	{
		using var operationCancellation = BeginCustomGroupOperation(cancellationToken);
		var gateAcquired = false;
		try
		{
			await _customGroupOperationGate.WaitAsync(operationCancellation.Token).ConfigureAwait(false);
			gateAcquired = true;
			if (!TryResolveAccountForCustomGroup(out var account))
			{
				return false;
			}

			var snapshot = GetSnapshotForCustomGroupOperation(operationCancellation.Token);
			var currentGroupName = FindGroupName(snapshot.CustomIndicatorGroups, groupName?.Trim() ?? string.Empty);
			var normalizedName = newGroupName?.Trim() ?? string.Empty;
			// Because && binds tighter than ||, the existing-group check runs only when the new
			// name differs ordinally from the current one. Renaming "Trend" to "Trend" passes it,
			// while "trend" finds "Trend" itself and is refused. The item-name check ignores items
			// already in the renamed group.
			if (currentGroupName is null ||
				string.Equals(currentGroupName, DefaultIndicatorCategory, StringComparison.Ordinal) ||
				!IsValidCustomGroupName(normalizedName) ||
				string.Equals(normalizedName, DefaultIndicatorCategory, StringComparison.OrdinalIgnoreCase) ||
				!string.Equals(currentGroupName, normalizedName, StringComparison.Ordinal) &&
				FindGroupName(snapshot.CustomIndicatorGroups, normalizedName) is not null ||
				snapshot.Items.Any(item => !string.Equals(item.Category, currentGroupName, StringComparison.Ordinal) &&
				string.Equals(item.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}

			// Moves each visible, editable custom item in the group to the new category one at a
			// time. A failed save returns false at once: items already moved keep the new category
			// and the layout is not renamed.
			var groupItems = GetCustomIndicatorItems(snapshot)
				.Where(item => string.Equals(item.Category, currentGroupName, StringComparison.Ordinal))
				.ToList();
			foreach (var item in groupItems)
			{
				if (!await SaveCustomIndicatorCategoryAsync(item, normalizedName, account, operationCancellation.Token).ConfigureAwait(false))
				{
					return false;
				}
			}

			var layout = RenameLayoutGroup(snapshot.CustomIndicatorGroups, currentGroupName, normalizedName);
			return await SaveCustomGroupLayoutAsync(account, layout, "indicator-custom-group-rename", operationCancellation.Token).ConfigureAwait(false);
		}
		finally
		{
			if (gateAcquired)
			{
				_customGroupOperationGate.Release();
			}
			EndCustomGroupOperation();
		}
	}

	public async Task<bool> SaveCustomIndicatorGroupLayoutAsync(IEnumerable<string> groupNames, IReadOnlyDictionary<string, IReadOnlyList<string>> indicatorIdsByGroup, CancellationToken cancellationToken = default)
	{
		using var operationCancellation = BeginCustomGroupOperation(cancellationToken);
		var gateAcquired = false;
		try
		{
			await _customGroupOperationGate.WaitAsync(operationCancellation.Token).ConfigureAwait(false);
			gateAcquired = true;
			if (!TryResolveAccountForCustomGroup(out var account))
			{
				return false;
			}

			var snapshot = GetSnapshotForCustomGroupOperation(operationCancellation.Token);
			// Validates the requested names and id lists, producing both the new layout and a
			// target group for each indicator id.
			if (!TryBuildRequestedCustomGroupLayout(snapshot, groupNames, indicatorIdsByGroup, out var requestedLayout, out var targetGroupByIndicatorId))
			{
				return false;
			}

			// Only visible, editable custom items whose category differs from their target are
			// saved again; other ids in the request are skipped.
			var customItemsById = GetCustomIndicatorItems(snapshot).ToDictionary(item => item.IndicatorId, item => item, StringComparer.Ordinal);
			foreach (var (indicatorId, targetGroup) in targetGroupByIndicatorId)
			{
				if (customItemsById.TryGetValue(indicatorId, out var item) && !string.Equals(item.Category, targetGroup, StringComparison.Ordinal))
				{
					if (!await SaveCustomIndicatorCategoryAsync(item, targetGroup, account, operationCancellation.Token).ConfigureAwait(false))
					{
						return false;
					}
				}
			}

			// Reached only after every category move succeeded.
			return await SaveCustomGroupLayoutAsync(account, requestedLayout, "indicator-custom-group-layout", operationCancellation.Token).ConfigureAwait(false);
		}
		finally
		{
			if (gateAcquired)
			{
				_customGroupOperationGate.Release();
			}
			EndCustomGroupOperation();
		}
	}

	public async Task<bool> DeleteCustomIndicatorGroupAsync(string groupName, CancellationToken cancellationToken = default)
	{
		using var operationCancellation = BeginCustomGroupOperation(cancellationToken);
		var gateAcquired = false;
		try
		{
			await _customGroupOperationGate.WaitAsync(operationCancellation.Token).ConfigureAwait(false);
			gateAcquired = true;
			if (!TryResolveAccountForCustomGroup(out var account))
			{
				return false;
			}

			var snapshot = GetSnapshotForCustomGroupOperation(operationCancellation.Token);
			var currentGroupName = FindGroupName(snapshot.CustomIndicatorGroups, groupName?.Trim() ?? string.Empty);
			if (currentGroupName is null || string.Equals(currentGroupName, DefaultIndicatorCategory, StringComparison.Ordinal))
			{
				return false;
			}

			var indicatorIds = GetCustomIndicatorItems(snapshot)
				.Where(item => string.Equals(item.Category, currentGroupName, StringComparison.Ordinal))
				.Select(item => item.IndicatorId)
				.ToList();
			// Deletes every custom indicator in the group before touching the layout. The first
			// failed delete returns false, leaving earlier deletions done and the group still in
			// the layout.
			foreach (var indicatorId in indicatorIds)
			{
				if (!await DeleteCustomAsync(indicatorId, operationCancellation.Token).ConfigureAwait(false))
				{
					return false;
				}
			}

			// The account is resolved again here instead of reusing the one checked at the start.
			// SaveCustomGroupLayoutAsync still refuses it unless it equals the current storage
			// identity.
			var layoutAccount = ResolveAccount();
			var layout = RemoveLayoutGroup(snapshot.CustomIndicatorGroups, currentGroupName);
			return await SaveCustomGroupLayoutAsync(layoutAccount, layout, "indicator-custom-group-delete", operationCancellation.Token).ConfigureAwait(false);
		}
		finally
		{
			if (gateAcquired)
			{
				_customGroupOperationGate.Release();
			}
			EndCustomGroupOperation();
		}
	}

	/// <summary>
	/// Resolves the current identity again and compares it ordinally with the account the caller
	/// resolved, so a layout is refused if the identity cannot be resolved or no longer matches.
	/// Then it updates memory, publishes, and returns the persist result.
	/// </summary>
	private async Task<bool> SaveCustomGroupLayoutAsync(
		string accountOrUserName,
		GalvaRia.Model.Indicator.IndicatorCustomGroupLayout layout,
		string reason,
		CancellationToken cancellationToken)
	{
		if (!GalvaRia.Business.Authentication.CurrentUserStorageIdentity.TryResolve(out var currentAccount) ||
			!string.Equals(currentAccount, accountOrUserName, StringComparison.Ordinal) ||
			!_customGroupLayoutStore.TryUpdateInMemory(layout, out var saveRequest))
		{
			return false;
		}

		PublishLocalSnapshot(reason, null);
		return await _customGroupLayoutStore.PersistAsync(saveRequest, cancellationToken).ConfigureAwait(false);
	}

	private static bool TryResolveAccountForCustomGroup(out string accountOrUserName)
	{
		return GalvaRia.Business.Authentication.CurrentUserStorageIdentity.TryResolve(out accountOrUserName);
	}

	/// <summary>
	/// Refuses blank, over-long or '|'-containing names and names with control characters, then any
	/// character invalid in a file name, including directory separators. Example: "Momentum"
	/// passes, while "a/b" and "x|y" fail.
	/// </summary>
	private static bool IsValidCustomGroupName(string groupName)
	{
		if (string.IsNullOrWhiteSpace(groupName) || groupName.Length > MaxCustomIndicatorGroupNameLength || groupName.Any(char.IsControl) || groupName.IndexOf('|') >= 0)
		{
			return false;
		}

		return groupName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
			groupName.IndexOf(Path.DirectorySeparatorChar) < 0 &&
			groupName.IndexOf(Path.AltDirectorySeparatorChar) < 0;
	}

	/// <summary>
	/// Matches case-insensitively and returns the stored spelling, or null. Callers use that
	/// spelling as the group's key in later ordinal comparisons.
	/// </summary>
	private static string? FindGroupName(GalvaRia.Model.Indicator.IndicatorCustomGroupLayout layout, string groupName)
	{
		return layout.GroupNames.FirstOrDefault(name => string.Equals(name, groupName, StringComparison.OrdinalIgnoreCase));
	}

	private static string? FindGroupName(IReadOnlyList<string> groupNames, string groupName)
	{
		return groupNames.FirstOrDefault(name => string.Equals(name, groupName, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Removes every ordinal copy of the default category and puts one copy at index 0. Example:
	/// ["A", default, "B", default] becomes [default, "A", "B"].
	/// </summary>
	private static void EnsureDefaultGroupFirst(List<string> groupNames)
	{
		groupNames.RemoveAll(name => string.Equals(name, DefaultIndicatorCategory, StringComparison.Ordinal));
		groupNames.Insert(0, DefaultIndicatorCategory);
	}

	/// <summary>
	/// Secret items are always visible. Custom items are visible only when not cloud synced or when
	/// they come from the remote catalog; a synced, non-remote Custom item is hidden, and every
	/// other source is hidden.
	/// </summary>
	internal static bool IsVisibleCustomIndicatorItem(GalvaRia.Model.Indicator.IndicatorCatalogItem item)
	{
		ArgumentNullException.ThrowIfNull(item);
		return item.Source is GalvaRia.Model.Indicator.IndicatorCatalogSource.Custom or GalvaRia.Model.Indicator.IndicatorCatalogSource.Secret &&
			(item.Source == GalvaRia.Model.Indicator.IndicatorCatalogSource.Secret || !item.IsCloudSynced || item.IsRemoteCatalog);
	}

	/// <summary>
	/// Visible custom items that are also editable, copied into a list.
	/// </summary>
	private static IReadOnlyList<GalvaRia.Model.Indicator.IndicatorCatalogItem> GetCustomIndicatorItems(GalvaRia.Model.Indicator.IndicatorCatalogSnapshot snapshot)
	{
		return snapshot.Items
			.Where(item => IsVisibleCustomIndicatorItem(item) && item.IsEditable)
			.ToList();
	}

	/// <summary>
	/// Builds each group's id list from the old layout, finding its old key case-insensitively and
	/// copying that list into a new array. Names missing from the old layout get an empty list, and
	/// the added group gets an entry even if groupNames lacks it.
	/// </summary>
	private static GalvaRia.Model.Indicator.IndicatorCustomGroupLayout CreateLayoutWithGroup(
		GalvaRia.Model.Indicator.IndicatorCustomGroupLayout layout,
		IReadOnlyList<string> groupNames,
		string addedGroupName)
	{
		var indicatorIdsByGroup = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
		foreach (var groupName in groupNames)
		{
			var existingName = FindGroupName(layout, groupName);
			indicatorIdsByGroup[groupName] = existingName is not null && layout.IndicatorIdsByGroup.TryGetValue(existingName, out var ids)
				? ids.ToArray()
				: Array.Empty<string>();
		}

		if (!indicatorIdsByGroup.ContainsKey(addedGroupName))
		{
			indicatorIdsByGroup[addedGroupName] = Array.Empty<string>();
		}

		return CreateCustomGroupLayout(groupNames, indicatorIdsByGroup);
	}

	/// <summary>
	/// Keeps group order and swaps only the name. Example: [D, A, B] renamed A to C gives [D, C,
	/// B], with C taking A's id list. The name lookup maps the new name back to the old key to find
	/// the ids.
	/// </summary>
	private static GalvaRia.Model.Indicator.IndicatorCustomGroupLayout RenameLayoutGroup(
		GalvaRia.Model.Indicator.IndicatorCustomGroupLayout layout,
		string currentGroupName,
		string newGroupName)
	{
		var names = layout.GroupNames
			.Select(name => string.Equals(name, currentGroupName, StringComparison.Ordinal) ? newGroupName : name)
			.ToList();
		var ids = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
		foreach (var name in names)
		{
			var oldName = string.Equals(name, newGroupName, StringComparison.Ordinal) ? currentGroupName : name;
			ids[name] = layout.IndicatorIdsByGroup.TryGetValue(oldName, out var indicatorIds)
				? indicatorIds.ToArray()
				: Array.Empty<string>();
		}

		return CreateCustomGroupLayout(names, ids);
	}

	/// <summary>
	/// Drops the group by ordinal name and puts the default group first, adding it if it is
	/// missing. Only the remaining groups keep their id lists, so the removed group's ids disappear
	/// from the layout.
	/// </summary>
	private static GalvaRia.Model.Indicator.IndicatorCustomGroupLayout RemoveLayoutGroup(
		GalvaRia.Model.Indicator.IndicatorCustomGroupLayout layout,
		string groupName)
	{
		var names = layout.GroupNames
			.Where(name => !string.Equals(name, groupName, StringComparison.Ordinal))
			.ToList();
		EnsureDefaultGroupFirst(names);
		var ids = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
		foreach (var name in names)
		{
			ids[name] = layout.IndicatorIdsByGroup.TryGetValue(name, out var indicatorIds)
				? indicatorIds.ToArray()
				: Array.Empty<string>();
		}

		return CreateCustomGroupLayout(names, ids);
	}
}
