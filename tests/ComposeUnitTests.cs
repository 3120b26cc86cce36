/*
 * Drives a ComposeUnit against a fresh Stage: each test writes the install folder's compose,
 * lbconfig.json and config.json files and seeds state files, runs the unit, then reads back the
 * portproxy, firewall and proxies.txt files and the compose file as brought up. Defaults come from
 * the constructor, and a test overrides them by rewriting a file before StartAsync.
 */
namespace Informer.Appliance.Tests;

public sealed class ComposeUnitTests
{
	private readonly Stage _stage = new();
	private readonly ComposeUnit _unit;

	public ComposeUnitTests()
	{
		// Defaults give http 8080, https 8443 and a db at windows-host:5433, which yield the three
		// proxies the first test expects.
		_unit = new ComposeUnit(_stage.Wsl, "compose", _stage.Install, NullLogger.Instance);
		Stage.Write(Stage.ComposeFile, _stage.Install, "docker-compose.yml");
		Stage.Write("""{ "http": 8080, "https": 8443 }""", _stage.Install, "lbconfig.json");
		Stage.Write("""{ "db": { "host": "windows-host", "port": 5433 } }""", _stage.Install, "config.json");
	}

	/// <summary>
	/// Lists the listen side of each proxy the unit set, so a later run can remove them and
	/// StopAsync deletes the file.
	/// </summary>
	private string ProxyFile => Path.Combine(_stage.Install, "proxies.txt");

	/// <summary>The compose file as the project was brought up with it.</summary>
	private string BroughtUp => File.ReadAllText(Path.Combine(_stage.DistroState, "compose", "install.yml"));

	[Fact]
	public async Task StartsWithProxiesAndFirewallThenStopsAndClearsThem()
	{
		Stage.Write("Informer 5 Seam (WSL)", _stage.State, "rules");

		await _unit.StartAsync();

		Assert.Equal(
			["0.0.0.0:8080\t127.0.0.2:80", "0.0.0.0:8443\t127.0.0.2:443", "127.0.0.1:5433\t127.0.0.1:5433"],
			Stage.Lines(_stage.State, "portproxy"));
		Assert.Equal(["0.0.0.0:8080", "0.0.0.0:8443", "127.0.0.1:5433"], Stage.Lines(ProxyFile));
		Assert.Equal(["Informer 5 Seam (WSL)\t127.0.0.0/8"], Stage.Lines(_stage.State, "firewall"));
		Assert.Contains("HTTP_PORT=8080\n      - HTTPS_PORT=8443\n      - WINDOWS_HOST_IP=127.0.0.1\n", BroughtUp);
		Assert.Equal(UnitState.Healthy, await _unit.GetStateAsync());

		await _unit.StopAsync();

		Assert.Empty(Stage.Lines(_stage.State, "portproxy"));
		Assert.False(File.Exists(ProxyFile));
		Assert.False(_stage.DistroRunning);
		Assert.Equal(UnitState.Unstarted, await _unit.GetStateAsync());
	}

	[Fact]
	public async Task StartSkipsWhatIsNotConfiguredAndSweepsAStaleRun()
	{
		Stage.Write("""{ "http": 8080 }""", _stage.Install, "lbconfig.json");
		Stage.Write(
			"""{ "db": { "host": "windows-host", "port": 5433 }, "elastic": { "host": "search.local" } }""",
			_stage.Install,
			"config.json");
		// Only the search rule exists, so the seam rule's set fails and a set of the search rule would show.
		Stage.Write("Informer 5 Seam Search (WSL)", _stage.State, "rules");
		// A stale 9999 proxy listed in proxies.txt beside a malformed line must be gone after
		// start, and the bad line must not stop the sweep.
		Stage.Write("0.0.0.0:9999\t127.0.0.2:9999", _stage.State, "portproxy");
		Stage.Write("0.0.0.0:9999\nnot-an-entry", ProxyFile);

		await _unit.StartAsync();

		Assert.Equal(
			["0.0.0.0:8080\t127.0.0.2:80", "127.0.0.1:5433\t127.0.0.1:5433"],
			Stage.Lines(_stage.State, "portproxy"));
		Assert.Empty(Stage.Lines(_stage.State, "firewall"));
		// With no https in lbconfig, no 8443 proxy is set and the variable comes through empty.
		Assert.Contains("HTTPS_PORT=\n", BroughtUp);
	}

	[Fact]
	public async Task StateRollsUpTheContainers()
	{
		await _unit.StartAsync();
		var containers = Path.Combine(_stage.DistroState, "containers");

		// One container still starting outranks an exited one, so the roll-up is Starting.
		Stage.Write("starting", containers, "install-web-1", "health");
		Stage.Write("exited", containers, "install-cache-1", "status");
		Assert.Equal(UnitState.Starting, await _unit.GetStateAsync());

		Stage.Write("healthy", containers, "install-web-1", "health");
		// Once nothing is starting, the exited container makes the whole Unhealthy.
		Assert.Equal(UnitState.Unhealthy, await _unit.GetStateAsync());

		Directory.Delete(containers, true);
		Assert.Equal(UnitState.Unstarted, await _unit.GetStateAsync());
	}
}
