/*
 * Keeps cloud indicator models in step with the remote catalog. It copies catalog categories onto
 * in-memory models and saved JSON files, and registers summaries and runtime models with
 * IndicatorConfig. It also moves legacy local IDs to canonical cloud IDs and downloads full
 * indicator details, either in batches or one item at a time with retries. Shared lookups run
 * under _gate, and both download paths hold _cloudDetailGate for their whole run.
 * EnsureCurrentAccount(accountVersion) is checked again after awaits and inside locks, and
 * square-push downloads also stop once _squareChangeVersion moves. Every detail response goes
 * through ParseCloudDetailResponse.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.Util;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvaRia.Widgets.Chart;

public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
{
	/// <summary>
	/// Returns true only when the model's category or its Python protocol text actually changed, so
	/// callers re-register or save only on a real change. For example, model.Category "A" and
	/// item.Category "B" gives true, while "B" against "B" on a non-Python item gives false.
	/// </summary>
	internal static bool ApplyAvailableCategory(IndicatorModel model, IndicatorCatalogItem item)
	{
		// Drafts, models not marked IsCloudSync == 1, and catalog items that are unsynced or
		// drafts keep their category.
		if (model.IsDraft || model.IsCloudSync != 1 || !item.IsCloudSynced || item.IsDraft)
		{
			return false;
		}

		// The comparison has to happen before the assignment below, because the assignment would
		// erase the difference.
		var changed = !string.Equals(model.Category, item.Category, StringComparison.Ordinal);
		model.Category = item.Category;
		if (item.Source == IndicatorCatalogSource.Python)
		{
			// A Protocol that does not parse is replaced by a fresh object. The text is only
			// serialized again when the stored Category differs, so an unchanged protocol keeps
			// its original text.
			var protocol = JsonHelper.ParseObject(model.Protocol) ?? new JsonObject();
			if (!string.Equals(ReadProtocolString(model.Protocol, "Category"), item.Category, StringComparison.Ordinal))
			{
				protocol["Category"] = item.Category;
				model.Protocol = protocol.ToJsonString();
				changed = true;
			}
		}
		return changed;
	}

	/// <summary>
	/// Used on newly downloaded models. The result of ApplyAvailableCategory is ignored because the
	/// caller registers the model anyway.
	/// </summary>
	private void ApplyCurrentAvailableCategory(IndicatorModel model)
	{
		lock (_gate)
		{
			if (_remoteItemsById.TryGetValue(model.IndicatorId, out var item))
			{
				ApplyAvailableCategory(model, item);
			}
		}
	}

	/// <summary>
	/// Rewrites the saved JSON models in the cloud, WPF cloud and runtime cache directories with
	/// the current catalog categories. It returns at once when no storage account resolves, and it
	/// skips directories that do not exist.
	/// </summary>
	private Task PersistAvailableCategoriesAsync(long accountVersion, CancellationToken cancellationToken)
	{
		EnsureCurrentAccount(accountVersion);
		if (!CurrentUserStorageIdentity.TryResolve(out var account))
		{
			return Task.CompletedTask;
		}
		return Task.Run(() =>
		{
			foreach (var directory in new[]
			{
				AppPaths.GetCloudIndicatorDir(account),
				AppPaths.GetWpfCloudIndicatorDir(account),
				AppPaths.GetIndicatorRuntimeCacheDir(account)
			})
			{
				if (!Directory.Exists(directory))
				{
					continue;
				}

				foreach (var filePath in Directory.EnumerateFiles(directory, "*.json"))
				{
					cancellationToken.ThrowIfCancellationRequested();
					// Each file is read, compared and saved under _gate, after the account check,
					// so it is matched against the remote items of the account the work started
					// for.
					lock (_gate)
					{
						EnsureCurrentAccount(accountVersion);
						if (JsonHelper.TryReadJsonFileData<IndicatorModel>(filePath, out var model) && model is not null
							&& _remoteItemsById.TryGetValue(model.IndicatorId, out var item) && ApplyAvailableCategory(model, item))
						{
							JsonHelper.SaveJsonFile(model, filePath);
						}
					}
				}
			}
		}, cancellationToken);
	}

	/// <summary>
	/// Python items either get a runtime model built from the mapping or, when the mapping is
	/// rejected or fails, are removed. Other items get a refreshed category on any runtime-ready
	/// published model, then a fresh summary.
	/// </summary>
	private void RegisterCloudSummaries(IReadOnlyList<IndicatorCatalogItem> remoteItems)
	{
		foreach (var item in remoteItems)
		{
			if (!item.IsCloudSynced)
			{
				continue;
			}

			if (IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage))
			{
				if (!IsPythonMappingRejected(item.IndicatorId)
					&& _pythonIndicatorMappings.TryCreateRuntimeModel(item, out var runtimeModel))
				{
					ApplyAvailableCategory(runtimeModel, item);
					IndicatorConfig.RegisterCloudModel(runtimeModel);
				}
				else
				{
					IndicatorConfig.RemoveCloudModel(item.IndicatorId);
				}
				continue;
			}

			var existingModel = IndicatorConfig.GetPublishedCloudIndicator(item.IndicatorId);
			// The published model is registered again only when its category really changed.
			if (existingModel is not null && existingModel.IsRuntimeReady && ApplyAvailableCategory(existingModel, item))
			{
				IndicatorConfig.RegisterCloudModel(existingModel);
			}

			// Registered for every synced non-Python item. Main indicators get PositionPeriod 1
			// and the main overlay attached type, others get 0 and the sub-indicator type.
			// IsRuntimeReady stays false until details are loaded.
			IndicatorConfig.RegisterCloudSummary(new IndicatorModel
			{
				IndicatorId = item.IndicatorId,
				Name = item.Name,
				Category = item.Category,
				IsMain = item.IsMain,
				IndicatorKey = item.Name,
				IsReadonly = item.IsLocked,
				IndicatorType = item.IndicatorType,
				SourceCodeLang = item.SourceCodeLanguage,
				Version = item.Version,
				PositionPeriod = item.IsMain ? 1 : 0,
				AttachedType = item.IsMain ? IndicatorModel.MainOverlayAttachedType : IndicatorModel.SubIndicatorAttachedType,
				IsCloudSync = 1,
				IsUploadedToSquare = item.IsUploadedToSquare,
				IsRuntimeReady = false
			});
		}
	}

	/// <summary>
	/// A mapping is migrated only when a remote item matches its canonical ID, its trimmed name and
	/// its IsMain flag, and is a synced, non-Python Square item.
	/// </summary>
	private async Task MigrateCanonicalSystemIndicatorIdsAsync(IReadOnlyList<IndicatorCatalogItem> remoteItems, long accountVersion)
	{
		foreach (var (localId, canonicalIndicatorId, name, isMain) in IndicatorIdMigrationPolicy.Mappings)
		{
			EnsureCurrentAccount(accountVersion);
			var remoteItem = remoteItems.FirstOrDefault(item =>
				string.Equals(item.IndicatorId, canonicalIndicatorId, StringComparison.Ordinal)
				&& string.Equals(item.Name?.Trim(), name, StringComparison.Ordinal)
				&& item.Source == IndicatorCatalogSource.Square
				&& item.IsCloudSynced
				&& item.IsMain == isMain
				&& !IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage));
			if (remoteItem is null)
			{
				continue;
			}

			var localRuntimeCacheMigrated = false;
			var preferenceMigrated = false;
			// Moving the files and the chart preference needs a resolved account. Shortcuts are
			// migrated either way.
			if (CurrentUserStorageIdentity.TryResolve(out var currentAccount))
			{
				localRuntimeCacheMigrated = MigrateLegacyCloudIndicatorFiles(currentAccount, localId, canonicalIndicatorId);
				preferenceMigrated = ChartPreferenceService.Shared.MigrateIndicatorId(localId, canonicalIndicatorId);
			}
			// This is true only when the store both accepted the migration and reported a change.
			// Only then is a save attempted.
			var shortcutsMigrated = _shortcutListStore.TryMigrateIndicatorId(
				canonicalIndicatorId,
				localId,
				out var shortcutsChanged,
				out var saveRequest) && shortcutsChanged;
			// The save ignores cancellation. If it fails, only a warning is logged and the
			// in-memory migration stays.
			if (shortcutsMigrated && !await _shortcutListStore.PersistAsync(saveRequest, CancellationToken.None).ConfigureAwait(false))
			{
				LogHelper.Quote.LogWarn($"[IndicatorCatalogService] {name}云端规范 ID 已迁移内存收藏，但收藏列表落盘失败");
			}
			if (localRuntimeCacheMigrated || preferenceMigrated || shortcutsChanged)
			{
				LogHelper.Quote.LogInfo($"[IndicatorCatalogService] {name}历史本地 ID 已迁移到云端 ID: cache={localRuntimeCacheMigrated}, preference={preferenceMigrated}, shortcut={shortcutsChanged}");
			}
		}
	}

	/// <summary>
	/// Returns true when a canonical file was written or a legacy file was deleted.
	/// </summary>
	private static bool MigrateLegacyCloudIndicatorFiles(string accountOrUserName, string localIndicatorId, string canonicalIndicatorId)
	{
		var cacheDirectory = AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName);
		var cloudDirectory = AppPaths.GetCloudIndicatorDir(accountOrUserName);
		var localCachePath = GetIndicatorModelFilePath(cacheDirectory, localIndicatorId);
		var localCloudPath = GetIndicatorModelFilePath(cloudDirectory, localIndicatorId);
		var canonicalCloudPath = GetIndicatorModelFilePath(cloudDirectory, canonicalIndicatorId);
		IndicatorModel? canonicalModel = null;
		IndicatorModel? legacyModel = null;

		// An existing canonical cloud file whose stored ID matches always wins over legacy copies.
		if (JsonHelper.TryReadJsonFileData<IndicatorModel>(canonicalCloudPath, out var existingCanonicalModel)
			&& existingCanonicalModel is not null
			&& string.Equals(existingCanonicalModel.IndicatorId, canonicalIndicatorId, StringComparison.Ordinal))
		{
			canonicalModel = existingCanonicalModel;
		}

		// The higher Version of the legacy cloud and cache copies is chosen. Because the test is
		// strictly greater, a tie keeps the cloud copy, which is read first.
		foreach (var path in new[] { localCloudPath, localCachePath })
		{
			if (JsonHelper.TryReadJsonFileData<IndicatorModel>(path, out var model)
				&& model is not null
				&& string.Equals(model.IndicatorId, localIndicatorId, StringComparison.Ordinal)
				&& (legacyModel is null || model.Version > legacyModel.Version))
			{
				legacyModel = model;
			}
		}

		var changed = false;
		if (legacyModel is not null && canonicalModel is null)
		{
			legacyModel.IndicatorId = canonicalIndicatorId;
			legacyModel.IsCloudSync = 1;
			// Version 0 makes any remote version above zero count as newer in NeedsHydration.
			legacyModel.Version = 0;
			legacyModel.AttachedType = IndicatorModel.NormalizeAttachedType(legacyModel.AttachedType, legacyModel.IsMain);
			Directory.CreateDirectory(cloudDirectory);
			JsonHelper.SaveJsonFile(legacyModel, canonicalCloudPath);
			canonicalModel = legacyModel;
			changed = true;
		}

		// Legacy files are deleted only once a canonical model exists, so a failed conversion
		// leaves them in place. A failed delete is logged and the loop continues.
		foreach (var path in new[] { localCloudPath, localCachePath })
		{
			if (!File.Exists(path) || canonicalModel is null)
			{
				continue;
			}
			try
			{
				File.Delete(path);
				changed = true;
			}
			catch (Exception ex)
			{
				LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 清理历史指标缓存失败: indicator={localIndicatorId}, error={ex.Message}");
			}
		}

		// The local ID is always dropped from IndicatorConfig, even when nothing on disk changed.
		IndicatorConfig.RemoveCloudModel(localIndicatorId);
		if (canonicalModel is not null)
		{
			IndicatorConfig.RegisterPersistedCloudModel(canonicalModel);
		}
		return changed;
	}

	/// <summary>
	/// Downloads details for synced items that NeedsHydration flags. It requests them in chunks of
	/// CloudDetailBatchSize: with 25 pending items and a size of 10, that is requests of 10, 10 and
	/// 5.
	/// </summary>
	private async Task HydrateCloudIndicatorModelsAsync(IReadOnlyList<IndicatorCatalogItem> remoteItems, long accountVersion, CancellationToken cancellationToken)
	{
		var pendingItems = remoteItems
			.Where(item => item.IsCloudSynced && NeedsHydration(item))
			.ToList();
		if (pendingItems.Count == 0)
		{
			return;
		}

		await _cloudDetailGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			for (var startIndex = 0; startIndex < pendingItems.Count; startIndex += CloudDetailBatchSize)
			{
				cancellationToken.ThrowIfCancellationRequested();
				EnsureCurrentAccount(accountVersion);
				// NeedsHydration is checked again per chunk, so items registered since the first
				// filter are not requested twice.
				var batch = pendingItems
					.Skip(startIndex)
					.Take(CloudDetailBatchSize)
					.Where(NeedsHydration)
					.ToList();
				if (batch.Count == 0)
				{
					continue;
				}

				var result = await RequestBatchIndicatorModelsAsync(batch, cancellationToken).ConfigureAwait(false);
				EnsureCurrentAccount(accountVersion);
				// Models with no ID are dropped. When the response repeats an ID, the last copy is
				// kept.
				var modelsById = result.Models
					.Where(model => !string.IsNullOrWhiteSpace(model.IndicatorId))
					.GroupBy(model => model.IndicatorId, StringComparer.Ordinal)
					.ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
				foreach (var item in batch)
				{
					lock (_gate)
					{
						EnsureCurrentAccount(accountVersion);
						// Items missing from the response keep their current model state.
						if (!modelsById.TryGetValue(item.IndicatorId, out var model))
						{
							continue;
						}
						SetModelState(item.IndicatorId, IndicatorCatalogModelState.Loading);
						ApplyDownloadedModelLock(model, IndicatorConfig.GetIndicatorById(model.IndicatorId), item);
						IndicatorConfig.RegisterCloudModel(model);
						PersistDownloadedCloudModel(model, item);
						// The state is Ready only when the chart runtime supports the model,
						// otherwise Failed.
						var state = model.IsChartRuntimeSupported
							? IndicatorCatalogModelState.Ready
							: IndicatorCatalogModelState.Failed;
						SetModelState(item.IndicatorId, state);
					}
				}
			}
		}
		finally
		{
			_cloudDetailGate.Release();
		}
	}

	/// <summary>
	/// Returns false as soon as _squareChangeVersion differs from squareChangeVersion. Otherwise it
	/// returns true, even if some items were left with their existing model.
	/// </summary>
	private async Task<bool> HydrateSquarePushModelsAsync(IReadOnlyList<IndicatorCatalogItem> items, long accountVersion,
		long squareChangeVersion, CancellationToken cancellationToken)
	{
		if (items.Count == 0)
		{
			return true;
		}

		await _cloudDetailGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			foreach (var item in items)
			{
				for (var attempt = 0; attempt < CloudSyncRequestAttempts; attempt++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (attempt > 0)
					{
						// From the second attempt on, the wait grows with the attempt number: 1
						// second, then 2 seconds, and so on.
						await _delaySyncRetry(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
					}
					lock (_gate)
					{
						EnsureCurrentAccount(accountVersion);
						if (squareChangeVersion != _squareChangeVersion)
						{
							return false;
						}
						// An item that no longer needs details ends its retries before any request
						// is made.
						if (!NeedsHydration(item))
						{
							break;
						}
					}

					CloudIndicatorDetailQueryResult result;
					try
					{
						result = await RequestSingleIndicatorModelAsync(item, cancellationToken,
							squareChangeVersion).ConfigureAwait(false);
					}
					catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsTransientCloudSyncFailure(ex))
					{
						// Transient failures are retried quietly. A warning is logged only on
						// attempt index 2.
						if (attempt == 2)
						{
							LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 广场推送详情同步失败，保留现有模型: indicator={item.IndicatorId}, error={ex.Message}");
						}
						continue;
					}

					lock (_gate)
					{
						EnsureCurrentAccount(accountVersion);
						if (squareChangeVersion != _squareChangeVersion)
						{
							return false;
						}
						var model = result.Model;
						// A reply is used only when it carries the same ID and a version at least
						// as new as the catalog item.
						if (model is not null && string.Equals(model.IndicatorId, item.IndicatorId, StringComparison.Ordinal) && model.Version >= item.Version)
						{
							ApplyDownloadedModelLock(model, IndicatorConfig.GetIndicatorById(model.IndicatorId), item);
							IndicatorConfig.RegisterCloudModel(model);
							PersistDownloadedCloudModel(model, item);
							SetModelState(item.IndicatorId, model.IsChartRuntimeSupported
								? IndicatorCatalogModelState.Ready
								: IndicatorCatalogModelState.Failed);
							break;
						}
						// A nonzero status, or attempt index 2, stops the retries. A zero status
						// with a missing or older model tries again.
						if (result.StatusCode != 0 || attempt == 2)
						{
							LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 广场推送详情尚未就绪，保留现有模型: indicator={item.IndicatorId}, version={item.Version}, status={result.StatusCode}");
							break;
						}
					}
				}
			}
			return true;
		}
		finally
		{
			_cloudDetailGate.Release();
		}
	}
	/// <summary>
	/// Only Python catalog items can end up read-only. They take the current model's flag when a
	/// current model exists, else the catalog lock. Every other model is set writable.
	/// </summary>
	internal static void ApplyDownloadedModelLock(
		IndicatorModel downloadedModel,
		IndicatorModel? currentModel,
		IndicatorCatalogItem catalogItem)
	{
		downloadedModel.IsReadonly = catalogItem.Source == IndicatorCatalogSource.Python && (currentModel?.IsReadonly ?? catalogItem.IsLocked);
	}
	/// <summary>
	/// Python items never need details. Built-in indicators need them when IndicatorConfig lacks
	/// cloud details for this version.
	/// </summary>
	private bool NeedsHydration(IndicatorCatalogItem item)
	{
		if (IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage))
		{
			return false;
		}

		if (IndicatorConfig.UsesBuiltInDefinition(item.IndicatorId))
		{
			return !IndicatorConfig.HasCurrentCloudDetails(item.IndicatorId, item.Version);
		}

		var existingModel = IndicatorConfig.GetIndicatorById(item.IndicatorId);
		// A model that is missing, not runtime-ready or older than the catalog version needs
		// details.
		if (existingModel is null || !existingModel.IsRuntimeReady || existingModel.Version < item.Version)
		{
			return true;
		}
		// A ready model still needs details when the chart runtime cannot run it and its language
		// is blank or MYLANGUAGE.
		return !existingModel.IsChartRuntimeSupported
			&& (string.IsNullOrWhiteSpace(existingModel.SourceCodeLang)
				|| string.Equals(existingModel.SourceCodeLang, "MYLANGUAGE", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// An empty list gives status 0 with no models, and a missing cookie gives status -1.
	/// </summary>
	private async Task<CloudIndicatorDetailParseResult> RequestBatchIndicatorModelsAsync(
		IReadOnlyList<IndicatorCatalogItem> items,
		CancellationToken cancellationToken)
	{
		if (items.Count == 0)
		{
			return new CloudIndicatorDetailParseResult(0, Array.Empty<IndicatorModel>());
		}

		var cookieValue = await CookieManager.ForceGetCookie().ConfigureAwait(false);
		if (string.IsNullOrWhiteSpace(cookieValue))
		{
			return new CloudIndicatorDetailParseResult(-1, Array.Empty<IndicatorModel>());
		}

		cancellationToken.ThrowIfCancellationRequested();
		// The version is sent only for square-type indicators. Every other type sends 0.
		var requestJson = JsonHelper.SerializeObjectByModel(new
		{
			data = items.Select(item => new CloudIndicatorQueryRequest
			{
				IndicatorId = item.IndicatorId,
				IndicatorType = item.IndicatorType,
				IndicatorVersion = string.Equals(item.IndicatorType, SquareIndicatorType, StringComparison.OrdinalIgnoreCase)
					? item.Version
					: 0
			}).ToList()
		});
		var response = await HttpHelper.PostStringAsync(
			HttpEndpoints.Resolve(UrlType.QueryIndicatorByIdListUrl),
			requestJson,
			contentType: "application/json",
			timeout: RemoteRequestTimeoutMs,
			cookie: cookieValue,
			headers: BuildRemoteHeaders()).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		// The status code is ignored here, so models from a reply with a nonzero status are still
		// returned.
		return ParseCloudDetailResponse(response, items, ignoreStatusCode: true);
	}

	/// <summary>
	/// Captures the account version before the request and checks it after parsing.
	/// </summary>
	private async Task<CloudIndicatorDetailQueryResult> RequestSingleIndicatorModelAsync(
		IndicatorCatalogItem item,
		CancellationToken cancellationToken,
		long? expectedSquareChangeVersion = null)
	{
		var accountVersion = SynchronizeAccount();
		var response = await _requestDetail(item, cancellationToken).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		var parseResult = ParseCloudDetailResponse(response);
		EnsureCurrentAccount(accountVersion);

		lock (_gate)
		{
			// Returns -1 when the square change version moved during the request. It returns the
			// deleted status when the ID has been marked missing from the available list.
			if (expectedSquareChangeVersion is long expectedVersion && expectedVersion != _squareChangeVersion)
			{
				return new CloudIndicatorDetailQueryResult(-1, null);
			}
			if (_remoteIndicatorIdsMissingFromAvailable.Contains(item.IndicatorId))
			{
				return new CloudIndicatorDetailQueryResult(CloudIndicatorDeletedStatusCode, null);
			}
		}

		// Deleted or forbidden codes are handed to the unavailable-indicator handling before the
		// result is returned.
		if (IsUnavailableCloudIndicatorStatusCode(parseResult.StatusCode))
		{
			await HandleUnavailableCloudIndicatorsAsync([item], parseResult.StatusCode, accountVersion).ConfigureAwait(false);
		}

		// Only the first parsed model is used, and it gets the current catalog category.
		var model = parseResult.Models.FirstOrDefault();
		if (model is not null)
		{
			ApplyCurrentAvailableCategory(model);
		}

		return new CloudIndicatorDetailQueryResult(parseResult.StatusCode, model);
	}

	/// <summary>
	/// Returns an empty string when no cookie is available, without making a request.
	/// </summary>
	private static async Task<string> RequestDetailResponseAsync(
		IndicatorCatalogItem item,
		CancellationToken cancellationToken)
	{
		var cookieValue = await CookieManager.ForceGetCookie().ConfigureAwait(false);
		if (string.IsNullOrWhiteSpace(cookieValue))
		{
			return string.Empty;
		}

		cancellationToken.ThrowIfCancellationRequested();
		var response = await HttpHelper.GetStringAsync(
			HttpEndpoints.Resolve(
				UrlType.QueryIndicatorByIdUrl,
				Uri.EscapeDataString(item.IndicatorId),
				Uri.EscapeDataString(item.IndicatorType),
				item.Version),
			contentType: "application/x-www-form-urlencoded",
			timeout: RemoteRequestTimeoutMs,
			cookie: cookieValue,
			headers: BuildRemoteHeaders(),
			cancellationToken: cancellationToken).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		return response;
	}

	/// <summary>
	/// A body that does not parse gives status -1 with no models. A nonzero status_code gives no
	/// models unless ignoreStatusCode is set.
	/// </summary>
	private static CloudIndicatorDetailParseResult ParseCloudDetailResponse(
		string response,
		IReadOnlyList<IndicatorCatalogItem>? batchItems = null,
		bool ignoreStatusCode = false)
	{
		var rootNode = JsonHelper.ParseObject(response);
		var statusCode = rootNode is null ? -1 : ReadInt(rootNode, "status_code");
		if (rootNode is null || (!ignoreStatusCode && statusCode != 0))
		{
			return new CloudIndicatorDetailParseResult(statusCode, Array.Empty<IndicatorModel>());
		}

		var dataNode = rootNode["data"];
		var dtos = new List<CloudIndicatorDetailDto>();
		// data may be an array, an object holding an indicators array, or a single indicator
		// object.
		if (dataNode is JsonArray dataArray)
		{
			dtos = JsonHelper.DeserializeObjectByString<List<CloudIndicatorDetailDto>>(
				dataArray.ToJsonString(),
				JsonHelper.DefaultDeserializerOptions)
				?? new List<CloudIndicatorDetailDto>();
		}
		else if (dataNode is JsonObject dataObject)
		{
			if (dataObject["indicators"] is JsonArray indicatorsArray)
			{
				dtos = JsonHelper.DeserializeObjectByString<List<CloudIndicatorDetailDto>>(
					indicatorsArray.ToJsonString(),
					JsonHelper.DefaultDeserializerOptions)
					?? new List<CloudIndicatorDetailDto>();
			}
			else
			{
				var singleDto = JsonHelper.DeserializeObjectByString<CloudIndicatorDetailDto>(
					dataObject.ToJsonString(),
					JsonHelper.DefaultDeserializerOptions);
				if (singleDto is not null)
				{
					dtos.Add(singleDto);
				}
			}
		}

		// Entries with a blank ID or blank name are dropped.
		var models = dtos
			.Where(detail => !string.IsNullOrWhiteSpace(detail.IndicatorId) && !string.IsNullOrWhiteSpace(detail.Name))
			.Select(CreateIndicatorModel)
			.ToList();
		// For batch replies, each model's IsUploadedToSquare is taken from the matching catalog
		// item. If an ID repeats in the catalog list, the last item wins.
		if (batchItems is not null)
		{
			var publicationStates = new Dictionary<string, bool>(StringComparer.Ordinal);
			foreach (var item in batchItems)
			{
				publicationStates[item.IndicatorId] = item.IsUploadedToSquare;
			}
			foreach (var model in models)
			{
				if (publicationStates.TryGetValue(model.IndicatorId, out var isUploadedToSquare))
				{
					model.IsUploadedToSquare = isUploadedToSquare;
				}
			}
		}

		return new CloudIndicatorDetailParseResult(statusCode, models);
	}

	/// <summary>
	/// True for the deleted and forbidden status codes only.
	/// </summary>
	internal static bool IsUnavailableCloudIndicatorStatusCode(int statusCode)
	{
		return statusCode is CloudIndicatorDeletedStatusCode or CloudIndicatorForbiddenStatusCode;
	}
}
