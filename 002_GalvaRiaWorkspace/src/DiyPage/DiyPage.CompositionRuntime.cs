/*
 * Connects the custom-page layout to the composition automation runtime. It finds automation-bound
 * tabs by binding id, reports the linkage-group instrument for a binding, keeps binding runtime
 * state in step with the tabs that still exist, checks HTML publications, and inserts web
 * components into a page. Page changes are guarded by a SHA-256 hash of the exported layout, so a
 * request built against an older layout is refused. Bound tabs render through a host that attaches
 * offline content when it enters the visual tree and releases it when it leaves, and a version
 * counter discards attachments that finish too late.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.ServiceBase.Extensions;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 自定义页面容器
    /// </summary>
    public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
    {
        public WorkspaceCompositionRunContext GetCompositionRunContext(string automationBindingId)
        {
            // An unknown binding id gives null rather than a fallback context, so callers can tell
            // "no such binding" apart from "binding without an instrument".
            if (!TryFindCompositionBinding(automationBindingId, out var node, out var tab) || node == null)
            {
                return null;
            }

            // The "O" format gives an ISO 8601 round-trip timestamp in UTC, recorded as the moment
            // the linkage state was read.
            var dataAsOf = DateTimeOffset.UtcNow.ToString("O");
            // Trimming turns a null or whitespace-only group name into an empty string, and
            // CreateCompositionRunContext treats that as having no linkage group.
            var group = node.GroupName?.Trim() ?? string.Empty;
            Security groupSecurity = null;
            // If the lookup fails, groupSecurity stays null and the context falls back to the "no
            // canonical instrument" reason.
            if (_panelLinkageController.TryGetGroupSecurity(node.PanelId, group, out var resolvedSecurity))
            {
                groupSecurity = resolvedSecurity;
            }

            return CreateCompositionRunContext(group, groupSecurity, dataAsOf);
        }

        /// <summary>
        /// Maps a linkage group and its security to one of four outcomes. An empty group gives
        /// watchlist with no reason. A good futures security gives linked_instrument with its code
        /// and market. A good non-futures security gives watchlist with reason
        /// linkage_group_instrument_is_not_futures. A null or invalid security gives watchlist with
        /// reason linkage_group_has_no_canonical_instrument. linkageGroup must be non-null, because
        /// its Length is read directly.
        /// </summary>
        private static WorkspaceCompositionRunContext CreateCompositionRunContext(
            string linkageGroup,
            Security security,
            string observedAt)
        {
            // No linkage group means there is nothing to resolve, so FallbackReason stays null.
            if (linkageGroup.Length == 0)
            {
                return new WorkspaceCompositionRunContext(
                    "galvaria.composition_run_context.v1",
                    "watchlist",
                    LinkageGroup: null,
                    Instrument: null,
                    ObservedAt: observedAt,
                    FallbackReason: null);
            }

            // Security.IsGood runs only after the null check, so a missing security and an invalid
            // one both reach the final fallback.
            if (security != null && Security.IsGood(security))
            {
                if (security.Market.IsFuturesSelf())
                {
                    return new WorkspaceCompositionRunContext(
                        "galvaria.composition_run_context.v1",
                        "linked_instrument",
                        linkageGroup,
                        new WorkspaceCompositionRunInstrument(security.Code.ToString(), security.Market.ToString()),
                        observedAt,
                        null);
                }

                return new WorkspaceCompositionRunContext(
                    "galvaria.composition_run_context.v1",
                    "watchlist",
                    linkageGroup,
                    Instrument: null,
                    ObservedAt: observedAt,
                    FallbackReason: "linkage_group_instrument_is_not_futures");
            }

            return new WorkspaceCompositionRunContext(
                "galvaria.composition_run_context.v1",
                "watchlist",
                linkageGroup,
                Instrument: null,
                ObservedAt: observedAt,
                FallbackReason: "linkage_group_has_no_canonical_instrument");
        }

        /// <summary>
        /// Same search as TryFindCompositionBindingOwner, for callers that only need the container
        /// and the tab.
        /// </summary>
        private bool TryFindCompositionBinding(
            string automationBindingId,
            out DiyLayoutNode node,
            out DiyPanelTabEntry tab)
        {
            return TryFindCompositionBindingOwner(automationBindingId, out _, out node, out tab);
        }

        /// <summary>
        /// Searches non-template pages in _tabs order, then the containers of each page in
        /// enumeration order. The first tab whose AutomationBindingId matches ordinally
        /// (case-sensitive) wins. On a miss, every out value is set to null and the method returns
        /// false.
        /// </summary>
        private bool TryFindCompositionBindingOwner(
            string automationBindingId,
            out DiyPageTabData owner,
            out DiyLayoutNode node,
            out DiyPanelTabEntry tab)
        {
            foreach (var page in _tabs.Where(item => !item.IsTemplateSelector))
            {
                foreach (var candidate in page.Root.EnumerateContainers())
                {
                    var match = candidate.Tabs.FirstOrDefault(item =>
                        string.Equals(item.AutomationBindingId, automationBindingId, StringComparison.Ordinal));
                    if (match != null)
                    {
                        owner = page;
                        node = candidate;
                        tab = match;
                        return true;
                    }
                }
            }

            owner = null;
            node = null;
            tab = null;
            return false;
        }

        /// <summary>
        /// Builds a failed result whose JSON payload repeats the message with ok=false. pageCreated
        /// defaults to false.
        /// </summary>
        private static WorkspaceCompositionResult Failure(string message, bool pageCreated = false)
        {
            return new WorkspaceCompositionResult(
                false,
                message,
                JsonHelper.SerializeObjectByModel(new { ok = false, message, pageCreated }),
                null);
        }

        /// <summary>
        /// Makes the optimistic-concurrency token for a page layout. If any tab holds non-Component
        /// content, the layout goes through ExportCompositionHashNode, which includes the HTML and
        /// web-component fields. Otherwise ExportAiNode is used. The JSON is SHA-256 hashed over
        /// UTF-8 and returned as "sha256:" followed by 64 lowercase hex characters. Changing any
        /// exported field, or AiLayoutJsonOptions, changes every hash.
        /// </summary>
        private static string ComputeWorkbenchLayoutHash(DiyLayoutNode root)
        {
            var exportable = root.EnumerateContainers().SelectMany(container => container.Tabs)
                .Any(tab => tab.ContentKind != DiyPanelContentKind.Component)
                    ? ExportCompositionHashNode(root)
                    : ExportAiNode(root);
            var json = JsonHelper.SerializeObjectByModel(exportable, AiLayoutJsonOptions);
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(json));
            return "sha256:" + Convert.ToHexStringLower(bytes);
        }

        private static object ExportCompositionHashNode(DiyLayoutNode node)
        {
            // A split node with a missing child is exported as a tabs node, so it hashes like a
            // container.
            if (node.Type == DiyLayoutNode.NodeType.Split &&
                node.FirstChild != null && node.SecondChild != null)
            {
                return new
                {
                    type = "split",
                    orientation = node.Direction == DiyLayoutNode.SplitDirection.Horizontal
                        ? "horizontal"
                        : "vertical",
                    ratio = node.SplitRatio,
                    childA = ExportCompositionHashNode(node.FirstChild),
                    childB = ExportCompositionHashNode(node.SecondChild)
                };
            }

            // Every tab field listed here, including binding id and config JSON, feeds the hash,
            // so editing any of them makes earlier ExpectedBaseHash values stale.
            return new
            {
                type = "tabs",
                activeIndex = node.ActiveTabIndex,
                tabs = node.Tabs.Select(tab => new
                {
                    widget = tab.WidgetKey,
                    title = tab.Title,
                    group = tab.GroupName,
                    groupType = tab.GroupType.ToString(),
                    linkSecurity = tab.IsLinkSecurity,
                    linkTime = tab.IsLinkTime,
                    config = tab.WidgetConfigJson,
                    contentKind = tab.ContentKind.ToString(),
                    webComponent = tab.WebComponentKey,
                    webProps = tab.WebComponentPropsJson,
                    automationBindingId = tab.AutomationBindingId,
                    canRegenerate = tab.CanRegenerate,
                }).ToArray()
            };
        }

        /// <summary>
        /// Syncs runtime state with the tabs that actually exist. It collects non-blank binding ids
        /// from non-template pages, reconciles binding lifetimes against that set, then applies
        /// only the states and completions whose ids are still present. It returns JSON holding the
        /// active ids and each bound tab's revision and update time.
        /// </summary>
        public string UpdateCompositionRuntime(
            IReadOnlyList<WorkspaceCompositionBindingRuntimeState> states,
            IReadOnlyList<string> completedBindingIds)
        {
            var bindings = _tabs
                .Where(page => !page.IsTemplateSelector)
                .SelectMany(page => page.Root.EnumerateContainers())
                .SelectMany(node => node.Tabs)
                .Where(tab => !string.IsNullOrWhiteSpace(tab.AutomationBindingId))
                .ToArray();
            // The hash set removes duplicate ids, but the revisions array below is built from the
            // raw bindings array and keeps one entry per tab.
            var activeIds = bindings.Select(tab => tab.AutomationBindingId).ToHashSet(StringComparer.Ordinal);
            // Lifetimes are reconciled before states are applied, so state for a binding whose tab
            // has gone is neither applied nor kept.
            ReconcileCompositionBindingLifetime(activeIds);
            UpdateCompositionBindingRuntimeStates(states
                .Where(state => activeIds.Contains(state.AutomationBindingId))
                .ToArray());
            // 先合并运行时重试状态，再写入成功版本；成功清除与失败重试不能依赖调用顺序。
            foreach (var completed in completedBindingIds.Where(activeIds.Contains))
            {
                CompleteCompositionRegeneration(completed);
            }

            return JsonHelper.SerializeObjectByModel(new
            {
                bindingIds = activeIds.ToArray(),
                revisions = bindings.Select(tab => new
                {
                    id = tab.AutomationBindingId,
                    revision = tab.ContentRevision,
                    updatedAt = tab.ContentUpdatedAt
                }).ToArray()
            });
        }

        /// <summary>校验 HTML 发布目标仍是待发布绑定：令牌错误表示越权，修订不匹配表示写入冲突。</summary>
        public WorkspaceCompositionResult ValidateCompositionPublication(
            WorkspaceCompositionHtmlPublishRequest request)
        {
            // Checks run in a fixed order: the binding must exist, then the token must match, then
            // the revision. A caller with a wrong token therefore never sees the current revision
            // number in the message.
            if (!TryFindCompositionBinding(request.AutomationBindingId, out var node, out var tab) ||
                node == null || tab == null)
            {
                return Failure("自动化绑定不存在或不属于当前账号页面。");
            }

            if (!IsMatchingBindingToken(
                    tab.AutomationBindingToken,
                    request.BindingToken))
            {
                return Failure("自动化绑定令牌无效，HTML 未发布。");
            }

            // Exact equality is required. For example, expecting revision 3 while the tab is at 4
            // reports a conflict that names 4.
            if (tab.ContentRevision != request.ExpectedContentRevision)
            {
                return Failure(
                    $"contentRevision 冲突：当前为 {tab.ContentRevision}。");
            }

            // A success result carries an empty JSON object and uses the three-argument
            // constructor.
            return new WorkspaceCompositionResult(true, "可以发布。", "{}");
        }

        /// <summary>
        /// Appends a registered web component to a page. With previewOnly set, it validates and
        /// describes the change without mutating anything. Otherwise it replaces the page root,
        /// saves, and returns the new layout hash, which the caller can use as the next
        /// ExpectedBaseHash.
        /// </summary>
        public WorkspaceCompositionResult RenderComponent(
            WorkspaceComponentRequest request,
            bool previewOnly)
        {
            var page = _tabs.FirstOrDefault(tab => !tab.IsTemplateSelector &&
                tab.WorkspacePageId == request.WorkspacePageId);
            if (page == null)
            {
                return Failure("目标自定义页面不存在。");
            }

            // A mismatched hash means the page changed after the request was prepared, and the
            // request is refused rather than merged.
            if (ComputeWorkbenchLayoutHash(page.Root) != request.ExpectedBaseHash)
            {
                return Failure("页面布局已变化，请重新添加组件。");
            }

            // 组件键与属性只来自客户端本地登记目录；AI 写入仍必须经过显示预览确认。
            var componentError = string.Empty;
            // TryBuild validates the key and props against the local component catalogue. Its HTML
            // output is discarded here and rebuilt in BuildWebComponentHtml at render time.
            if (_configuration.WebComponents?.TryBuild(
                    request.ComponentKey,
                    request.PropsJson,
                    out _,
                    out componentError) != true)
            {
                return Failure(string.IsNullOrWhiteSpace(componentError)
                    ? "Web Component 未在客户端本地目录登记。"
                    : componentError);
            }

            var allContainersCount = page.Root.EnumerateContainers().Count();
            // Counts containers before the insertion. A page with 15 containers is accepted and
            // reaches 16, while a page with 16 is refused.
            if (allContainersCount >= 16)
            {
                return Failure("页面组件数量已达到上限。");
            }

            if (previewOnly)
            {
                return new WorkspaceCompositionResult(
                    true,
                    $"向“{page.Name}”添加业务组件。",
                    "{}");
            }

            // Snapshot of the untouched root, passed to RollbackCompositionMutation if the
            // mutation or the save fails.
            var oldRoot = DiyLayoutCloneHelper.CloneNode(page.Root);
            var component = DiyLayoutNode.CreateContainer(null, "面板");
            component.Tabs.Add(new DiyPanelTabEntry
            {
                ContentKind = DiyPanelContentKind.WebComponent,
                Title = "业务组件",
                WebComponentKey = request.ComponentKey,
                WebComponentPropsJson = request.PropsJson
            });
            // A page whose containers all have no tabs is replaced by the new component alone.
            // Otherwise the existing layout, cloned, becomes the left side of a horizontal split
            // and the component becomes the right side.
            var replacementRoot = page.Root.EnumerateContainers().All(node => node.Tabs.Count == 0)
                ? component
                : DiyLayoutNode.CreateSplitFromChildren(
                    DiyLayoutNode.SplitDirection.Horizontal,
                    DiyLayoutCloneHelper.CloneNode(page.Root),
                    component);
            var previousTabIndex = GetSelectedTabIndex();
            // Suppresses layout saves triggered by the mutation itself, so the single
            // TrySaveLayout call below decides between commit and rollback. The finally block
            // clears the flag on every path.
            _deferCompositionLayoutSave = true;
            try
            {
                // The page's current tab runtimes are released before the replacement root is
                // applied.
                ReleaseTabRuntime(page);
                replacementRoot.ApplyRuntimeLayoutScope(page.LayoutScopeHashCode);
                DiyTabTopologyCoordinator.ApplyReplacementRoot(
                    page,
                    new DiyLayoutMutationResult(true, replacementRoot),
                    ApplyPagePolicy);
                _tabControl.SelectedIndex = _tabs.IndexOf(page);
            }
            catch (Exception exception)
            {
                RollbackCompositionMutation(
                    false,
                    _tabs.Count,
                    page,
                    oldRoot,
                    page.Name,
                    page.BoundTemplateName,
                    page.BoundTemplateSource,
                    previousTabIndex);
                return Failure("业务组件添加失败：" + exception.Message);
            }
            finally
            {
                _deferCompositionLayoutSave = false;
            }

            // A save failure also rolls back, so the in-memory layout never stays ahead of the
            // persisted one.
            if (!TrySaveLayout(out var saveError))
            {
                RollbackCompositionMutation(
                    false,
                    _tabs.Count,
                    page,
                    oldRoot,
                    page.Name,
                    page.BoundTemplateName,
                    page.BoundTemplateSource,
                    previousTabIndex);
                return Failure(saveError);
            }

            return new WorkspaceCompositionResult(
                true,
                "业务组件已添加。",
                JsonHelper.SerializeObjectByModel(new
                {
                    ok = true,
                    message = "业务组件已添加。",
                    workspacePageId = page.WorkspacePageId,
                    resultHash = ComputeWorkbenchLayoutHash(page.Root)
                }),
                null);
        }

        /// <summary>
        /// Builds a two-row grid: the content host on top and a status bar below. An HTML tab at
        /// revision 0 has nothing generated yet and gets the pending view instead. The content
        /// kind, component key and props are captured when the control is built, so later edits to
        /// the tab need a new control.
        /// </summary>
        internal Control CreateCompositionContentControl(DiyPanelTabEntry tab, string displayProps = null)
        {
            if (_configuration.GetCompositionServices == null)
            {
                return CreateCompositionErrorContent("此工作区未接入离线内容服务。");
            }

            var services = Composition;
            if (tab.ContentKind == DiyPanelContentKind.Html && tab.ContentRevision == 0)
            {
                return CreateCompositionPendingContent(tab);
            }

            // The host starts with a loading text and swaps to a browser or an error text once
            // AttachAsync finishes.
            var host = new FxBorder { Child = CreateCompositionErrorContent("正在加载离线内容…") };
            IAsyncDisposable lifetime = null;
            var initialHash = tab.HtmlContentHash;
            var componentKey = tab.WebComponentKey;
            var componentProps = displayProps ?? tab.WebComponentPropsJson;
            var kind = tab.ContentKind;
            // Incremented by every attach and every detach. An attach whose number is no longer
            // current has been overtaken, and it disposes what it obtained.
            var attachVersion = 0;

            // Updates from the content service may arrive off the UI thread.
            void HtmlContentUpdated(string hash) => Dispatcher.UIThread.Post(() =>
                host.Child = CreateCompositionBrowser(string.IsNullOrWhiteSpace(tab.Title) ? "Web 组件" : tab.Title, hash));

            void ShowError(string message) => Dispatcher.UIThread.Post(() =>
                host.Child = CreateCompositionErrorContent("离线内容加载失败：" + message));

            async Task AttachAsync()
            {
                // Example: an attach takes version 1, the host detaches (the counter becomes 2),
                // and then the attach completes. Since 1 is not 2, the late lifetime is disposed
                // and the host is left untouched.
                var version = ++attachVersion;
                try
                {
                    Control content;
                    if (kind == DiyPanelContentKind.Html)
                    {
                        var attached = await services.AttachHtmlAsync(tab.AutomationBindingId);
                        if (version != attachVersion)
                        {
                            if (attached != null)
                            {
                                await attached.DisposeAsync();
                            }
                            return;
                        }
                        lifetime = attached;
                        if (lifetime == null)
                        {
                            // A null attachment is reported as a changed account session. The
                            // catch below shows this as a load failure.
                            throw new InvalidOperationException("账号会话已变化。");
                        }
                        content = CreateCompositionBrowser(
                            string.IsNullOrWhiteSpace(tab.Title) ? "同步 HTML" : tab.Title,
                            initialHash);
                    }
                    else if (kind == DiyPanelContentKind.WebComponent)
                    {
                        var html = BuildWebComponentHtml(componentKey, componentProps);
                        var attached = await services.AttachWebComponentAsync(
                            tab.Id.ToString("N"),
                            html,
                            HtmlContentUpdated,
                            ShowError);
                        if (version != attachVersion)
                        {
                            if (attached != null)
                            {
                                await attached.DisposeAsync();
                            }
                            return;
                        }
                        lifetime = attached;
                        if (lifetime == null)
                        {
                            throw new InvalidOperationException("账号会话已变化。");
                        }
                        // Web components are served under the hash the service reports after
                        // attaching, not the hash stored on the tab.
                        initialHash = services.LastAttachedHash;
                        // 开发者自定义组件同样从同一账号版本化缓存挂载，随后必须以沙盒身份进入 BrowserView。
                        content = CreateCompositionBrowser(
                            string.IsNullOrWhiteSpace(tab.Title) ? "Web 组件" : tab.Title,
                            initialHash);
                    }
                    else
                    {
                        content = CreateCompositionErrorContent("未知的自定义页面内容类型。");
                    }

                    if (ReferenceEquals(host.Child, content))
                    {
                        return;
                    }

                    host.Child = content;
                }
                catch (Exception exception)
                {
                    // Every failure, including an unregistered component thrown by
                    // BuildWebComponentHtml, ends up as error text in the host.
                    host.Child = CreateCompositionErrorContent("离线内容加载失败：" + exception.Message);
                }
            }

            // Each entry into the visual tree attaches again, so a tab that is hidden and shown
            // again reacquires its content.
            host.AttachedToVisualTree += (_, _) => _ = AttachAsync();
            host.DetachedFromVisualTree += (_, _) =>
            {
                attachVersion++;
                // The field is cleared before disposal starts, so a later detach cannot dispose
                // the same lifetime twice. The disposal itself is not awaited.
                var current = lifetime;
                lifetime = null;
                if (current != null)
                {
                    _ = current.DisposeAsync();
                }
            };

            var grid = new FxGrid
            {
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            Grid.SetRow(host, 0);
            grid.Children.Add(host);

            var status = CreateCompositionStatusBar(tab);
            Grid.SetRow(status, 1);
            grid.Children.Add(status);
            return grid;
        }

        /// <summary>
        /// Turns a catalogue component into HTML, or throws InvalidOperationException with the
        /// catalogue's message, or a default message when that is blank.
        /// </summary>
        private string BuildWebComponentHtml(string componentKey, string propsJson)
        {
            var error = string.Empty;
            if (_configuration.WebComponents?.TryBuild(
                    componentKey,
                    propsJson,
                    out var html,
                    out error) != true)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(error) ? "Web Component 未在客户端本地目录登记。" : error);
            }

            return html;
        }

        /// <summary>
        /// Opens the hosted content URL for a hash in a browser view that has no web bridge. Its
        /// command handler always fails with NotSupportedException, so offline content cannot run
        /// client commands.
        /// </summary>
        private Control CreateCompositionBrowser(string title, string contentHash)
        {
            var contentUrl = Composition.GetContentUrl(contentHash);
            return GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                contentUrl,
                title,
                CurrentUser.UserId,
                CurrentUser.UserId,
                0,
                0,
                0,
                0,
                GalvaRiaBrowserSurfaceStyle.FollowClientTheme,
                GalvaRiaDiscoverySkinMode.Auto,
                GalvaRiaWebBridgeMode.None,
                false,
                false,
                null,
                null,
                false,
                null,
                new GalvaRiaHostedWebApplication(
                    new Uri(contentUrl),
                    static (_, _, _, _) => Task.FromException<object>(
                        new NotSupportedException("离线内容没有客户端命令权限。")))));
        }

        /// <summary>
        /// Shows an indeterminate "generating" view and polls the runner sync every 500 ms while
        /// attached. Polling stops once the composition services are gone or the tab no longer
        /// belongs to any page. This view never replaces itself, and it only keeps the runner
        /// syncing.
        /// </summary>
        private Control CreateCompositionPendingContent(DiyPanelTabEntry tab)
        {
            var progress = new FxProgressBar
            {
                IsIndeterminate = true,
                Width = TemplateThumbnailMaxHeight
            };
            var text = new FxTextBlock { Text = "正在生成内容", TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            text.SetFontSizeKey(FontKeys.Normal);
            text.SetForegroundKey("Brush.TextSecondary");
            var content = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(TemplateThumbnailMinimumSize)
            };
            content.Children.Add(progress);
            content.Children.Add(text);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

            async void RefreshPendingState()
            {
                var current = tab;
                var services = Composition;
                // The tab is searched across all pages, template selectors included, using
                // Contains on each container's tab list.
                if (services == null || !_tabs.SelectMany(page => page.Root.EnumerateContainers())
                        .Any(container => container.Tabs.Contains(current)))
                {
                    timer.Stop();
                    return;
                }
                try
                {
                    // A failed sync is swallowed so that one exception does not end polling, and
                    // the next tick tries again.
                    await services.SyncRunnerAsync();
                }
                catch (Exception)
                {
                    // The next tick tries the sync again.
                }
                // 结果由永久 worker 异步应用；同步返回后继续等待新的运行时版本或失败状态，直到卡片被关闭或绑定消失。
            }

            timer.Tick += (_, _) => RefreshPendingState();
            content.AttachedToVisualTree += (_, _) =>
            {
                timer.Start();
                // 页面/标签刚挂载就触发一次，避免首次事件后要等 500ms 才出现 busy 或失败。
                RefreshPendingState();
            };
            content.DetachedFromVisualTree += (_, _) => timer.Stop();
            // One immediate check at construction time, so an orphaned tab or missing services are
            // noticed before the control is ever shown.
            RefreshPendingState();
            return content;
        }

        /// <summary>
        /// Used for the loading placeholder as well as for real errors, so its text is not always
        /// an error.
        /// </summary>
        private static Control CreateCompositionErrorContent(string message)
        {
            var text = new FxTextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(TemplateThumbnailMinimumSize)
            };
            text.SetFontSizeKey(FontKeys.Normal);
            text.SetForegroundKey("Brush.TextSecondary");
            return text;
        }

        /// <summary>
        /// 是否为自定义页面（用户可交互的可变页面）
        /// </summary>
        public bool IsCustomPage => _isDiyPage;

        public event EventHandler ResetCapabilityChanged;
        public event Action<Security> SecuritySelectionChanged;

        /// <summary>模板页完成创建当前页可见标签后的系统动作，仅供装配层清理导入进度通知。</summary>
        public event EventHandler BlankTemplateApplied;
    }
}
