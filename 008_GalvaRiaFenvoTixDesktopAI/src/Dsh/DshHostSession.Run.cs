/*
 * Runs one host session over a framed connection. It registers the request and subscription
 * handlers, starts the heartbeat, the request reader and the notification and capability pumps,
 * and hooks the chat and warning-analysis sources so they push notify messages. The session ends
 * when the first of those tasks finishes or a request failure is recorded. Teardown then runs in a
 * fixed order: stop subscriptions and feeds, possibly announce a capability change, cancel,
 * complete the channels, dispose the connection, then await the pending requests and worker pumps.
 * Any failure from the main wait is rethrown only after all cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Logging;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;
internal sealed partial class DshHostSession
{
public async Task RunAsync(DshFramedConnection connection, CancellationToken cancellationToken) 
{ 
	using IDisposable? sourceSubscription = _sources.ChartPeriod as IDisposable; 
	using DshFramedConnection framedConnection = connection; 
	// The linked source lets teardown cancel every session task without cancelling the caller's
	// token.
	using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); 
	var sessionToken = cancellation.Token; 
	// These start as completed tasks so the final WhenAll still works if startup throws before
	// they are assigned.
	Task heartbeat = Task.CompletedTask; 
	Task reader = Task.CompletedTask; 
	Task notificationPump = Task.CompletedTask; 
	Task capabilityPump = Task.CompletedTask; 
	Exception? failure = null; 
	List<IDshHostRequestApi> requests = 
	[ 
		new RequestHandler("GetCookie", () => true, GetCookieAsync, "host_api_not_supported") 
		, new RequestHandler("HttpGetAsync", () => true, HttpGetAsync, "host_api_not_supported") 
		, new RequestHandler("HttpPostAsync", () => true, HttpPostAsync, "host_api_not_supported") 
		, new RequestHandler("SearchSecuritiesAsync", () => true, SearchSecuritiesAsync, "host_api_not_supported") 
		, new RequestHandler("RequestRealtimeDataAsync", () => true, RequestRealtimeAsync 
		, _realtimeFeed == null ? "host_api_not_supported" : RealtimeOfflineError) 
		, new RequestHandler("Dsh.Host.NavigateSecurity", () => true, NavigateSecurityAsync, "host_api_not_supported") 
		, new RequestHandler("Dsh.Host.OpenSecurityPage", () => true, OpenSecurityPageAsync 
		, "host_api_not_supported") 
		, new RequestHandler("Dsh.Host.UpdateSecurityPageSource", () => true, UpdateSecurityPageSourceAsync 
		, "host_api_not_supported") 
	]; 
	// Additional handlers come after the built-in ones, and the combined list is copied into
	// _requests.
	requests.AddRange(_additionalRequests); 
	_requests = [.. requests]; 
	 
	_subscriptions = 
	[ 
		new("SubscribeRealtime", () => true, SubscribeRealtimeAsync) 
		, new("SubscribeIntradayTrend", () => true, SubscribeTrendAsync) 
		, new("SubscribeTrend", () => true, SubscribeTrendAsync) 
		, new("SubscribeDrawLine", () => true, SubscribeDrawLineAsync) 
	]; 
	InitializeSources(); 
	// Registration is closed after every handler is in place and before any task starts.
	_registrationClosed = true; 
	_lastCapabilitiesSnapshot = GetCapabilitySnapshot(); 
	// Whether the identity is current is captured now, so teardown can detect a change made during
	// the session.
	bool identityCurrent = IsIdentityCurrent(); 
	try 
	{ 
		// The shared counter gives each session's scope its own name, for example
		// DshHostSession#1, then #2.
		_realtimeScope = _realtimeFeed?.CreateScope($"DshHostSession#{Interlocked.Increment(ref _realtimeOwnerSequence)}"); 
		if (_realtimeFeed != null) 
		{ 
			// This is detached again during teardown so that later feed changes do not reach this
			// session.
			_realtimeFeed.OnlineChanged += SignalCapabilitiesChanged; 
		} 
		heartbeat = HeartbeatAsync(framedConnection, sessionToken); 
		notificationPump = PumpNotificationsAsync(sessionToken); 
		reader = ReadRequestsAsync(framedConnection, sessionToken); 
		capabilityPump = PumpCapabilitiesChangedAsync(framedConnection, sessionToken); 
		StartFavoriteOpenNotifications(framedConnection, sessionToken); 
		_sources.LocalChat?.Attach((result, ct) 
		=> DshTransport.SendAsync( 
		framedConnection 
		, new DshRequest 
		{ 
			Kind = "notify" 
			, Method = "SecurityCenter.LocalChat" 
			, Parameters = result 
		} 
		, ct) 
		, sessionToken); 
		 
		_sources.CloudWarnAnalysis?.Attach( 
		async (result, ct) => 
		{ 
			await DshTransport.SendAsync( 
			framedConnection 
			, new DshRequest 
			{ 
				Kind = "notify" 
				, Method = "SecurityCenter.CloudWarnAnalysis" 
				, Parameters = result 
			} 
			, ct).ConfigureAwait(false); 
		} 
		, sessionToken); 
		// WhenAny yields the first finished task, and awaiting that task rethrows its exception
		// into failure. A normal finish also ends the session.
		await (await Task.WhenAny(heartbeat, reader, capabilityPump, notificationPump 
		, _requestFailure.Task).ConfigureAwait(false)).ConfigureAwait(false); 
		 
	} 
	catch (Exception exception) 
	{ 
		failure = exception; 
	} 
	// Exchange clears each field so its subscription is disposed at most once.
	Interlocked.Exchange(ref _watchlistContentSubscription, null)?.Dispose(); 
	Interlocked.Exchange(ref _watchlistReadSubscription, null)?.Dispose(); 
	ReleaseWatchlistSubscriptions(); 
	if (_realtimeFeed != null) 
	{ 
		_realtimeFeed.OnlineChanged -= SignalCapabilitiesChanged; 
	} 
	StopAllRealtime(); 
	StopAllPushTopics(); 
	StopAllDrawLines(); 
	// The notice is sent only when the identity was current at the start and no longer is.
	// Delivery is capped at 250 ms, and transport errors are ignored.
	if (identityCurrent && !IsIdentityCurrent()) 
	{ 
		using CancellationTokenSource identityDelivery = new(TimeSpan.FromMilliseconds(250)); 
		try 
		{ 
			await SendAsync(framedConnection, new DshRequest 
			{ 
				Kind = "notify" 
				, Method = "Dsh.Host.CapabilitiesChanged" 
				, Parameters = new { } 
			}, identityDelivery.Token).ConfigureAwait(false); 
			 
		} 
		catch (Exception exception) when ( 
		exception is IOException or ObjectDisposedException or OperationCanceledException) 
		{ 
		} 
	} 
	// Cancelling first, then completing the channels and disposing the connection, lets every pump
	// exit. Their exceptions are then ignored because cancellation has been requested.
	await cancellation.CancelAsync().ConfigureAwait(false); 
	_capabilityChanges.Writer.TryComplete(); 
	_notifications.Writer.TryComplete(); 
	framedConnection.Dispose(); 
	try 
	{ 
		await Task.WhenAll(heartbeat, reader, capabilityPump, notificationPump) 
		.ConfigureAwait(false); 
	} 
	catch (Exception) when (cancellation.IsCancellationRequested) 
	{ 
	} 
	try 
	{ 
		Exception? settlementFailure = null; 
		try 
		{ 
			// A pending-request failure is held until the realtime workers drain, and the scope is
			// disposed in every case.
			await _pendingRequests.ConfigureAwait(false); 
		} 
		catch (Exception exception) 
		{ 
			settlementFailure = exception; 
		} 
		Task[] realtimeWorkers; 
		lock (_realtimeGate) 
		{ 
			// The pump list is copied under the lock and awaited outside it.
			realtimeWorkers = [.. _realtimePumps]; 
		} 
		await Task.WhenAll(realtimeWorkers).ConfigureAwait(false); 
		if (settlementFailure is not null) 
		{ 
			ExceptionDispatchInfo.Capture(settlementFailure).Throw(); 
		} 
	} 
	finally 
	{ 
		DisposeRealtimeScope(); 
	} 
	await Task.WhenAll(_pushPumps).ConfigureAwait(false); 
	Task[] drawWorkers; 
	using (_drawGate.EnterScope()) 
	{ 
		drawWorkers = [.. _drawPumps]; 
	} 
	await Task.WhenAll(drawWorkers).ConfigureAwait(false); 
	// Leftover queued notifications are discarded.
	while (_notifications.Reader.TryRead(out _)) { } 
	_capabilitiesGate.Dispose(); 
	if (_requestFailure.Task.IsFaulted) 
	{ 
		// Reading Exception marks the fault as observed.
		_ = _requestFailure.Task.Exception; 
	} 
	if (failure is not null) 
	{ 
		// The first session failure is rethrown with its original stack trace.
		ExceptionDispatchInfo.Capture(failure).Throw(); 
	}
}
}
