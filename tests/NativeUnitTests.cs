/*
 * Checks NativeUnit over ContainerUnits and over the Double child. It covers start order and
 * reverse stop order, a restart of a child found Unstarted during GetStateAsync, a cap on
 * restarts, and a throwing child's effect on state and on stopping the rest.
 */
namespace Informer.Appliance.Tests;

public sealed class NativeUnitTests
{
	private readonly Stage _stage = new();

	[Fact]
	public async Task StartsInOrderReportsAndStopsInReverse()
	{
		_stage.Container("first", "exited", "healthy");
		_stage.Container("second", "exited", "healthy");
		using var native = new NativeUnit("native", [_stage.Unit("first"), _stage.Unit("second")], NullLogger.Instance);

		await native.StartAsync();
		Assert.Equal(UnitState.Healthy, await native.GetStateAsync());
		await native.StopAsync();

		// The "st" filter keeps only the start and stop lines of docker.log.
		Assert.Equal(
			["start first", "start second", "stop second", "stop first"],
			Stage.Lines(_stage.DistroState, "docker.log").Where(line => line.StartsWith("st")));
		Assert.False(_stage.DistroRunning);
	}

	[Fact]
	public async Task RestartsAChildFoundUnstarted()
	{
		_stage.Container("app", "running", "healthy");
		using var native = new NativeUnit("native", [_stage.Unit("app")], NullLogger.Instance);
		// Stopping the VM leaves the child Unstarted, so GetStateAsync starts it again and reports
		// Starting, and the container's status is back to running.
		_stage.Terminate();

		Assert.Equal(UnitState.Starting, await native.GetStateAsync());
		Assert.Equal(["running"], Stage.Lines(_stage.DistroState, "containers", "app", "status"));
	}

	[Fact]
	public async Task RefusesTheSixthRestartWithinTheHour()
	{
		var child = new Double();
		using var native = new NativeUnit("native", [child], NullLogger.Instance);

		// Double is always Unstarted, so each state check restarts it: five return Starting, and
		// the sixth returns Unhealthy with no sixth start.
		for (var i = 0; i < 5; i++)
		{
			Assert.Equal(UnitState.Starting, await native.GetStateAsync());
		}
		Assert.Equal(UnitState.Unhealthy, await native.GetStateAsync());
		Assert.Equal(5, child.Starts);
	}

	[Fact]
	public async Task AThrowingChildIsUnhealthyAndDoesNotKeepTheOthersFromStopping()
	{
		var quiet = new Double();
		var throwing = new Double { Throws = true };
		using var native = new NativeUnit("native", [quiet, throwing], NullLogger.Instance);

		// A child whose state check throws makes the whole Unhealthy, and it is not restarted.
		Assert.Equal(UnitState.Unhealthy, await native.GetStateAsync());
		Assert.Equal(0, throwing.Starts);

		// The throwing child's stop does not surface here or keep the quiet child from stopping.
		await native.StopAsync();
		Assert.Equal(1, quiet.Stops);
	}

	/// <summary>A child that is always found unstarted, or whose state check and stop throw.</summary>
	private sealed class Double : IManagedUnit
	{
		public bool Throws { get; init; }

		public int Starts { get; private set; }

		public int Stops { get; private set; }

		public string Name => "double";

		public Task StartAsync(CancellationToken ct = default)
		{
			Starts++;
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken ct = default)
		{
			// The stop is counted before the exception, so a failed stop still shows in Stops.
			Stops++;
			return Throws ? Task.FromException(new InvalidOperationException("stop failed")) : Task.CompletedTask;
		}

		public Task<UnitState> GetStateAsync(CancellationToken ct = default)
			=> Throws ? Task.FromException<UnitState>(new InvalidOperationException("state failed")) : Task.FromResult(UnitState.Unstarted);
	}
}
