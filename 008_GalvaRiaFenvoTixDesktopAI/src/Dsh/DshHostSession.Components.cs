/*
 * Implements the host requests for opening information pages, inspecting and changing the widget
 * layout, and passing local chat results and context. Each handler first checks that the source it
 * needs is present in _sources, then checks the JSON parameters with IsObjectOf and the string
 * readers, and only then calls the source inside RunHostOperationAsync with a ten-second limit and
 * its own timeout and failure codes. Stacking tabs, closing a floating window and removing a
 * component all hold _actionSerial while they prepare a plan, ask the user through
 * ConfirmActionAsync and then apply it. InitializeLayout and InitializeLocalChat each rebuild
 * _requests from its current contents plus new entries, so they add to the handlers already
 * registered.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    /// <summary>
    /// Invalid input is answered with an already completed task, so the information source is only
    /// called once type (page or component, at most 16 characters), parentCategory and name (at
    /// most 64 each) have all been read.
    /// </summary>
    private Task<object> OpenInformationAsync(
        JsonElement parameters,
        CancellationToken token)
    {
        // A missing source, or one whose IsAvailable is false, is reported as not supported before
        // the parameters are looked at, so such a caller never gets an invalid-request code.
        if (_sources.Information is not { IsAvailable: true } source)
            return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        // IsObjectOf gets the three keys as required and an empty optional list; the read calls
        // that follow run only if it passes, because || stops at the first failing check.
        if (!IsObjectOf(parameters, ["type", "parentCategory", "name"], [])
            || !DshHostApi.TryReadString(parameters, "type", 16, out var type)
            || type is not ("page" or "component")
            || !DshHostApi.TryReadString(parameters, "parentCategory", 64, out var category)
            || !DshHostApi.TryReadString(parameters, "name", 64, out var name))
        {
            return Task.FromResult<object>(OperationFailure(
                "Dsh.Host.OpenInformation",
                "host_information_invalid_request"));
        }

        // The item is built from the checked values before the timed operation starts, so the
        // lambda captures only values that passed validation.
        var item = new DshInformationItem(type, category, name);
        return RunHostOperationAsync(
            "Dsh.Host.OpenInformation",
            TimeSpan.FromSeconds(10),
            "host_information_timeout",
            "host_information_failed",
            async deadline =>
            {
                // The source receives IsIdentityCurrent as a callback it may call while working,
                // and the operation's deadline token rather than the caller's token.
                var result = await source.OpenAsync(
                    item,
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                // Each known open result has its own code; any other enum value falls to the
                // generic failed code, the same one RunHostOperationAsync is given for failures.
                return result switch
                {
                    DshInformationOpenResult.Opened =>
                        DshHostApi.Ok(new { success = true, type, parentCategory = category, name }),
                    DshInformationOpenResult.NotFound => OperationFailure(
                        "Dsh.Host.OpenInformation",
                        "host_information_not_found"),
                    DshInformationOpenResult.Ambiguous => OperationFailure(
                        "Dsh.Host.OpenInformation",
                        "host_information_ambiguous"),
                    DshInformationOpenResult.Unavailable => OperationFailure(
                        "Dsh.Host.OpenInformation",
                        "host_information_unavailable"),
                    _ => OperationFailure(
                        "Dsh.Host.OpenInformation",
                        "host_information_failed")
                };
            },
            token);
    }

    /// <summary>
    /// Adds eight layout entries, each with a method name, an availability check, its handler and
    /// the not-supported code. GetComponentData also requires that the layout source implements
    /// IDshComponentDataSource, so a layout source without that interface leaves that one method
    /// unavailable while the others work.
    /// </summary>
    private void InitializeLayout()
    {
        _requests =
        [
            .._requests,
            new RequestHandler("Dsh.Host.InspectComponents", IsLayoutAvailable,
                InspectComponentsAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.GetComponentData",
                () => IsLayoutAvailable() && _sources.WidgetLayout is IDshComponentDataSource,
                GetComponentDataAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.InsertComponent", IsLayoutAvailable,
                InsertComponentAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.MoveComponent", IsLayoutAvailable,
                MoveComponentAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.StackComponentsAsTabs",
                IsComponentTabStackAvailable, StackComponentsAsTabsAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.InspectFloatingComponents",
                IsFloatingInspectionAvailable, InspectFloatingComponentsAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.CloseFloatingComponent",
                IsFloatingCloseAvailable, CloseFloatingComponentAsync, "host_api_not_supported"),
            new RequestHandler("Dsh.Host.RemoveComponent", IsLayoutRemovable,
                RemoveComponentAsync, "host_api_not_supported")
        ];
    }

    /// <summary>
    /// Basic check shared by every layout entry: the widget layout source exists and reports itself
    /// available.
    /// </summary>
    private bool IsLayoutAvailable()
    {
        return _sources.WidgetLayout is { IsAvailable: true };
    }

    /// <summary>
    /// Removal also needs an available confirmation source, because RemoveComponentAsync always
    /// asks the user before it changes anything.
    /// </summary>
    private bool IsLayoutRemovable()
    {
        return IsLayoutAvailable() && _sources.ActionConfirmation is { IsAvailable: true };
    }

    /// <summary>
    /// Tab stacking needs three things: an available layout, a layout source that implements the
    /// tab-stack interface, and an available confirmation source for the prompt shown before the
    /// merge.
    /// </summary>
    private bool IsComponentTabStackAvailable()
    {
        return IsLayoutAvailable()
            && _sources.WidgetLayout is IDshComponentTabStackSource
            && _sources.ActionConfirmation is { IsAvailable: true };
    }

    /// <summary>
    /// Listing floating windows needs no confirmation, only a layout source that implements
    /// IDshFloatingComponentSource.
    /// </summary>
    private bool IsFloatingInspectionAvailable()
    {
        return IsLayoutAvailable()
            && _sources.WidgetLayout is IDshFloatingComponentSource;
    }

    /// <summary>
    /// Closing a floating window builds on the inspection check and adds the confirmation source,
    /// as removal does.
    /// </summary>
    private bool IsFloatingCloseAvailable()
    {
        return IsFloatingInspectionAvailable()
            && _sources.ActionConfirmation is { IsAvailable: true };
    }

    /// <summary>
    /// Treats pageName as optional: when the key is absent the result is true with a null name, and
    /// that null is passed on to the source. When the key is present it must be a string of 1 to 64
    /// characters; for example {"pageName": ""} or {"pageName": 5} returns false and the caller
    /// reports an invalid request.
    /// </summary>
    private static bool TryReadPageName(JsonElement parameters, out string? pageName)
    {
        pageName = null;
        if (!parameters.TryGetProperty("pageName", out var value))
            return true;
        if (value.ValueKind != JsonValueKind.String
            || value.GetString() is not { Length: > 0 and <= 64 } text)
        {
            return false;
        }
        pageName = text;
        return true;
    }

    /// <summary>
    /// Accepts any string of at most 64 characters that Guid.TryParse accepts, and returns the text
    /// as sent, without normalising it; for that reason ids are later compared with
    /// OrdinalIgnoreCase.
    /// </summary>
    private static bool TryReadComponentId(JsonElement parameters, string name, out string id)
    {
        return DshHostApi.TryReadString(parameters, name, 64, out id)
               && Guid.TryParse(id, out _);
    }

    /// <summary>
    /// Only the layout source's presence is checked here; its IsAvailable flag is checked by the
    /// entry registered in InitializeLayout.
    /// </summary>
    private Task<object> InspectComponentsAsync(JsonElement parameters, CancellationToken token)
    {
        if (_sources.WidgetLayout is not { } source)
            return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        if (!IsObjectOf(parameters, [], ["pageName"]) || !TryReadPageName(parameters, out var pageName))
        {
            return Task.FromResult<object>(OperationFailure("Dsh.Host.InspectComponents",
                "host_layout_invalid_request"));
        }

        return RunHostOperationAsync(
            "Dsh.Host.InspectComponents",
            TimeSpan.FromSeconds(10),
            "host_layout_timeout",
            "host_layout_failed",
            async deadline =>
            {
                var components = await source.ListComponentsAsync(
                    pageName,
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                // A null list from the source means the layout could not be read and gives the
                // unavailable code, while an empty list is a success with an empty components
                // array. Each entry is reduced to its id, widget key and name.
                return components == null
                    ? OperationFailure("Dsh.Host.InspectComponents", "host_layout_unavailable")
                    : DshHostApi.Ok(new
                    {
                        components = components.Select(item => new
                        {
                            componentId = item.ComponentId,
                            widgetKey = item.WidgetKey,
                            name = item.Name
                        }).ToList()
                    });
            },
            token);
    }

    /// <summary>
    /// Needs name and position, with pageName and targetWidgetId optional; position must be one of
    /// LayoutPositions, so for example "left" is rejected unless that set contains it.
    /// </summary>
    private async Task<object> InsertComponentAsync(JsonElement parameters, CancellationToken token)
    {
        if (_sources.WidgetLayout is not { } source)
            return DshHostApi.Fail("host_api_not_supported");
        // targetId stays null unless a targetWidgetId key is present. When it is, the assignment
        // inside the condition copies the parsed id out of the condition's scoped variable; a
        // non-null id makes the null comparison false, so validation goes on.
        string? targetId = null;
        if (!IsObjectOf(parameters, ["name", "position"],
                ["pageName", "targetWidgetId"])
            || !TryReadPageName(parameters, out var pageName)
            || !DshHostApi.TryReadString(parameters, "name", 64, out var name)
            || !DshHostApi.TryReadString(parameters, "position", 16, out var position)
            || !LayoutPositions.Contains(position)
            || (parameters.TryGetProperty("targetWidgetId", out _)
                && (!TryReadComponentId(parameters, "targetWidgetId", out var targetText)
                    || (targetId = targetText) == null)))
        {
            return OperationFailure("Dsh.Host.InsertComponent",
                "host_layout_invalid_request");
        }
        return await RunHostOperationAsync(
            "Dsh.Host.InsertComponent",
            TimeSpan.FromSeconds(10),
            "host_layout_timeout",
            "host_layout_failed",
            async deadline =>
            {
                // A target id is checked against a fresh listing of the same page first, so an id
                // that no longer exists gives the stale-component code rather than reaching
                // InsertAsync. The listing and the insert run under the same deadline.
                if (targetId != null
                    && await FindComponentAsync(source, pageName, targetId, deadline)
                        .ConfigureAwait(false) == null)
                {
                    return OperationFailure("Dsh.Host.InsertComponent",
                        "host_layout_stale_component");
                }
                var outcome = await source.InsertAsync(
                    name,
                    pageName,
                    position,
                    targetId,
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                // A null Error means success; the reported name falls back to the requested name
                // when the source gives none back, and the error code from the source is passed on
                // unchanged.
                return outcome.Error == null
                    ? DshHostApi.Ok(new
                    {
                        success = true,
                        componentName = outcome.ComponentName ?? name,
                        position
                    })
                    : OperationFailure("Dsh.Host.InsertComponent", outcome.Error);
            },
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// The component is chosen by componentId, by name, or by both, with module optional.
    /// includeDataConfig starts at false and includeCurrentData at true, and ReadBoolean gets these
    /// defaults by ref; for example {"name":"Sales"} gives id null, name "Sales", no data config
    /// and the current data.
    /// </summary>
    private Task<object> GetComponentDataAsync(JsonElement parameters, CancellationToken token)
    {
        if (_sources.WidgetLayout is not IDshComponentDataSource source)
            return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        string? id = null, name = null, module = null;
        var (includeConfig, includeData) = (false, true);
        // The assignments inside this condition copy each parsed value into the outer variables.
        // The check that id and name are both null runs after both reads, so a request that names
        // neither component is rejected before module and the flags are read.
        if (!IsObjectOf(parameters, [], [
                "componentId", "name", "module", "includeDataConfig", "includeCurrentData"
            ])
            || (parameters.TryGetProperty("componentId", out _)
                && (!TryReadComponentId(parameters, "componentId", out var idText) ||
                    (id = idText) == null))
            || (parameters.TryGetProperty("name", out _)
                && (!DshHostApi.TryReadString(parameters, "name", 64, out var nameText) ||
                    (name = nameText) == null))
            || (id == null && name == null)
            || (parameters.TryGetProperty("module", out _)
                && (!DshHostApi.TryReadString(parameters, "module", 64, out var moduleText) ||
                    (module = moduleText) == null))
            || !ReadBoolean(parameters, "includeDataConfig", ref includeConfig)
            || !ReadBoolean(parameters, "includeCurrentData", ref includeData))
        {
            return Task.FromResult<object>(OperationFailure("Dsh.Host.GetComponentData",
                "host_component_invalid_request"));
        }
        return RunHostOperationAsync(
            "Dsh.Host.GetComponentData",
            TimeSpan.FromSeconds(10),
            "host_component_timeout",
            "host_component_failed",
            async deadline =>
            {
                // The source gets every optional value, including nulls for the ones not given,
                // and decides how to combine id, name and module.
                var result = await source.ReadComponentDataAsync(
                    id,
                    name,
                    module,
                    includeConfig,
                    includeData,
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                return result.Error == null
                    ? DshHostApi.Ok(new
                    {
                        componentId = result.ComponentId,
                        componentName = result.ComponentName,
                        widgetKey = result.WidgetKey,
                        module = result.Module,
                        dataConfig = result.DataConfig,
                        data = result.Data,
                        dataStatus = result.DataStatus
                    })
                    : OperationFailure("Dsh.Host.GetComponentData", result.Error);
            },
            token);
    }

    /// <summary>
    /// Needs the id of the component to move, the target id and a position from LayoutPositions;
    /// pageName is optional and read as in TryReadPageName.
    /// </summary>
    private async Task<object> MoveComponentAsync(JsonElement parameters, CancellationToken token)
    {
        if (_sources.WidgetLayout is not { } source)
            return DshHostApi.Fail("host_api_not_supported");
        if (!IsObjectOf(parameters,
                ["operationWidgetId", "targetWidgetId", "position"], ["pageName"])
            || !TryReadPageName(parameters, out var pageName)
            || !TryReadComponentId(parameters, "operationWidgetId", out var sourceId)
            || !TryReadComponentId(parameters, "targetWidgetId", out var targetId)
            || !DshHostApi.TryReadString(parameters, "position", 16, out var position)
            || !LayoutPositions.Contains(position))
        {
            return OperationFailure("Dsh.Host.MoveComponent",
                "host_layout_invalid_request");
        }
        return await RunHostOperationAsync(
            "Dsh.Host.MoveComponent",
            TimeSpan.FromSeconds(10),
            "host_layout_timeout",
            "host_layout_failed",
            async deadline =>
            {
                // Both ids are looked up on the same page before the move, each with its own
                // listing. The found node is kept because the success reply gives its name, while
                // MoveAsync's outcome is used only for its Error.
                var moved = await FindComponentAsync(source, pageName, sourceId, deadline)
                    .ConfigureAwait(false);
                if (moved == null || await FindComponentAsync(source, pageName, targetId, deadline)
                        .ConfigureAwait(false) == null)
                {
                    return OperationFailure("Dsh.Host.MoveComponent",
                        "host_layout_stale_component");
                }
                var outcome = await source.MoveAsync(
                    sourceId,
                    targetId,
                    pageName,
                    position,
                    IsIdentityCurrent,
                    deadline).ConfigureAwait(false);
                return outcome.Error == null
                    ? DshHostApi.Ok(new
                    {
                        success = true,
                        componentName = moved.Name,
                        position
                    })
                    : OperationFailure("Dsh.Host.MoveComponent", outcome.Error);
            },
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks availability again inside the handler so that the source and confirmation casts hold,
    /// and rejects a request whose two ids are equal ignoring case, since a panel cannot be stacked
    /// into itself.
    /// </summary>
    private async Task<object> StackComponentsAsTabsAsync(JsonElement parameters,
        CancellationToken token)
    {
        if (!IsComponentTabStackAvailable()
            || _sources.WidgetLayout is not IDshComponentTabStackSource source
            || _sources.ActionConfirmation is not { } confirmation)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }
        if (!IsObjectOf(parameters, ["operationWidgetId", "targetWidgetId"], [])
            || !TryReadComponentId(parameters, "operationWidgetId", out var sourceId)
            || !TryReadComponentId(parameters, "targetWidgetId", out var targetId)
            || string.Equals(sourceId, targetId, StringComparison.OrdinalIgnoreCase))
        {
            return OperationFailure("Dsh.Host.StackComponentsAsTabs",
                "host_layout_invalid_request");
        }
        // The wait comes before the try block, so a cancelled wait throws without reaching the
        // Release in finally. The lock is then held through prepare, confirmation and apply, so a
        // second confirmed action cannot run in between.
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Preparing returns either a plan or null; null becomes the stale-component failure.
            // Any result that is not a plan, such as that failure or a timeout or failure code, is
            // returned to the caller as it is.
            var prepared = await RunHostOperationAsync(
                "Dsh.Host.StackComponentsAsTabs",
                TimeSpan.FromSeconds(10),
                "host_layout_timeout",
                "host_layout_failed",
                async deadline =>
                    await source.PrepareStackAsync(
                        sourceId,
                        targetId,
                        IsIdentityCurrent,
                        deadline).ConfigureAwait(false)
                    ?? OperationFailure("Dsh.Host.StackComponentsAsTabs",
                        "host_layout_stale_component"),
                token).ConfigureAwait(false);
            if (prepared is not DshComponentTabStackPlan plan)
                return prepared;
            // The confirmation lists the target caption first and then one line for each source
            // tab caption; a non-null rejection is used as the failure code.
            var rejection = await ConfirmActionAsync(
                confirmation,
                "合并组件为页签",
                "确认将源面板的全部页签并入目标面板？",
                ["目标面板：" + plan.TargetCaption,
                    .. plan.SourceTabCaptions.Select(caption => "源页签：" + caption)],
                token).ConfigureAwait(false);
            if (rejection != null)
                return OperationFailure("Dsh.Host.StackComponentsAsTabs", rejection);
            // Applying the plan runs as a new ten-second operation, so time the user spends on the
            // confirmation prompt is not counted against the apply step.
            return await RunHostOperationAsync(
                "Dsh.Host.StackComponentsAsTabs",
                TimeSpan.FromSeconds(10),
                "host_layout_timeout",
                "host_layout_failed",
                async deadline =>
                {
                    var outcome = await source.StackAsync(plan, IsIdentityCurrent, deadline)
                        .ConfigureAwait(false);
                    return outcome.Error == null
                        ? DshHostApi.Ok(new { success = true })
                        : OperationFailure("Dsh.Host.StackComponentsAsTabs", outcome.Error);
                },
                token).ConfigureAwait(false);
        }
        finally
        {
            _actionSerial.Release();
        }
    }

    /// <summary>
    /// Takes no parameters: IsObjectOf is given empty required and optional lists, and the listed
    /// floating windows are returned as id, widget key and name.
    /// </summary>
    private Task<object> InspectFloatingComponentsAsync(JsonElement parameters,
        CancellationToken token)
    {
        if (_sources.WidgetLayout is not IDshFloatingComponentSource source)
            return Task.FromResult<object>(DshHostApi.Fail("host_api_not_supported"));
        if (!IsObjectOf(parameters, [], []))
        {
            return Task.FromResult<object>(OperationFailure(
                "Dsh.Host.InspectFloatingComponents",
                "host_layout_invalid_request"));
        }
        return RunHostOperationAsync(
            "Dsh.Host.InspectFloatingComponents",
            TimeSpan.FromSeconds(10),
            "host_layout_timeout",
            "host_layout_failed",
            async deadline =>
            {
                var items = await source.ListFloatingAsync(IsIdentityCurrent, deadline)
                    .ConfigureAwait(false);
                return DshHostApi.Ok(new
                {
                    components = items.Select(node => new
                    {
                        componentId = node.ComponentId,
                        widgetKey = node.WidgetKey,
                        name = node.Name
                    }).ToArray()
                });
            },
            token);
    }

    /// <summary>
    /// Follows the same prepare, confirm and apply order as tab stacking, but uses a single
    /// component id and no pageName.
    /// </summary>
    private async Task<object> CloseFloatingComponentAsync(JsonElement parameters,
        CancellationToken token)
    {
        if (!IsFloatingCloseAvailable()
            || _sources.WidgetLayout is not IDshFloatingComponentSource source
            || _sources.ActionConfirmation is not { } confirmation)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }
        if (!IsObjectOf(parameters, ["componentId"], [])
            || !TryReadComponentId(parameters, "componentId", out var id))
        {
            return OperationFailure("Dsh.Host.CloseFloatingComponent",
                "host_layout_invalid_request");
        }
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A null plan means the floating window could not be found for that id, and it is
            // reported as stale.
            var prepared = await RunHostOperationAsync(
                "Dsh.Host.CloseFloatingComponent",
                TimeSpan.FromSeconds(10),
                "host_layout_timeout",
                "host_layout_failed",
                async deadline =>
                    await source.PrepareFloatingCloseAsync(id, IsIdentityCurrent, deadline)
                        .ConfigureAwait(false)
                    ?? OperationFailure("Dsh.Host.CloseFloatingComponent",
                        "host_layout_stale_component"),
                token).ConfigureAwait(false);
            if (prepared is not DshFloatingClosePlan plan)
                return prepared;
            // The prompt lists the plan's tab names and uses the error tone, since closing removes
            // every tab in the window.
            var rejection = await ConfirmActionAsync(
                    confirmation,
                    "关闭浮动组件",
                    "确认关闭此浮窗及其中的全部页签？",
                    plan.TabNames,
                    token,
                    GalvaRiaOverlayTone.Error)
                .ConfigureAwait(false);
            if (rejection != null)
                return OperationFailure("Dsh.Host.CloseFloatingComponent", rejection);
            return await RunHostOperationAsync(
                "Dsh.Host.CloseFloatingComponent",
                TimeSpan.FromSeconds(10),
                "host_layout_timeout",
                "host_layout_failed",
                async deadline =>
                {
                    var outcome = await source.CloseFloatingAsync(plan, IsIdentityCurrent, deadline)
                        .ConfigureAwait(false);
                    return outcome.Error == null
                        ? DshHostApi.Ok(new { success = true, componentName = plan.Component.Name })
                        : OperationFailure("Dsh.Host.CloseFloatingComponent", outcome.Error);
                },
                token).ConfigureAwait(false);
        }
        finally
        {
            _actionSerial.Release();
        }
    }

    /// <summary>
    /// Removal is confirmed by the user and reports the name that was shown in the prompt.
    /// </summary>
    private async Task<object> RemoveComponentAsync(JsonElement parameters, CancellationToken token)
    {
        if (!IsLayoutRemovable()
            || _sources.WidgetLayout is not { } source
            || _sources.ActionConfirmation is not { } confirmation)
        {
            return DshHostApi.Fail("host_api_not_supported");
        }
        if (!IsObjectOf(parameters, ["componentId"], ["pageName"])
            || !TryReadPageName(parameters, out var pageName)
            || !TryReadComponentId(parameters, "componentId", out var id))
        {
            return OperationFailure("Dsh.Host.RemoveComponent",
                "host_layout_invalid_request");
        }
        await _actionSerial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Called after the lock is held, so the check runs after any time spent waiting behind
            // another action.
            CheckIdentity(token);
            // The lookup returns the node or a failure object, and the type test below tells the
            // two apart.
            var component = await RunHostOperationAsync(
                    "Dsh.Host.RemoveComponent",
                    TimeSpan.FromSeconds(10),
                    "host_layout_timeout",
                    "host_layout_failed",
                    async deadline =>
                        await FindComponentAsync(source, pageName, id, deadline)
                            .ConfigureAwait(false)
                        ?? OperationFailure("Dsh.Host.RemoveComponent",
                            "host_layout_stale_component"),
                    token)
                .ConfigureAwait(false);
            if (component is not DshComponentNode node)
                return component;
            // The single detail line is the name of the node found before the prompt.
            var rejection = await ConfirmActionAsync(
                    confirmation,
                    "移除组件",
                    "确认从当前页面移除以下组件？",
                    [node.Name],
                    token,
                    GalvaRiaOverlayTone.Error)
                .ConfigureAwait(false);
            if (rejection != null)
                return OperationFailure("Dsh.Host.RemoveComponent", rejection);
            return await RunHostOperationAsync(
                "Dsh.Host.RemoveComponent",
                TimeSpan.FromSeconds(10),
                "host_layout_timeout",
                "host_layout_failed",
                async deadline =>
                {
                    // A host-driven page switch may change the component during
                    // confirmation. Re-identify it before any mutation.
                    if (await FindComponentAsync(source, pageName, id, deadline)
                            .ConfigureAwait(false) == null)
                        return OperationFailure("Dsh.Host.RemoveComponent",
                            "host_layout_stale_component");
                    // The reply reuses the name captured before confirmation, since RemoveAsync's
                    // outcome is read only for its Error.
                    var outcome = await source.RemoveAsync(id, pageName, IsIdentityCurrent, deadline)
                        .ConfigureAwait(false);
                    return outcome.Error == null
                        ? DshHostApi.Ok(new { success = true, componentName = node.Name })
                        : OperationFailure("Dsh.Host.RemoveComponent", outcome.Error);
                },
                token).ConfigureAwait(false);
        }
        finally
        {
            _actionSerial.Release();
        }
    }

    /// <summary>
    /// Lists the whole page on every call and returns the first component whose id matches ignoring
    /// case, so "ABCD…" matches "abcd…". It returns null both when the listing itself is null and
    /// when no id matches.
    /// </summary>
    private async Task<DshComponentNode?> FindComponentAsync(
        IDshWidgetLayoutSource source,
        string? pageName,
        string id,
        CancellationToken token)
    {
        var components = await source.ListComponentsAsync(pageName, IsIdentityCurrent, token)
            .ConfigureAwait(false);
        return components?.FirstOrDefault(item =>
            string.Equals(item.ComponentId, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both local chat entries are available whenever LocalChat is set, and neither goes through
    /// RunHostOperationAsync, so they have no ten-second limit. Bad input gives
    /// host_invalid_request from DshHostApi.Fail instead of an OperationFailure.
    /// </summary>
    private void InitializeLocalChat()
    {
        _requests =
        [
            .._requests,
            new RequestHandler("Dsh.Host.LocalChatResult",
                () => _sources.LocalChat != null,
                (parameters, token) => Task.FromResult<object>(
                    IsObjectOf(parameters, ["requestId", "ok"], [])
                        && DshHostApi.TryReadString(parameters, "requestId", 32, out var requestId)
                        && parameters.GetProperty("ok").ValueKind is JsonValueKind.True
                            or JsonValueKind.False
                        ? DshHostApi.Ok(new
                        {
                            accepted = _sources.LocalChat!.Complete(
                                requestId,
                                parameters.GetProperty("ok").GetBoolean())
                        })
                        : DshHostApi.Fail("host_invalid_request")),
                "host_api_not_supported"),
            new RequestHandler("Dsh.Host.LocalChatContext",
                () => _sources.LocalChat != null,
                async (parameters, token) =>
                {
                    // grant must be a Guid in the "N" format, 32 hex digits with no hyphens, and
                    // action must be exactly read or release.
                    if (!IsObjectOf(parameters, ["grant", "action"], [])
                        || !DshHostApi.TryReadString(parameters, "grant", 32, out var grant)
                        || !Guid.TryParseExact(grant, "N", out _)
                        || !DshHostApi.TryReadString(parameters, "action", 16, out var action)
                        || action is not ("read" or "release"))
                    {
                        return DshHostApi.Fail("host_invalid_request");
                    }
                    // Release answers with a deleted status and no further check; read awaits the
                    // chat source and wraps whatever it returns as the success payload.
                    if (action == "release")
                    {
                        _sources.LocalChat!.Release(grant);
                        return DshHostApi.Ok(new { status = "deleted" });
                    }
                    return DshHostApi.Ok(
                        await _sources.LocalChat!.ReadAsync(grant).ConfigureAwait(false));
                },
                "host_api_not_supported")
        ];
    }
}
