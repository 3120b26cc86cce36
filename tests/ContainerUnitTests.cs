/*
 * Runs ContainerUnit over containers written into a Stage's distro folder, checking start, state
 * and stop through their status and health files and the distro's running list.
 */
namespace Informer.Appliance.Tests;

public sealed class ContainerUnitTests
{
	private readonly Stage _stage = new();

	[Fact]
	public async Task StartsReportsAndStops()
	{
		_stage.Container("app", "exited", "healthy");
		var unit = _stage.Unit("app");

		await unit.StartAsync();
		Assert.Equal(UnitState.Healthy, await unit.GetStateAsync());

		await unit.StopAsync();
		Assert.False(_stage.DistroRunning);
		Assert.Equal(UnitState.Unstarted, await unit.GetStateAsync());
	}

	[Fact]
	public async Task WithoutAHealthcheckTheStatusDecidesAndStopLeavesABusyDistroUp()
	{
		_stage.Container("plain", "exited");
		_stage.Container("other", "running");
		var unit = _stage.Unit("plain");

		await unit.StartAsync();
		Assert.Equal(UnitState.Healthy, await unit.GetStateAsync());
		// A container with no files in the distro reports Unstarted.
		Assert.Equal(UnitState.Unstarted, await _stage.Unit("unknown").GetStateAsync());

		await unit.StopAsync();
		// Another running container keeps the distro up, and the stopped one then reports
		// Unhealthy, not Unstarted.
		Assert.True(_stage.DistroRunning);
		Assert.Equal(UnitState.Unhealthy, await unit.GetStateAsync());
	}
}
