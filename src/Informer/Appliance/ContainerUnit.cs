/*
 * Manages one named Docker container inside WSL: starting makes sure Docker is up before starting
 * it, stopping lets WSL shut down if idle, and its state comes from the status and health that
 * docker inspect reports.
 */
namespace Informer.Appliance;

/// <summary>
/// A single container, stopped and started in place with <c>docker</c>, leaving everything around it alone.
/// </summary>
public sealed class ContainerUnit : IManagedUnit
{
	private readonly Wsl _wsl;
	private readonly string _container;
	private readonly ILogger _logger;

	public ContainerUnit(Wsl wsl, string name, string container, ILogger logger)
	{
		_wsl = wsl;
		Name = name;
		_container = container;
		_logger = logger;
	}

	public string Name { get; }

	public async Task StartAsync(CancellationToken ct = default)
	{
		await _wsl.EnsureDockerAsync(ct);
		(await _wsl.RunAsync(["docker", "start", _container], ct)).EnsureOk();
	}

	public async Task StopAsync(CancellationToken ct = default)
	{
		// A failed stop is logged rather than thrown, so TerminateIfIdleAsync still runs.
		try
		{
			(await _wsl.RunAsync(["docker", "stop", _container], ct)).EnsureOk();
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Failed to stop container");
		}

		await _wsl.TerminateIfIdleAsync(ct);
	}

	public async Task<UnitState> GetStateAsync(CancellationToken ct = default)
	{
		if (!await _wsl.IsDistroUpAsync(ct))
		{
			return UnitState.Unstarted;
		}

		var inspect = await _wsl.RunAsync(
			["docker", "inspect", "-f", "{{.State.Status}} {{if .State.Health}}{{.State.Health.Status}}{{end}}", _container],
			ct);
		// A failed inspect, such as for a missing container, counts as unstarted.
		if (!inspect.Ok)
		{
			return UnitState.Unstarted;
		}

		// Output like "running healthy" gives two fields; a container without a health check
		// prints only "running", leaving health null.
		var fields = inspect.StdOut.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
		var status = fields.ElementAtOrDefault(0);
		var health = fields.ElementAtOrDefault(1);
		if (health == "starting")
		{
			return UnitState.Starting;
		}
		// For example, "exited" with no health check is reported unhealthy.
		if (health == "unhealthy" || status != "running")
		{
			return UnitState.Unhealthy;
		}
		return UnitState.Healthy;
	}
}
