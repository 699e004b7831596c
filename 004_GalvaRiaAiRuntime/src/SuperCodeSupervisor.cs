/*
 * Supervises one external SuperCode child process for an account. StartAsync takes an exclusive
 * lease file, terminates any group left behind by an earlier owner record, validates the launch
 * contract, and then launches and waits until stdout yields a ready URL. A JSON owner record (pid,
 * group, start time) is written atomically next to the lease, so a later run can identify that
 * group before signaling it. After a successful start, a background monitor polls the child, tears
 * down its group when it exits and relaunches up to the restart limit. All state changes run under
 * one semaphore, and a generation counter makes drains and monitors of older launches stop acting;
 * StopAsync and DisposeAsync signal the group with escalation, reap the leader and release the
 * lease.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace GalvaRia.Ai.Runtime;

public sealed class SuperCodeSupervisor : IAsyncDisposable
{
	/// <summary>
	/// Largest gap, in the units the identity start times use, between a recorded and a live start
	/// time for them to count as the same process; for example 5,000,000 and 5,000,800 differ by
	/// 800 and match, while 5,000,000 and 5,002,000 do not.
	/// </summary>
	private const long StartToleranceMicros = 1_000;
	/// <summary>
	/// Every pid, group, identity and signal query goes through this object, and it can be replaced
	/// at initialization.
	/// </summary>
	internal ISuperCodeProcessOperations ProcessOperations { get; init; }
		= new SuperCodeProcessOperations();
	/// <summary>
	/// Stale means the recorded process is gone or its pid now has another start time; Unconfirmed
	/// means it is alive but not proven to be the product, which blocks signaling.
	/// </summary>
	private enum OwnerIdentity { Stale, Confirmed, Unconfirmed }
	private const string RecordSchema = "galvaria.super-code-owner.v1";
	/// <summary>
	/// When this class writes a record, GroupId always equals Pid, and StartedUtcTicks holds the
	/// StartMicros value from the identity query.
	/// </summary>
	internal sealed record OwnerRecord(string Schema, int Pid, int GroupId,
		long StartedUtcTicks, string Executable, string Cli);

	private readonly SuperCodeRuntimeOptions _paths;
	/// <summary>
	/// Produces the start info and manifest for each attempt, restarts included, and receives the
	/// attempt's linked token.
	/// </summary>
	private readonly Func<CancellationToken,
		Task<SuperCodeLaunch>> _launchFactory;
	private readonly string _leasePath;
	private readonly string _recordPath;
	private readonly TimeSpan _readyTimeout, _termGrace, _killGrace;
	private readonly int _maxRestarts;
	/// <summary>
	/// Serializes start, stop, monitor ticks and restart attempts; the mutable fields below are
	/// changed while it is held.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// Carries stderr tails (Exit null) and unexpected exits (Line null) to the user callbacks away
	/// from the supervision path; it is null when neither callback was given.
	/// </summary>
	private readonly Channel<(string Line,
		SuperCodeUnexpectedExit? Exit)> _diagnostics;
	private readonly Channel<(string Stream, string Line)> _outputLines;
	/// <summary>
	/// Opened with FileShare.None and kept open for as long as this instance owns the account's
	/// child; disposing it lets another instance start.
	/// </summary>
	private FileStream _lease;
	private ISuperCodeProcess _process;
	private OwnerRecord _record;
	private CancellationTokenSource _attemptCancellation;
	private Task _monitor;
	private Task _stdoutDrain, _stderrDrain;
	private CancellationTokenSource _drainCancellation;
	private SuperCodeStderrCapture _stderrCapture;
	/// <summary>
	/// _state backs State and is only touched through Volatile, because the monitor task and
	/// callers read it concurrently.
	/// </summary>
	private int _restartAttempts, _state;
	/// <summary>
	/// _generation grows by one per launch, and drains and the monitor stop acting once their
	/// captured value differs. The leader start is MinValue until an identity has been captured for
	/// the current process.
	/// </summary>
	private long _generation, _currentLeaderStartMicros = long.MinValue;
	private volatile bool _stopRequested;
	private bool _disposed;
	/// <summary>
	/// Awaited just before any group signal is sent.
	/// </summary>
	internal Func<Task> BeforeSignalAsync { get; set; }

	public SuperCodeSupervisor(SuperCodeRuntimeOptions paths,
		Func<CancellationToken, Task<SuperCodeLaunch>> launchFactory,
		TimeSpan? readyTimeout = null, TimeSpan? termGrace = null,
		TimeSpan? killGrace = null, int maxRestarts = 2,
		Action<string> stderrLog = null,
		Action<string, string> outputLine = null,
		Action<SuperCodeUnexpectedExit> unexpectedExit = null)
	{
		_paths = paths ?? throw new ArgumentNullException(nameof(paths));
		_launchFactory = launchFactory
			?? throw new ArgumentNullException(nameof(launchFactory));
		if (maxRestarts < 0) throw new ArgumentOutOfRangeException(nameof(maxRestarts));
		// Each timeout must be strictly positive; zero or a negative value throws.
		_readyTimeout = Positive(readyTimeout ?? TimeSpan.FromSeconds(20));
		_termGrace = Positive(termGrace ?? TimeSpan.FromSeconds(2));
		_killGrace = Positive(killGrace ?? TimeSpan.FromSeconds(2));
		_maxRestarts = maxRestarts;
		// Lease and record share the account directory, so two supervisors for the same account
		// contend for the same lease.
		_leasePath = Path.Combine(paths.AccountDataDirectory, "super-code-owner.lease");
		_recordPath = Path.Combine(paths.AccountDataDirectory, "super-code-owner.json");
		if (stderrLog != null || unexpectedExit != null)
		{
			// Holds 8 items, and when it is full the oldest is dropped, so a slow callback never
			// blocks cleanup.
			_diagnostics = Channel.CreateBounded<(string, SuperCodeUnexpectedExit?)>(
				new BoundedChannelOptions(8) { FullMode = BoundedChannelFullMode.DropOldest,
					SingleReader = true, SingleWriter = true });
			// Single consumer loop that ends when DisposeAsync completes the writer; callback
			// exceptions are swallowed so one failing call does not stop later ones.
			_ = Task.Run(async () =>
			{
				await foreach (var item in _diagnostics.Reader.ReadAllAsync()
					.ConfigureAwait(false))
					try
					{
						if (item.Exit is { } exit)
							unexpectedExit?.Invoke(exit);
						else if (item.Line is { } line)
							stderrLog?.Invoke(line);
					}
					catch { }
			});
		}
		if (outputLine != null)
		{
			// Buffers up to 1024 lines and drops new lines when full instead of blocking the
			// drains; two drain tasks write, hence SingleWriter false.
			_outputLines = Channel.CreateBounded<(string, string)>(
				new BoundedChannelOptions(1024)
				{ FullMode = BoundedChannelFullMode.DropWrite,
					SingleReader = true, SingleWriter = false });
			_ = Task.Run(async () =>
			{
				await foreach (var item in _outputLines.Reader.ReadAllAsync()
					.ConfigureAwait(false))
					try { outputLine(item.Stream, item.Line); } catch { }
			});
		}
	}

	public SuperCodeSupervisorState State
	{
		get => (SuperCodeSupervisorState)Volatile.Read(ref _state);
		private set => Volatile.Write(ref _state, (int)value);
	}
	public string ErrorCode { get; private set; }
	public SuperCodeReadyUrl ReadyUrl { get; private set; }
	public int ActualStarts { get; private set; }
	/// <summary>
	/// Counts starts beyond the first: 3 starts give 2, and 0 starts give 0.
	/// </summary>
	public int ActualRestarts => Math.Max(0, ActualStarts - 1);

	public async Task<SuperCodeReadyUrl> StartAsync(
		CancellationToken cancellationToken = default)
	{
		ThrowIfDisposed();
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Only Stopped allows a start, so an instance that is Faulted or CleanupRequired must
			// go through StopAsync first.
			if (State != SuperCodeSupervisorState.Stopped) throw
				new InvalidOperationException("SuperCode is already owned or requires cleanup.");
			_stopRequested = false;
			// Counters are reset on each start, so the restart budget applies per StartAsync call.
			ActualStarts = 0;
			_restartAttempts = 0;
			// The lease is taken first, so recovery and launching never race another instance over
			// the same record.
			_lease = AcquireLease();
			try
			{
				await RecoverAsync(cancellationToken).ConfigureAwait(false);
				var url = await LaunchAttemptAsync(cancellationToken)
					.ConfigureAwait(false);
				// The monitor is bound to the generation of this successful launch.
				_monitor = MonitorAsync(_generation);
				return url;
			}
			catch
			{
				// A failed start can leave a launched group behind, so it is stopped here; if that
				// fails, the instance stays CleanupRequired with the lease still held, and an
				// owner exception replaces the original error.
				if (_record != null) try
				{ await StopOwnedGroupAsync(CancellationToken.None)
					.ConfigureAwait(false); }
				catch
				{
					State = SuperCodeSupervisorState.CleanupRequired;
					throw new SuperCodeOwnerException(
						SuperCodeOwnerFailure.CleanupRequired);
				}
				// Otherwise the state returns to Stopped, the lease is released and the original
				// exception is rethrown.
				if (State != SuperCodeSupervisorState.CleanupRequired)
				{
					State = SuperCodeSupervisorState.Stopped;
					ReleaseLease();
				}
				throw;
			}
		}
		finally { _gate.Release(); }
	}

	public async Task StopAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// Set before taking the gate so the monitor and an in-progress launch both see it;
		// cancelling the attempt makes a launch that is waiting for readiness give up and release
		// the gate.
		_stopRequested = true;
		try { _attemptCancellation?.Cancel(); }
		catch (ObjectDisposedException) { _attemptCancellation = null; }
		// No token is used here: once a stop is requested, it waits for the gate regardless.
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			// Nothing is owned, so there is nothing to signal and only the lease is released.
			if (_record == null)
			{
				ReadyUrl = null;
				State = SuperCodeSupervisorState.Stopped;
				ReleaseLease();
			}
			else
			{
				State = SuperCodeSupervisorState.Stopping;
				try
				{
					await StopOwnedGroupAsync(CancellationToken.None)
						.ConfigureAwait(false);
					State = SuperCodeSupervisorState.Stopped;
					ErrorCode = null;
					ReadyUrl = null;
					ReleaseLease();
				}
				catch
				{
					// The lease is kept, so no other instance can launch until a later cleanup
					// succeeds.
					ErrorCode = "cleanup-required";
					State = SuperCodeSupervisorState.CleanupRequired;
					throw;
				}
			}
		}
		finally
		{
			// The gate is released before the monitor is awaited, because the monitor needs the
			// gate to observe _stopRequested; awaiting it while holding the gate would deadlock.
			_gate.Release();
			if (_monitor is { } m)
				await m.ConfigureAwait(false);
			_monitor = null;
		}
	}

	private async Task<SuperCodeReadyUrl> LaunchAttemptAsync(
		CancellationToken cancellationToken)
	{
		State = SuperCodeSupervisorState.Starting;
		ReadyUrl = null; ErrorCode = null;
		using var linked = CancellationTokenSource
			.CreateLinkedTokenSource(cancellationToken);
		// Published so StopAsync can cancel this attempt without holding the gate.
		_attemptCancellation = linked;
		ISuperCodeProcess startedProcess = null;
		try
		{
			var launch = await _launchFactory(linked.Token).ConfigureAwait(false);
			var start = launch.StartInfo;
			linked.Token.ThrowIfCancellationRequested();
			// Read only the guarded, unchanged manifest; malformed or stale
			// contracts fail before any external process is created.
			var executionGuard = await ValidateLaunchAsync(launch, linked.Token)
				.ConfigureAwait(false);
			linked.Token.ThrowIfCancellationRequested();
			// Fallback start time: current Unix milliseconds scaled to micro units and moved back
			// by one second; for example 5,000 ms gives 5,000,000 − 1,000,000 = 4,000,000.
			var attemptStartMicros = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
				* 1000 - 1_000_000;
			_process = startedProcess = ProcessOperations.Start(start);
			ActualStarts++;
			// New generation for this process; from here on, older drains and monitors no longer
			// match.
			var generation = ++_generation;
			_currentLeaderStartMicros = long.MinValue;
			try
			{
				// Identity capture requires the child to lead its own group.
				_record = CaptureIdentity(_process.Pid, start.FileName);
				_currentLeaderStartMicros = _record.StartedUtcTicks;
			}
			catch (IOException)
			{
				// If the identity cannot be read yet, a fallback record is accepted only when the
				// pid is already its own group leader; it uses an empty executable and the
				// fallback start time.
				if (ProcessOperations.GroupOf(_process.Pid) != _process.Pid)
					throw new InvalidDataException(
						"SuperCode process group is unconfirmed.");
				_record = new OwnerRecord(RecordSchema, _process.Pid, _process.Pid,
					attemptStartMicros, "", start.FileName);
			}
			// The record is persisted before waiting for readiness, so a crash during startup
			// still leaves RecoverAsync enough to find the group.
			WriteRecord(_record);
			// The guard is checked again now that the process exists, and once more at readiness.
			executionGuard.Validate(linked.Token);

			var readySource = new TaskCompletionSource<SuperCodeReadyUrl>(
				TaskCreationOptions.RunContinuationsAsynchronously);
			_drainCancellation = new CancellationTokenSource();
			_stderrCapture = new SuperCodeStderrCapture();
			_stdoutDrain = DrainAsync(_process.Stdout, "stdout", generation,
				readySource, null, _drainCancellation.Token);
			_stderrDrain = DrainAsync(_process.Stderr, "stderr", generation,
				readySource, _stderrCapture, _drainCancellation.Token);
			using var timeout = CancellationTokenSource
				.CreateLinkedTokenSource(linked.Token);
			// The ready timeout has its own token so that its expiry can be told apart from
			// outside cancellation below.
			timeout.CancelAfter(_readyTimeout);
			try
			{
				// Polls every 50 ms so that an early exit of the child is noticed without waiting
				// out the full timeout.
				while (!readySource.Task.IsCompleted)
				{
					timeout.Token.ThrowIfCancellationRequested();
					if (HasChildExited(startedProcess))
						throw new IOException("SuperCode exited before ready.");
					await Task.WhenAny(readySource.Task, Task.Delay(50,
						timeout.Token)).ConfigureAwait(false);
				}
				var url = await readySource.Task.ConfigureAwait(false);
				// A newer launch or a stop request discards this ready result.
				if (generation != _generation || _stopRequested)
					throw new OperationCanceledException();
				// The identity is captured again once ready, which replaces a fallback record with
				// the real start time and executable.
				_record = CaptureIdentity(_process.Pid, start.FileName);
				_currentLeaderStartMicros = _record.StartedUtcTicks;
				WriteRecord(_record);
				executionGuard.Validate(linked.Token);
				ReadyUrl = url;
				State = SuperCodeSupervisorState.Ready;
				return url;
			}
			catch (OperationCanceledException) when (
				!linked.IsCancellationRequested)
			{
				// Cancellation that did not come from the caller or from StopAsync, such as the
				// timeout token firing, is reported as a ready timeout.
				ErrorCode = "ready-timeout";
				throw new TimeoutException("SuperCode ready timeout.");
			}
		}
		catch (Exception exception) when (exception is not OperationCanceledException
			and not TimeoutException && !linked.IsCancellationRequested
			&& startedProcess != null && HasChildExited(startedProcess))
		{
			// Other failures that coincide with the child having exited are also reported as an
			// unexpected exit before being rethrown; timeouts and cancellations are not.
			QueueUnexpectedExit(startedProcess, false);
			throw;
		}
		finally
		{
			// The field is cleared only if no other attempt has replaced it, because the using
			// disposes linked right after this.
			if (ReferenceEquals(_attemptCancellation, linked))
				_attemptCancellation = null;
		}
	}

	/// <summary>
	/// True if the handle reaped an exit or the pid no longer exists.
	/// </summary>
	private bool HasChildExited(ISuperCodeProcess process)
		=> process.ReapIfExited() || !ProcessOperations.IsAlive(process.Pid);
	private void QueueUnexpectedExit(ISuperCodeProcess process,
		bool wasReady)
	{
		// Exits caused by a stop request are not reported.
		if (_stopRequested || _diagnostics == null) return;
		process.ReapIfExited();
		_diagnostics.Writer.TryWrite((null, new SuperCodeUnexpectedExit(
			process.ExitCode, wasReady)));
	}

	private async Task DrainAsync(StreamReader reader, string stream,
		long generation, TaskCompletionSource<SuperCodeReadyUrl> ready,
		SuperCodeStderrCapture stderr, CancellationToken cancellationToken)
	{
		var line = new StringBuilder();
		var tooLong = false;
		// Stdout always splits lines to look for the ready URL; stderr splits lines only when an
		// output callback wants them, and otherwise goes only into the capture.
		var splitLines = stderr == null || _outputLines != null;
		try
		{
			var buffer = new char[4096];
			int read;
			// WaitAsync with the token ends the wait even if the read itself does not observe
			// cancellation.
			while ((read = await reader.ReadAsync(buffer, cancellationToken)
				.AsTask().WaitAsync(cancellationToken).ConfigureAwait(false)) > 0)
			{
				stderr?.Append(buffer.AsSpan(0, read));
				if (!splitLines) continue;
				for (var i = 0; i < read; i++)
				{
					// Characters past 8192 on one line are dropped and the line is flagged as
					// truncated; a newline ends the line.
					if (buffer[i] != '\n') { if (!tooLong)
						{ if (line.Length < 8192) line.Append(buffer[i]);
							else tooLong = true; } continue; }
					await EmitLineAsync();
				}
			}
		}
		catch (Exception exception)
			when (exception is IOException or ObjectDisposedException
				or InvalidOperationException or OperationCanceledException) { }
		finally
		{
			// A final line without a newline is still emitted when the stream ends or fails.
			if (line.Length > 0) await EmitLineAsync();
			// Marks the capture complete so ClearOwnedRecordAsync can take its snapshot.
			stderr?.Complete();
		}
		async Task EmitLineAsync()
		{
			var value = line.ToString().TrimEnd('\r');
			SuperCodeReadyUrl url = null;
			// Only untruncated stdout lines are parsed as the ready URL, and only a drain of the
			// current generation completes it.
			var isReady = stderr == null && !tooLong &&
				SuperCodeReadyUrl.TryParse(value, out url);
			if (isReady && generation == _generation) ready.TrySetResult(url);
			// The ready line itself is not forwarded, and empty lines are skipped.
			if (!isReady && value.Length > 0)
				_outputLines?.Writer.TryWrite((stream,
					tooLong ? value + " [truncated]" : value));
			line.Clear();
			tooLong = false;
		}
	}

	private async Task MonitorAsync(long generation)
	{
		// The loop also exits if a launch outside this monitor advances the generation; its own
		// relaunches update the local value.
		while (!_stopRequested && generation == _generation)
		{
			try
			{
				// Polls every 100 ms and holds the gate only for the check, so StopAsync can run
				// in between.
				await Task.Delay(100).ConfigureAwait(false);
				await _gate.WaitAsync().ConfigureAwait(false);
				try
				{
					if (_stopRequested || generation != _generation) break;
					if (_record != null)
					{
						if (_process is { } childProcess)
						{
							// continue still runs the finally below, releasing the gate.
							if (!HasChildExited(childProcess))
								continue;
							// A child that exited after becoming ready is reported, and its group
							// is torn down before any restart.
							QueueUnexpectedExit(childProcess, true);
						}
						await StopOwnedGroupAsync(CancellationToken.None)
							.ConfigureAwait(false);
					}
					// Failed restart attempts also use up the budget; with the default of 2, a
					// third exit marks the instance Faulted.
					if (_restartAttempts >= _maxRestarts)
					{
						MarkRestartExhausted();
						break;
					}
					_restartAttempts++;
					try
					{ await LaunchAttemptAsync(CancellationToken.None)
						.ConfigureAwait(false); }
					catch
					{
						// A launch can create an owned group before readiness
						// fails. Clean it before deciding whether another
						// restart is allowed.
						if (_record != null)
						{
							try
							{
								await StopOwnedGroupAsync(
									CancellationToken.None).ConfigureAwait(false);
							}
							catch
							{
								ErrorCode = "cleanup-required";
								State = SuperCodeSupervisorState.CleanupRequired;
								break;
							}
						}
						if (_restartAttempts >= _maxRestarts)
						{
							MarkRestartExhausted();
							break;
						}
						// With the failed group cleaned up and _record null, the next tick goes
						// straight to another launch.
						generation = _generation;
						continue;
					}
					// The monitor adopts the new generation so it keeps watching the relaunched
					// child.
					generation = _generation;
				}
				finally { _gate.Release(); }
			}
			catch
			{
				// Disposal is an ordinary way for monitor delays or gate waits
				// to be interrupted. Do not turn that into Faulted or cleanup.
				if (_stopRequested) break;
				// Any other failure leaves the group's state unknown, so the instance is marked
				// for cleanup.
				ErrorCode = "supervision-failed";
				State = SuperCodeSupervisorState.CleanupRequired;
				break;
			}
		}
	}
	/// <summary>
	/// Callers reach this only after stopping the owned group, if there is one; Faulted therefore
	/// gives up the lease.
	/// </summary>
	private void MarkRestartExhausted()
	{
		ErrorCode = "restart-exhausted";
		ReadyUrl = null;
		ReleaseLease();
		State = SuperCodeSupervisorState.Faulted;
	}

	private async Task<SuperCodeExecutionGuard> ValidateLaunchAsync(
		SuperCodeLaunch launch, CancellationToken cancellationToken)
	{
		var manifest = launch.Manifest;
		// The manifest is claimed for this launch before any check runs.
		manifest.ClaimForLaunch();
		var start = launch.StartInfo;
		// The launch must stay inside this app's installation/account scope.
		if (Path.GetFullPath(manifest.InstallationDirectory)
			!= Path.GetFullPath(_paths.InstallationDirectory)
			|| manifest.AccountDataDirectory != _paths.AccountDataDirectory)
			throw new InvalidDataException(
				"SuperCode verification belongs to a different installation or account.");
		// The start info must match exactly: the manifest's CLI entry, these seven arguments in
		// this order, the account directory as DSH_HOME, the desktop carrier, both streams
		// redirected and no shell.
		if (start.FileName != manifest.CliEntry
			|| start.ArgumentList.Count != 7
			|| !start.ArgumentList.SequenceEqual(new[] { "--profile", "web",
				"--host", "127.0.0.1", "--port", "0", "--no-open" })
			|| !start.Environment.TryGetValue("DSH_HOME", out var home)
			|| home != _paths.AccountDataDirectory
			|| !start.Environment.TryGetValue("SUPER_CODE_RUNTIME_CARRIER", out var carrier)
			|| carrier != "desktop"
			|| !start.RedirectStandardOutput
			|| !start.RedirectStandardError || start.UseShellExecute)
			throw new InvalidDataException("Invalid SuperCode launch contract.");
		// LaunchAttemptAsync validates the returned guard again after the record is written and
		// again at readiness.
		return await manifest.CreateExecutionGuardAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	private FileStream AcquireLease()
	{
		var root = _paths.AccountDataDirectory;
		// The root must be absolute, already normalized and existing, and a link anywhere on it or
		// its ancestors is refused, so the lease and record cannot be redirected elsewhere.
		if (!Path.IsPathFullyQualified(root)
			|| Path.GetFullPath(root) != root || !Directory.Exists(root))
			throw new SuperCodeOwnerException(
				SuperCodeOwnerFailure.RecordUnavailable);
		for (var current = new DirectoryInfo(root); current != null;
			current = current.Parent)
			if (current.LinkTarget != null)
				throw new SuperCodeOwnerException(
					SuperCodeOwnerFailure.RecordUnavailable);
		RejectLink(_leasePath);
		try
		{
			// FileShare.None makes this open the mutual exclusion between instances; the handle is
			// kept in _lease.
			return new FileStream(_leasePath, FileMode.OpenOrCreate,
				FileAccess.ReadWrite, FileShare.None);
		}
		catch (IOException exception) when (exception.HResult == 35)
		{
			// Another process owns the record; never terminate it just
			// because this launch raced or was cancelled.
			throw new SuperCodeOwnerException(
				SuperCodeOwnerFailure.LeaseInUse);
		}
	}

	private async Task RecoverAsync(CancellationToken cancellationToken)
	{
		try
		{
			// Without a record file there is nothing left over to reclaim.
			if (!File.Exists(_recordPath)) return;
			RejectLink(_recordPath);
			OwnerRecord record;
			try
			{
				var json = await File.ReadAllTextAsync(_recordPath, cancellationToken)
					.ConfigureAwait(false);
				// Unparseable JSON is deleted and treated as nothing to recover.
				record = JsonSerializer.Deserialize<OwnerRecord>(json);
			}
			catch (JsonException)
			{
				File.Delete(_recordPath);
				return;
			}
			// Records with another schema, a pid of 1 or less, a group other than the pid, or no
			// start time are deleted without signaling anything.
			if (record == null || record.Schema != RecordSchema
				|| record.Pid <= 1 || record.GroupId != record.Pid
				|| record.StartedUtcTicks <= 0)
			{
				File.Delete(_recordPath);
				return;
			}
			var ownership = InspectOwner(record, out var current);
			if (ownership == OwnerIdentity.Stale)
			{
				File.Delete(_recordPath); return;
			}
			if (ownership == OwnerIdentity.Unconfirmed)
				throw new SuperCodeOwnerException(
					SuperCodeOwnerFailure.IdentityUnconfirmed);
			// The live start time, which may differ within the tolerance, replaces the recorded
			// one so that signaling uses what the system now reports.
			_record = record with { StartedUtcTicks = current.StartMicros };
			// A stale record may point at a reused PID. Validate the
			// full leader identity before any signal.
			await StopOwnedGroupAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (SuperCodeOwnerException) { throw; }
		catch (Exception exception) when (exception is IOException
			or UnauthorizedAccessException or InvalidDataException)
		{
			// File and format errors during recovery become RecordUnavailable, while owner
			// exceptions pass through unchanged.
			throw new SuperCodeOwnerException(
				SuperCodeOwnerFailure.RecordUnavailable);
		}
	}
	private async Task StopOwnedGroupAsync(CancellationToken cancellationToken)
	{
		// No record means nothing is owned.
		if (_record is not { } record) return;
		// A recovered record has no process handle, so its identity is checked again right before
		// signaling.
		if (_process == null)
		{
			var ownership = InspectOwner(record, out _);
			if (ownership == OwnerIdentity.Stale)
			{
				await ClearOwnedRecordAsync().ConfigureAwait(false);
				return;
			}
			if (ownership == OwnerIdentity.Unconfirmed)
				throw new SuperCodeOwnerException(
					SuperCodeOwnerFailure.IdentityUnconfirmed);
		}
		if (BeforeSignalAsync != null)
			await BeforeSignalAsync().ConfigureAwait(false);
		// kill(-group, 0) is the authority for whether any member survived.
		if (!await ProcessOperations.GroupHasLiveMembersAsync(record.GroupId)
			.ConfigureAwait(false))
		{
			// The group is already empty, so it only needs reaping and clearing.
			await ReapLeaderAsync().ConfigureAwait(false);
			await ClearOwnedRecordAsync().ConfigureAwait(false);
			return;
		}
		// An owned child is matched by the start time captured for it; a recovered group uses the
		// record's start time.
		var leaderStart = _process == null
			? record.StartedUtcTicks : _currentLeaderStartMicros;
		// The first signal uses the flag false; if members are still alive after _termGrace, it
		// repeats with true, and if they outlive _killGrace too, CleanupRequired is thrown with
		// the record kept.
		ProcessOperations.SignalGroup(record.GroupId, record.StartedUtcTicks,
			false, leaderStart);
		if (!await WaitForGroupExitAsync(record.GroupId, _termGrace,
			cancellationToken).ConfigureAwait(false))
		{
			ProcessOperations.SignalGroup(record.GroupId, record.StartedUtcTicks,
				true, leaderStart);
			if (!await WaitForGroupExitAsync(record.GroupId, _killGrace,
				cancellationToken).ConfigureAwait(false))
				throw new SuperCodeOwnerException(
					SuperCodeOwnerFailure.CleanupRequired);
		}
		// The record file is removed only after the group is empty, so any failure above leaves it
		// for recovery.
		await ReapLeaderAsync().ConfigureAwait(false);
		await ClearOwnedRecordAsync().ConfigureAwait(false);
	}

	private async Task ReapLeaderAsync()
	{
		if (_process == null) return;
		// Deadline in Stopwatch ticks; for example, a 2 s grace adds 2 × Frequency to the current
		// timestamp.
		var until = Stopwatch.GetTimestamp() + (long)(_killGrace.TotalSeconds
			* Stopwatch.Frequency);
		while (!_process.ReapIfExited())
		{
			if (Stopwatch.GetTimestamp() >= until)
				throw new IOException("SuperCode leader could not be reaped.");
			await Task.Delay(20).ConfigureAwait(false);
		}
	}

	private async Task<bool> WaitForGroupExitAsync(int group, TimeSpan grace,
		CancellationToken cancellationToken)
	{
		var until = Stopwatch.GetTimestamp() + (long)(grace.TotalSeconds
			* Stopwatch.Frequency);
		// Returns true as soon as no member is alive, false at the deadline; cancellation throws
		// from the delay.
		while (await ProcessOperations.GroupHasLiveMembersAsync(group)
			.ConfigureAwait(false))
		{
			if (Stopwatch.GetTimestamp() >= until) return false;
			await Task.Delay(50, cancellationToken).ConfigureAwait(false);
		}
		return true;
	}

	private SuperCodeSupervisor.OwnerRecord CaptureIdentity(int pid, string cli)
	{
		var identity = ProcessOperations.Identity(pid);
		// The child must lead its own group, because the group id is what gets signaled.
		if (identity.Group != pid)
			throw new InvalidDataException("SuperCode process identity is unconfirmed.");
		return new OwnerRecord(RecordSchema, pid, pid, identity.StartMicros,
			identity.Executable, cli);
	}

	private OwnerIdentity InspectOwner(SuperCodeSupervisor.OwnerRecord record,
		out SuperCodeProcessIdentity identity)
	{
		identity = default;
		// A dead pid makes the record stale without further checks.
		if (!ProcessOperations.IsAlive(record.Pid)) return OwnerIdentity.Stale;
		try
		{
			// If reading the identity throws IOException, liveness decides between Unconfirmed and
			// Stale.
			identity = ProcessOperations.Identity(record.Pid);
			if (identity.StartMicros <= 0) return OwnerIdentity.Unconfirmed;
			// A start time outside the tolerance means the pid now belongs to another process.
			if (Math.Abs(identity.StartMicros - record.StartedUtcTicks)
				> StartToleranceMicros) return OwnerIdentity.Stale;
			// A matching group plus a product marker in the name or command line confirms
			// ownership; any other live process stays unconfirmed.
			return identity.Group == record.GroupId
				&& (IsProductProcess(identity.Name)
					|| IsProductProcess(identity.CommandLine))
				? OwnerIdentity.Confirmed : OwnerIdentity.Unconfirmed;
		}
		catch (IOException) { return ProcessOperations.IsAlive(record.Pid)
			? OwnerIdentity.Unconfirmed : OwnerIdentity.Stale; }
	}

	/// <summary>
	/// Case-insensitive substring match against either marker.
	/// </summary>
	private static bool IsProductProcess(string value) =>
		value.Contains("dsh", StringComparison.OrdinalIgnoreCase)
		|| value.Contains("supercode-host", StringComparison.OrdinalIgnoreCase);

	private void WriteRecord(SuperCodeSupervisor.OwnerRecord record)
	{
		RejectLink(_recordPath);
		// The temp file sits in the same directory under a unique name, so the move replaces the
		// record in one step and readers never see a partial file.
		var temp = _recordPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (var stream = new FileStream(temp, FileMode.CreateNew,
				FileAccess.Write, FileShare.None))
			{
				JsonSerializer.Serialize(stream, record);
				// Flush(true) pushes the bytes to disk before the rename.
				stream.Flush(true);
			}
			// If serialization or the move throws, the finally deletes the leftover temp file.
			File.Move(temp, _recordPath, true);
		}
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}

	private async Task ClearOwnedRecordAsync()
	{
		if (_record == null) return;
		// The record file is deleted first, then the drains get 250 ms to finish reading whatever
		// output the exited group left.
		File.Delete(_recordPath);
		_record = null;
		Task stdout = _stdoutDrain ?? Task.CompletedTask, stderr = _stderrDrain ?? Task.CompletedTask;
		try { await Task.WhenAll(stdout, stderr)
			.WaitAsync(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false); }
		catch (TimeoutException) { }
		// After that window the drains are cancelled and awaited; their catch covers cancellation,
		// so the await completes.
		_drainCancellation?.Cancel();
		await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
		_drainCancellation?.Dispose(); _drainCancellation = null;
		// The stderr tail is read after both drains finished and is posted with the pid before the
		// process is disposed.
		var stderrTail = _stderrCapture?.Snapshot();
		if (!string.IsNullOrEmpty(stderrTail))
			_diagnostics?.Writer.TryWrite(($"[SuperCode] stderr pid={_process?.Pid ?? 0} capturedUtc={DateTimeOffset.UtcNow:O}\n{stderrTail}", null));
		_stderrCapture = null;
		_process?.Dispose();
		_process = null;
		_stdoutDrain = _stderrDrain = null;
	}
	private void ReleaseLease()
	{
		_lease?.Dispose();
		_lease = null;
	}
	/// <summary>
	/// Only the final path component is checked here; AcquireLease checks the directory chain.
	/// </summary>
	private static void RejectLink(string path)
	{
		if (new FileInfo(path).LinkTarget != null)
			throw new SuperCodeOwnerException(
				SuperCodeOwnerFailure.RecordUnavailable);
	}
	private static TimeSpan Positive(TimeSpan value)
	{
		if (value <= TimeSpan.Zero) throw
			new ArgumentOutOfRangeException(nameof(value));
		return value;
	}
	private void ThrowIfDisposed()
	{
		if (_disposed) throw new ObjectDisposedException(nameof(SuperCodeSupervisor));
	}
	/// <summary>
	/// Stops first so that any owned group is cleaned; if that throws, the instance stays
	/// undisposed and the gate remains usable.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (_disposed) return;
		// Process-group cleanup is the authority.
		await StopAsync().ConfigureAwait(false);
		_disposed = true;
		// Completing the writers ends both callback loops.
		_diagnostics?.Writer.TryComplete();
		_outputLines?.Writer.TryComplete();
		_gate.Dispose();
	}
}
