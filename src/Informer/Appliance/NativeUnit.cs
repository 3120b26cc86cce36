namespace Informer.Appliance;

/// <summary>
/// An aggregate of child units that run natively, on Windows, inside one service.
/// </summary>
/// <remarks>
/// It does nothing itself: starting it starts each child in order, and asking its state asks each child and
/// reports the worst. A child found unstarted is restarted, at most <see cref="MaxRestartsPerWindow"/> times within
/// the restart window; after that it is reported unhealthy. <see cref="StopAsync"/> takes the children down in the
/// reverse of the order they started. All children are stopped even if one fails to stop.
/// </remarks>
public sealed class NativeUnit : IManagedUnit, IDisposable
{
	private const int MaxRestartsPerWindow = 5;
	private static readonly TimeSpan RestartWindow = TimeSpan.FromHours(1);

	private readonly IReadOnlyList<IManagedUnit> _children;
	private readonly ILogger _logger;
	private readonly Dictionary<string, Queue<DateTime>> _restarts = [];

	public NativeUnit(string name, IReadOnlyList<IManagedUnit> children, ILogger logger)
	{
		if (children.Count == 0)
		{
			throw new ArgumentException($"{name} needs at least one child", nameof(children));
		}
		Name = name;
		_children = children;
		_logger = logger;
	}

	public string Name { get; }

	public async Task StartAsync(CancellationToken ct = default)
	{
		foreach (var child in _children)
		{
			await child.StartAsync(ct);
		}
	}

	public async Task StopAsync(CancellationToken ct = default)
	{
		// Children stop in the reverse of their start order, and a failing stop is logged so the
		// rest are still stopped.
		foreach (var child in _children.Reverse())
		{
			try
			{
				await child.StopAsync(ct);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to stop {Child}", child.Name);
			}
		}
	}

	public async Task<UnitState> GetStateAsync(CancellationToken ct = default)
	{
		var worst = UnitState.Healthy;
		foreach (var child in _children)
		{
			UnitState state;
			try
			{
				state = await child.GetStateAsync(ct);
			}
			catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
			{
				// A child that cannot be asked for its state is counted as unhealthy, not restarted.
				_logger.LogWarning(e, "Could not check {Child}", child.Name);
				state = UnitState.Unhealthy;
			}
			// Only an unstarted child is restarted; an unhealthy one is left alone.
			if (state == UnitState.Unstarted)
			{
				state = await RestartAsync(child, ct);
			}
			worst = Worse(worst, state);
		}
		return worst;
	}

	/// <summary>
	/// Restarts a child that has died, if it has not already been restarted too many times. Reports it unhealthy
	/// when the restart is refused or fails, and starting when it went through.
	/// </summary>
	private async Task<UnitState> RestartAsync(IManagedUnit child, CancellationToken ct)
	{
		if (!TakeRestart(child.Name))
		{
			return UnitState.Unhealthy;
		}
		_logger.LogError("{Child} exited unexpectedly; restarting it. See {Child}.log in the data directory's logs folder for why.", child.Name, child.Name);
		try
		{
			await child.StartAsync(ct);
			return UnitState.Starting;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Failed to restart {Child}", child.Name);
			return UnitState.Unhealthy;
		}
	}

	/// <summary>
	/// Records a restart of a child, forgetting restarts that have fallen out of the window. Returns false, recording
	/// nothing, when the child has already been restarted <see cref="MaxRestartsPerWindow"/> times within it.
	/// </summary>
	private bool TakeRestart(string child)
	{
		if (!_restarts.TryGetValue(child, out var restarts))
		{
			_restarts[child] = restarts = [];
		}
		var now = DateTime.UtcNow;
		// Timestamps are enqueued in order, so dequeuing from the front drops exactly the restarts
		// older than the window.
		while (restarts.Count > 0 && now - restarts.Peek() > RestartWindow)
		{
			restarts.Dequeue();
		}
		// With 5 restarts inside the hour the sixth is refused and nothing is recorded, so the
		// child stays unhealthy until the oldest falls out.
		if (restarts.Count >= MaxRestartsPerWindow)
		{
			_logger.LogCritical("{Child} has died {Count} times within {Window}; giving up so the service can restart", child, restarts.Count, RestartWindow);
			return false;
		}
		restarts.Enqueue(now);
		return true;
	}

	/// <summary>
	/// The less operational of two states.
	/// </summary>
	private static UnitState Worse(UnitState a, UnitState b)
		=> Rank(a) < Rank(b) ? b : a;

	/// <summary>
	/// Unstarted ranks worst and anything not listed ranks with healthy, so Worse always keeps the
	/// higher rank.
	/// </summary>
	private static int Rank(UnitState state) => state switch
	{
		UnitState.Unstarted => 3,
		UnitState.Unhealthy => 2,
		UnitState.Starting => 1,
		_ => 0,
	};

	public void Dispose()
	{
		foreach (var child in _children.OfType<IDisposable>())
		{
			child.Dispose();
		}
	}
}
