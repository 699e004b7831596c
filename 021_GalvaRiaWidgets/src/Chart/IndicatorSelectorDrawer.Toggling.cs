/*
 * Handles how the indicator selector reacts to taps and draws its rows. A row tap enters
 * ToggleIndicator, which takes one of four paths. It may switch off the active members of a
 * related group, or block an unselectable item with a prompt and a diagnostic that is logged once.
 * It may enforce the separate main and non-main active limits, or load a cloud-synced model
 * asynchronously before turning it on. Every on or off request leaves through the IndicatorToggled
 * event. Attaching to the visual tree subscribes to the catalog service and loads its snapshot;
 * detaching unsubscribes and cancels any queued refresh through a version counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Model;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
#pragma warning disable CS1591
namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer : Grid{private static void UpdateIndicatorCheckboxHost(Border host,bool isChecked,bool isEnabled){host.Child=CreateIndicatorCheckboxVisual(isChecked,isEnabled);}
/// <summary>
/// A checked box is a filled rounded square holding the check icon, brand blue when enabled and
/// tertiary surface when disabled. An unchecked box is only a 1-pixel outlined square inside a
/// Grid, and its border brush also switches on isEnabled.
/// </summary>
private static Control CreateIndicatorCheckboxVisual(bool isChecked,bool isEnabled
){
if(isChecked)return new FxBorder{Child=new GalvaRiaIcon(FigmaIconKeys.CommonChecked24,isEnabled?"Brush.TextActive":"Brush.IconDisable",isEnabled?"Brush.TextActive":"Brush.IconDisable"
){Width=IndicatorCheckboxGlyphSize,Height=IndicatorCheckboxGlyphSize,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,
IsHitTestVisible=false},
CornerRadius=new CornerRadius(2),}.WithBackgroundKey(isEnabled?"Brush.BrandBlue1":"Brush.SurfaceTertiary");
var stroke=new FxBorder{Width=IndicatorCheckboxStrokeSize,Height=IndicatorCheckboxStrokeSize,HorizontalAlignment=HorizontalAlignment.Center,
VerticalAlignment=VerticalAlignment.Center,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(2),}
.WithBackgroundKey("Brush.Transparent").WithBorderBrushKey(isEnabled?"Brush.Border12":"Brush.IconDisable");
return new Grid{Children={stroke}};}
/// <summary>
/// Hover wins over selection: a hovered row gets the hover surface, otherwise a selected row gets
/// the button-base surface, otherwise quaternary. Buttons stay in the layout but become fully
/// transparent and not hit-testable, so hidden buttons cannot be clicked. actionHost may be null;
/// actionButtons may not.
/// </summary>
internal static void ApplyItemHoverVisuals(FxBorder row,Control actionHost,IReadOnlyList<FxButton> actionButtons,bool isHovered,bool isSelected=false){
row.WithBackgroundKey(isHovered?"Brush.SurfaceHover":isSelected?"Brush.SurfaceButtonBase":"Brush.SurfaceQuaternary");
if(actionHost!=null){actionHost.IsVisible=isHovered;}
foreach(var button in actionButtons){button.Opacity=isHovered?1:0;button.IsHitTestVisible=isHovered;}}
/// <summary>
/// Builds a fixed 20x20 icon button. A disabled action always gets the arrow cursor and the
/// disabled icon brush, whatever IconFillColorKey holds. An enabled action with a null key falls
/// back to the secondary icon brush.
/// </summary>
private FxButton CreateActionButton(IndicatorSelectorDrawer.IndicatorItemActionState action,Action onClick){
var button=new FxButton{Variant=GalvaRiaButtonVariant.Icon,IconKey=action.IconKey,IconSize=ActionIconSize,IsIconHighlightEnabled=false};
button.Width=20;
button.Height=20;
button.MinWidth=20;
button.MinHeight=20;
button.Padding=new Thickness(2);
button.BorderThickness=new Thickness(0);
button.Cursor=new Cursor(action.IsEnabled?StandardCursorType.Hand:StandardCursorType.Arrow);
button.IconFillColorKey=action.IsEnabled?action.IconFillColorKey??"Brush.IconSecondary":"Brush.IconDisable";
button.IsEnabled=action.IsEnabled;
button.HorizontalContentAlignment=HorizontalAlignment.Center;
button.VerticalContentAlignment=VerticalAlignment.Center;
button.Focusable=false;
ConfigureItemActionButton(button);
SetIndicatorToolTip(button,action.Tooltip);
// Press and click are both marked handled, so the routed events stop before reaching the row. Both
// also call SuppressItemTapForCurrentGesture; on click this happens before onClick runs.
button.PointerPressed+=(_,e)=>{e.Handled=true;SuppressItemTapForCurrentGesture();};
button.Click+=(_,e)=>{e.Handled=true;SuppressItemTapForCurrentGesture();onClick();};
return button;}
private static FxBorder BuildIndicatorActionDivider()
{
return new FxBorder{Width=IndicatorActionDividerWidth,Height=IndicatorActionDividerHeight,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false}
.WithBackgroundKey("Brush.Divider08");}

/// <summary>
/// Blank text removes the tooltip, closing it first if it is open. An existing FxToolTip whose
/// content is an FxTextBlock is reused by changing only its text. Otherwise a new non-wrapping
/// tooltip is attached below the owner with the configured show delay.
/// </summary>
internal static void SetIndicatorToolTip(Control owner,string text){
if(string.IsNullOrWhiteSpace(text)){if(ToolTip.GetTip(owner)is not null){if(ToolTip.GetIsOpen(owner)){ToolTip.SetIsOpen(owner,false);}ToolTip.SetTip(owner,null);}return;}
if(ToolTip.GetTip(owner)is FxToolTip existingToolTip&&existingToolTip.Content is FxTextBlock existingText){existingText.Text=text;return;}
var toolTip=new FxToolTip{Content=new FxTextBlock{Text=text,TextWrapping=TextWrapping.NoWrap,TextTrimming=TextTrimming.None}};
if(toolTip.Content is FxTextBlock tooltipText){tooltipText.WithForegroundKey("Brush.TextPrimary");tooltipText.WithFontSizeKey(FontKeys.Normal);}
ToolTip.SetTip(owner,toolTip);ToolTip.SetPlacement(owner,PlacementMode.Bottom);ToolTip.SetShowDelay(owner,IndicatorToolTipShowDelayMilliseconds);}
/// <summary>
/// Brushes are bound as dynamic resources, so they re-resolve when the theme's resources change.
/// Borders stay transparent in every state; only the background reacts to hover and press.
/// </summary>
private static void ConfigureItemActionButton(FxButton button){
button.CornerRadius=new CornerRadius(ComponentMetricKeys.RadiusSm.EvaluateMetricExpression());
button.Bind(FxButton.NormalBackgroundProperty,new DynamicResourceExtension("Brush.Transparent"));
button.Bind(FxButton.HoverBackgroundProperty,new DynamicResourceExtension("Brush.Interactive.HoverSurface"));
button.Bind(FxButton.PressedBackgroundProperty,new DynamicResourceExtension("Brush.Interactive.PressedSurface"));
button.Bind(FxButton.NormalBorderBrushProperty,new DynamicResourceExtension("Brush.Transparent"));
button.Bind(FxButton.HoverBorderBrushProperty,new DynamicResourceExtension("Brush.Transparent"));
button.Bind(FxButton.PressedBorderBrushProperty,new DynamicResourceExtension("Brush.Transparent"));}
/// <summary>
/// Does nothing for an id with no registered row visual. An active indicator gets a checked box and
/// medium-weight name, and a non-selectable row shows the disabled checkbox look. The selected
/// background applies only in editor picker mode to active rows; hover uses an ordinal comparison
/// with _hoveredIndicatorId.
/// </summary>
private void UpdateIndicatorItemVisual(string indicatorId){
if(!_itemVisualsByIndicatorId.TryGetValue(indicatorId,out var visual))
{
return;
}
var active=IsIndicatorActive(indicatorId);
UpdateIndicatorCheckboxHost(visual.CheckboxHost,active,visual.IsSelectable);
visual.NameText.FontWeight=active?FontWeight.Medium:FontWeight.Normal;
ApplyItemHoverVisuals(visual.Row,visual.ActionHost,visual.ActionButtons,
string.Equals(_hoveredIndicatorId,indicatorId,StringComparison.Ordinal),IsEditorPickerMode&&active);}
private void ToggleIndicator(IndicatorSelectorItemState item){
var relatedIndicatorIds=GetRelatedIndicatorIds(item.IndicatorId);
var activeRelatedIndicatorIds=relatedIndicatorIds.Where(_activeIndicatorIds.Contains).ToArray();
// When the id belongs to a group of more than one and any member is active, the tap only switches
// off every active member. For example, in group {A,B,C} with B active, tapping A raises (B,false)
// and never turns A on. Single-id groups fall through to the normal toggle.
if(relatedIndicatorIds.Count>1&&activeRelatedIndicatorIds.Length>0){
foreach(var relatedIndicatorId in activeRelatedIndicatorIds)
{
IndicatorToggled?.Invoke(relatedIndicatorId,false);
}
return;
}
if(!item.IsSelectable)
{
if(item.IsDraft){
ShowIndicatorDraftPrompt();
}else{var runtimeModel=IndicatorConfig.GetIndicatorById(item.IndicatorId);
_catalogItemsById.TryGetValue(item.IndicatorId,out var catalogItem);
// Takes the runtime model's language, then the catalog item's, then empty; the fallback happens
// only on null.
var sourceLang=runtimeModel?.SourceCodeLang??catalogItem?.SourceCodeLanguage??string.Empty;
// A blank or "MYLANGUAGE" language (case-insensitive) defers to the runtime model's own failure
// reason. Without a model, it uses "catalog-model-unsupported" for Unsupported items and
// "catalog-item-unavailable" otherwise. Any other language is reported as
// "source-language-unsupported".
var failureReason=string.IsNullOrWhiteSpace(sourceLang)||string.Equals(sourceLang,"MYLANGUAGE",StringComparison.OrdinalIgnoreCase)
?runtimeModel?.GetChartRuntimeSupportFailureReason()??(item.ModelState==IndicatorCatalogModelState.Unsupported?"catalog-model-unsupported":"catalog-item-unavailable")
:"source-language-unsupported";
var diagnosticKey=string.Join("|",item.IndicatorId,item.ModelState,failureReason);
// The key joins id, state and reason, and Add returning true gates the warning. Repeated taps on
// the same blocked item therefore log only once per distinct combination.
if(_loggedSelectorDiagnosticKeys.Add(diagnosticKey)){
LogHelper.Quote.LogWarn("[IndicatorRuntimeDiagnostic] stage=selector-blocked, indicator="+
SanitizeDiagnosticValue(item.IndicatorId)+", name="+SanitizeDiagnosticValue(item.DisplayName)+", "+
$"state={item.ModelState}, reason={failureReason}, cloudSynced={item.IsCloudSynced}, "+
"runtimeReady="+(runtimeModel?.IsRuntimeReady.ToString()??"unknown")+
", sourceLanguage="+SanitizeDiagnosticValue(sourceLang)+", sourceCodeEncrypted="+
(runtimeModel?.SourceCodeEncrypt.ToString()??"unknown")+", sourceCodeLength="+
(runtimeModel?.SourceCode.Length.ToString()??"unknown")+", hasFormulaSource="+
(runtimeModel?.HasFormulaSourceForDiagnostics.ToString()??"unknown")+", canResolveSource="+
(runtimeModel==null?"unknown":IndicatorSourceCodeResolver.CanResolveForExecution(runtimeModel).ToString())+", "+$"profile={_chartProfileKind}, source={ResolveCatalogSource(catalogItem)}");}
// Unsupported items are logged but get no prompt; every other blocked state shows the unavailable
// dialog.
if(item.ModelState!=IndicatorCatalogModelState.Unsupported){
ShowIndicatorUnavailablePrompt(item);
}
}
return;}
var turnOn=!_activeIndicatorIds.Contains(item.IndicatorId);
// The limit is checked only when turning on; turning off is always allowed.
if(turnOn&&!CanActivateMore(item.IsMain)){ShowStatus(IndicatorScalablePanel.BuildLimitExceededMessage(item.IsMain),GalvaRiaOverlayTone.Warning);return;}
// Cloud-synced items whose model is not ready for this profile take the async path. Its task is
// not awaited, so this method returns at once and the event is raised later, if at all.
if(turnOn&&item.IsCloudSynced&&!IsProfileRuntimeReady(IndicatorConfig.GetIndicatorById(item.IndicatorId))){EnsureAndToggleCloudIndicatorAsync(item);return;}
IndicatorToggled?.Invoke(item.IndicatorId,turnOn);}
/// <summary>
/// A null model is never ready. Readiness also requires the id to be in the available set for the
/// profile and to use a built-in definition.
/// </summary>
private bool IsProfileRuntimeReady(IndicatorModel model)=>model is not null&&model.IsRuntimeReady&&_availableIndicatorIdSet.Contains(model.IndicatorId)&&IndicatorConfig.UsesBuiltInDefinition(model.IndicatorId);

private static string SanitizeDiagnosticValue(string value)
{
return IndicatorDiagnosticText.SanitizeDiagnosticValue(value);
}

private async Task EnsureAndToggleCloudIndicatorAsync(IndicatorSelectorItemState item){
// Add failing means a load for this id is already in flight, so repeated taps are ignored. The
// finally block frees the id again on every exit.
if(!_pendingCloudIndicatorIds.Add(item.IndicatorId)){return;}
try{
if(_catalogService is null){ShowStatus(WorkspaceUnavailableMessage,GalvaRiaOverlayTone.Warning);return;}
// ConfigureAwait(true) resumes on the captured context, so the prompts and the state changes below
// run where they started.
if(!await _catalogService.EnsureIndicatorModelAsync(item.IndicatorId).ConfigureAwait(true)){
if(IsKnownUnsupportedIndicator(item.IndicatorId)){ShowIndicatorUnavailablePrompt(item,true);}
else { GalvaRiaGlobalPromptService.ShowWarning("指标加载失败",CloudIndicatorLoadFailedMessage,anchorWindow:TopLevel.GetTopLevel(this)as Window); }
RequestRefreshSections();return;}
// State may have changed during the load, so the related-group and limit checks are repeated. If
// any related indicator became active meanwhile, the item is not turned on.
if(GetRelatedIndicatorIds(item.IndicatorId).Any(_activeIndicatorIds.Contains))
{
return;
}
if(!CanActivateMore(item.IsMain)){ShowStatus(IndicatorScalablePanel.BuildLimitExceededMessage(item.IsMain),GalvaRiaOverlayTone.Warning);return;}
IndicatorToggled?.Invoke(item.IndicatorId,true);}
catch(Exception ex){LogHelper.Quote.LogWarn("[IndicatorSelectorDrawer] 勾选云端指标失败: indicator="+item.IndicatorId+", error="+ex.Message);ShowStatus(CloudIndicatorLoadFailedMessage,GalvaRiaOverlayTone.Warning);RequestRefreshSections();}finally{_pendingCloudIndicatorIds.Remove(item.IndicatorId);}}
private void ShowIndicatorUnavailablePrompt(IndicatorSelectorItemState item,bool clientUnsupported=false)
{
// The message wraps the display name in quotation marks, followed by a colon and the reason text.
var reason=GetIndicatorUnavailableReason(item,clientUnsupported);
var message="“"+item.DisplayName+"”："+reason;
GalvaRiaGlobalPromptService.ShowWarning("指标不可用",message,anchorWindow:TopLevel.GetTopLevel(this)as Window);
}

private string GetIndicatorUnavailableReason(IndicatorSelectorItemState item,bool clientUnsupported=false)
{_catalogItemsById.TryGetValue(item.IndicatorId,out var catalogItem);
var runtimeModel=IndicatorConfig.GetIndicatorById(item.IndicatorId);
var sourceLang=runtimeModel?.SourceCodeLang;
// Unlike the toggle path, a whitespace-only runtime language also falls back to the catalog
// item's.
if(string.IsNullOrWhiteSpace(sourceLang))sourceLang=catalogItem?.SourceCodeLanguage;
// runtimeReason can be null when there is no runtime model and the language is blank or
// "MYLANGUAGE"; the reason builder then takes its default arm.
var runtimeReason=string.IsNullOrWhiteSpace(sourceLang)||string.Equals(sourceLang,"MYLANGUAGE",StringComparison.OrdinalIgnoreCase)
?runtimeModel?.GetChartRuntimeSupportFailureReason()
:"source-language-unsupported";
// clientUnsupported forces the Unsupported state; otherwise the catalog item's current state takes
// precedence over the state captured in item.
return BuildIndicatorUnavailableReason(item.IsDraft,clientUnsupported?IndicatorCatalogModelState.Unsupported:catalogItem?.ModelState??item.ModelState,
IndicatorConfig.UsesBuiltInDefinition(item.IndicatorId),
_availableIndicatorIdSet.Contains(item.IndicatorId),runtimeReason);}

/// <summary>
/// Checks run in a fixed precedence: draft, then built-in definitions, then unsupported language,
/// Loading, Failed and finally the runtime reason. For example, a non-draft, non-built-in item in
/// Unsupported state with "runtime-model-not-ready" fails the guard. It falls to the default arm
/// and gets the missing-runtime-capability message.
/// </summary>
internal static string BuildIndicatorUnavailableReason(bool isDraft,IndicatorCatalogModelState modelState,bool usesBuiltInDefinition,bool isProfileSupported,string runtimeReason)
{
if(isDraft)return IndicatorDraftUnavailableMessage;
if(usesBuiltInDefinition){return isProfileSupported?IndicatorCatalogItemUnavailableMessage:"该指标不适用于当前品种或图表类型";}
if(runtimeReason=="source-language-unsupported")return "当前客户端不支持该指标使用的编程语言";
if(modelState==IndicatorCatalogModelState.Loading)return "指标正在加载，请稍后重试";
if(modelState==IndicatorCatalogModelState.Failed)return "指标加载失败，请重试";
return runtimeReason switch
{
"encrypted-source-unavailable"=>"无法解析该指标的加密源码",
"formula-source-missing-or-placeholder"=>"该指标缺少可执行的公式源码",
"runtime-model-not-ready" when modelState!=IndicatorCatalogModelState.Unsupported=>"指标内容尚未加载完成，请稍后重试",
_=>modelState==IndicatorCatalogModelState.Unsupported?"当前客户端尚未具备该指标所需的运行能力":IndicatorCatalogItemUnavailableMessage,};
}

private void ShowIndicatorDraftPrompt(){GalvaRiaGlobalPromptService.ShowWarning("指标不可用",IndicatorDraftUnavailableMessage,anchorWindow:TopLevel.GetTopLevel(this)as Window);}
private bool IsKnownUnsupportedIndicator(string indicatorId)
{
// Unsupported means the catalog says so, or the runtime model is ready yet not chart-supported. A
// model that is still not ready never counts as known unsupported.
if(_catalogItemsById.TryGetValue(indicatorId,out var catalogItem)&&catalogItem.ModelState==IndicatorCatalogModelState.Unsupported)return true;
var runtimeModel=IndicatorConfig.GetIndicatorById(indicatorId);
return runtimeModel is not null&&runtimeModel.IsRuntimeReady&&!runtimeModel.IsChartRuntimeSupported;
}
/// <summary>
/// Counts only active ids of the same kind. With a main limit of 3 and three main indicators
/// active, no further main indicator can be added, while non-main ones still can.
/// </summary>
private bool CanActivateMore(bool isMain)=>_activeIndicatorIds.Count(id=>IndicatorConfig.IsMainIndicator(id)==isMain)<IndicatorScalablePanel.GetMaxActiveCount(isMain);
private void ShowStatus(string message,GalvaRiaOverlayTone tone)=>GalvaRiaGlobalPromptService.Show(message,tone,anchorWindow:TopLevel.GetTopLevel(this)as Window);
/// <summary>
/// The attached flag is set first because AttachCatalogService returns early when it is unset.
/// Remote refresh starts only outside editor picker mode. A null snapshot is still loaded outside
/// picker mode, which clears the lookups. Persisted active ids are merged afterwards so the merge
/// sees the new catalog items.
/// </summary>
private void OnAttachedToVisualTree(object? sender,VisualTreeAttachmentEventArgs e){_isAttachedToVisualTree=true;AttachSectionsViewportHandlers();AttachCatalogService(!IsEditorPickerMode);var snapshot=_catalogService?.GetSnapshot();if(snapshot is not null||!IsEditorPickerMode){LoadCatalogSnapshot(snapshot);}ApplyPersistedLibraryActiveIndicatorIds();RequestRefreshSections();}
/// <summary>
/// If the same service is already subscribed, only a refresh is scheduled. Otherwise the old
/// subscription is removed before the new one is added, so Changed is never handled twice. A null
/// service leaves the drawer detached.
/// </summary>
private void OnDetachedFromVisualTree(object? sender,VisualTreeAttachmentEventArgs e){_isAttachedToVisualTree=false;DetachSectionsViewportHandlers();DetachCatalogService();}private void AttachCatalogService(bool startRemoteRefresh=false){if(!_isAttachedToVisualTree)return;var service=ServiceLocator.TryGetService<IIndicatorCatalogService>();if(ReferenceEquals(_catalogService,service)&&_isCatalogSubscribed){ScheduleCatalogRefresh(service,startRemoteRefresh);return;}DetachCatalogService();if(service is null)return;_catalogService=service;_catalogService.Changed+=OnCatalogChanged;_isCatalogSubscribed=true;ScheduleCatalogRefresh(service,startRemoteRefresh);}
/// <summary>
/// The flag keeps at most one refresh post queued. The captured version lets DetachCatalogService
/// turn a queued post into a no-op. The post also gives up if the drawer is detached or the service
/// was swapped, and the RefreshAsync task is discarded.
/// </summary>
private void ScheduleCatalogRefresh(IIndicatorCatalogService catalogService,bool startRemoteRefresh){if(!startRemoteRefresh||catalogService is null||_catalogRefreshScheduled)return;_catalogRefreshScheduled=true;var scheduleVersion=++_catalogRefreshScheduleVersion;Dispatcher.UIThread.Post(()=>{if(scheduleVersion!=_catalogRefreshScheduleVersion){return;}_catalogRefreshScheduled=false;if(!_isAttachedToVisualTree||!ReferenceEquals(_catalogService,catalogService)){return;}_=catalogService.RefreshAsync(reason:"indicator-library-open");},DispatcherPriority.Background);}
/// <summary>
/// Bumping the version cancels any queued refresh post. ApplyPersistedLibraryActiveIndicatorIds
/// returns false for an empty persisted list, and otherwise reports whether the active id count
/// changed.
/// </summary>
private void DetachCatalogService(){if(_catalogService is not null&&_isCatalogSubscribed){_catalogService.Changed-=OnCatalogChanged;}_catalogRefreshScheduleVersion++;_catalogRefreshScheduled=false;_catalogService=null;_isCatalogSubscribed=false;}private bool ApplyPersistedLibraryActiveIndicatorIds(){if(_persistedActiveIndicatorIdsForLibrary.Count==0)return false;var previousCount=_activeIndicatorIds.Count;foreach(var indicatorId in MergeLibraryActiveIndicatorIds(_chartProfileKind,_activeIndicatorIds,_persistedActiveIndicatorIdsForLibrary,_catalogItemsById.Values)){_activeIndicatorIds.Add(indicatorId);}return previousCount!=_activeIndicatorIds.Count;}
private bool LoadCatalogSnapshot(IndicatorCatalogSnapshot? snapshot)
{
// hasInitialSnapshot is true whenever the content differs from the stored snapshot. The new
// reference is stored even when equal, and equal content leaves every lookup untouched.
var hasInitialSnapshot=!CatalogSnapshotContentEquals(_catalogSnapshot,snapshot);_catalogSnapshot=snapshot;
if(!hasInitialSnapshot){return false;}
_catalogItemsById.Clear();_systemCatalogGroups=IndicatorSystemCatalogProjection.BuildGroups(snapshot?.Items??Array.Empty<IndicatorCatalogItem>());
_shortcutIndicatorIds.Clear();_shortcutIndicatorIdSet.Clear();
// A null snapshot returns true with the lookups cleared and an empty group list.
if(snapshot is null){return hasInitialSnapshot;}
foreach(var item in snapshot.Items)
{
_catalogItemsById[item.IndicatorId]=item;
}
foreach(var indicatorId in snapshot.ShortcutIndicatorIds)
{
// Blank ids are skipped, and a duplicate keeps only its first position in the ordered shortcut
// list.
if(!string.IsNullOrWhiteSpace(indicatorId)&&_shortcutIndicatorIdSet.Add(indicatorId))
{
_shortcutIndicatorIds.Add(indicatorId);
}
}
return hasInitialSnapshot;
}
/// <summary>
/// Two nulls are equal by reference, and null against non-null is unequal. Items use default
/// element equality, while shortcut ids must match ordinally and in the same order.
/// </summary>
private static bool CatalogSnapshotContentEquals(IndicatorCatalogSnapshot? previous,IndicatorCatalogSnapshot? current)
=>ReferenceEquals(previous,current)||
previous is not null&&current is not null&&previous.Items.SequenceEqual(current.Items)&&
previous.ShortcutIndicatorIds.SequenceEqual(current.ShortcutIndicatorIds,StringComparer.Ordinal)&&
CustomIndicatorGroupLayoutsEqual(previous.CustomIndicatorGroups,current.CustomIndicatorGroups);
}
