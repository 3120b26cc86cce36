using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace Informer.Appliance;

/// <summary>
/// The whole docker compose project, brought up and down as one. Its state is the rollup of its containers.
/// </summary>
/// <remarks>
/// Starting brings the whole project up with <c>up -d</c>, after setting up the port proxies it needs; stopping
/// stops the project and clears the proxies again.
/// </remarks>
public sealed class ComposeUnit : IManagedUnit
{
	private const int DefaultLbPort = 3000;
	private const int DefaultPgPort = 5432;
	private const int DefaultEsPort = 9200;

	// Windows Defender Firewall rules for the seam ports, repointed at the WSL subnet on startup.
	private const string SeamRuleName = "Informer 5 Seam (WSL)";
	private const string SeamEsRuleName = "Informer 5 Seam Search (WSL)";

	private readonly Wsl _wsl;
	private readonly string _installDir;
	private readonly string _configFile;
	private readonly string _lbConfigFile;
	private readonly string _proxyFile;
	private readonly ILogger _logger;
	private string? _composeFile;

	public ComposeUnit(Wsl wsl, string name, string installDir, ILogger logger)
	{
		_wsl = wsl;
		Name = name;
		_installDir = installDir;
		_configFile = Path.Combine(installDir, "config.json");
		_lbConfigFile = Path.Combine(installDir, "lbconfig.json");
		_proxyFile = Path.Combine(installDir, "proxies.txt");
		_logger = logger;
	}

	public string Name { get; }

	/// <summary>
	/// The compose file, as the path of it inside WSL. Computed once and remembered.
	/// </summary>
	private async Task<string> ComposeFileAsync(CancellationToken ct)
		=> _composeFile ??= await _wsl.ToLinuxPathAsync(_installDir, ct) + "/docker-compose.yml";

	private static async Task<JsonNode?> ParseJsonAsync(string file, CancellationToken ct)
		=> JsonNode.Parse(await File.ReadAllTextAsync(file, ct));

	/// <summary>
	/// The <c>env ... docker compose -f ...</c> prefix shared by every compose command: the Windows host address and
	/// the ports the load balancer listens on, from lbconfig.json.
	/// </summary>
	private async Task<List<string>> ComposeArgsAsync(CancellationToken ct, params string[] composeArgs)
	{
		var lbConfig = await ParseJsonAsync(_lbConfigFile, ct);

		var args = new List<string>
		{
			"env",
			$"WINDOWS_HOST_IP={await _wsl.DefaultRouteIpAsync(ct)}",
			$"HTTP_PORT={lbConfig?["http"]?.GetValue<int>() ?? DefaultLbPort}",
		};
		if (lbConfig?["https"] is JsonValue https && https.TryGetValue<int>(out var httpsPort))
		{
			args.Add($"HTTPS_PORT={httpsPort}");
		}
		args.AddRange(["docker", "compose", "-f", await ComposeFileAsync(ct)]);
		args.AddRange(composeArgs);
		return args;
	}

	/// <summary>
	/// Adds a portproxy forwarding the load balancer's ports to WSL (and PostgreSQL, and ElasticSearch, when they are
	/// on the Windows host). Clears out whatever was there first, recorded against the installation.
	/// </summary>
	/// <remarks>
	/// WSL cannot reach Windows at localhost, nor any address on an interface Windows reaches a VM through, so a proxy
	/// has to reach Windows from WSL and reach WSL from everywhere else.
	/// </remarks>
	private async Task EnsureProxiesAsync(CancellationToken ct)
	{
		// Every call starts from what the last recorded run left behind, so proxies from a crashed
		// run never pile up under new ones.
		await ClearProxiesAsync(ct);

		var lbConfig = await ParseJsonAsync(_lbConfigFile, ct);
		var config = await ParseJsonAsync(_configFile, ct);
		var wslIp = await _wsl.Eth0IpAsync(ct);

		var proxies = new List<(string ListenAddress, int ListenPort, string ConnectAddress, int ConnectPort)>
		{
			("0.0.0.0", lbConfig?["http"]?.GetValue<int>() ?? DefaultLbPort, wslIp, 80),
		};
		if (lbConfig?["https"] is JsonValue https && https.TryGetValue<int>(out var httpsPort))
		{
			proxies.Add(("0.0.0.0", httpsPort, wslIp, 443));
		}

		// PostgreSQL and ElasticSearch, when they are on the Windows host: each is reached from WSL at the Windows
		// host address and forwarded to 127.0.0.1.
		var seamRules = new List<string>();
		foreach (var (parent, defaultPort, rule) in new[]
		{
			("db", DefaultPgPort, SeamRuleName),
			("elastic", DefaultEsPort, SeamEsRuleName),
		})
		{
			// Only a host of exactly "windows-host" gets a proxy and a firewall rule; any other
			// value, or a missing section, skips it.
			if (config?[parent]?["host"]?.GetValue<string>() != "windows-host")
			{
				continue;
			}
			var port = config[parent]?["port"]?.GetValue<int>() ?? defaultPort;
			// The proxy listens on the WSL gateway address, the one a container reaches Windows
			// at, and forwards to the same port on loopback.
			proxies.Add((await _wsl.DefaultRouteIpAsync(ct), port, "127.0.0.1", port));
			seamRules.Add(rule);
		}

		// The firewall rules for those ports are repointed at the WSL subnet, so the connections the seam makes from
		// inside WSL are let through.
		if (seamRules.Count > 0)
		{
			await RescopeSeamRulesAsync(await _wsl.DefaultRouteIpAsync(ct), seamRules, ct);
		}

		// The listen addresses are written before any proxy is added, so a failure partway through
		// still leaves a record for the next clear to sweep.
		await File.WriteAllLinesAsync(_proxyFile, proxies.Select(proxy => $"{proxy.ListenAddress}:{proxy.ListenPort}"), ct);

		foreach (var proxy in proxies)
		{
			(await Netsh.RawRunAsync([
				"interface", "portproxy", "add", "v4tov4",
				"listenaddress=" + proxy.ListenAddress,
				$"listenport={proxy.ListenPort}",
				"connectaddress=" + proxy.ConnectAddress,
				$"connectport={proxy.ConnectPort}",
			], ct)).EnsureOk();
			_logger.LogInformation(
				"Added port proxy {ListenAddress}:{ListenPort} -> {ConnectAddress}:{ConnectPort}",
				proxy.ListenAddress,
				proxy.ListenPort,
				proxy.ConnectAddress,
				proxy.ConnectPort);
		}
	}

	/// <summary>
	/// Repoints each of the Seam's inbound Windows Defender Firewall rules at the WSL subnet, logging the fix when a
	/// rule could not be scoped.
	/// </summary>
	private async Task RescopeSeamRulesAsync(string gateway, IEnumerable<string> rules, CancellationToken ct)
	{
		string? subnet;
		try
		{
			subnet = WslSubnet(gateway);
		}
		catch (NetworkInformationException e)
		{
			_logger.LogWarning(e, "Could not list network adapters to find the WSL subnet; seam firewall rules {Rules} may block PostgreSQL/ElasticSearch", string.Join(", ", rules));
			return;
		}

		if (subnet is null)
		{
			_logger.LogWarning(
				"No Windows adapter holds the WSL gateway {Gateway}; seam firewall rules {Rules} may block PostgreSQL/ElasticSearch. Set their remote address to the WSL subnet",
				gateway,
				string.Join(", ", rules));
			return;
		}

		foreach (var rule in rules)
		{
			var args = new[]
			{
				"advfirewall", "firewall", "set", "rule", "name=" + rule, "new", "remoteip=" + subnet,
			};
			NetshResult result;
			try
			{
				result = await Netsh.RawRunAsync(args, ct);
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				_logger.LogWarning(e, "Could not run netsh to scope firewall rule {Rule} to {Subnet}", rule, subnet);
				continue;
			}

			if (result.Ok)
			{
				_logger.LogInformation("Scoped firewall rule {Rule} to {Subnet}", rule, subnet);
			}
			else
			{
				_logger.LogWarning(
					"Could not scope firewall rule {Rule} to {Subnet}, so the seam is blocked: {Output}. Fix with: netsh {Command}",
					rule,
					subnet,
					(string.IsNullOrWhiteSpace(result.StdErr) ? result.StdOut : result.StdErr).Trim(),
					string.Join(' ', args.Select(arg => arg.Contains(' ') ? "\"" + arg + "\"" : arg)));
			}
		}
	}

	/// <summary>
	/// The subnet of the Windows adapter holding the WSL gateway address, as a CIDR. Null if nothing holds it.
	/// </summary>
	private static string? WslSubnet(string gateway)
	{
		// Only the first adapter address equal to the gateway counts; an unparsable gateway or an
		// IPv6 prefix outside 1 to 32 gives null.
		if (!IPAddress.TryParse(gateway, out var gatewayIp) ||
			NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
				.FirstOrDefault(address => address.Address.Equals(gatewayIp)) is not { } unicast ||
			unicast.PrefixLength is < 1 or > 32)
		{
			return null;
		}

		var mask = uint.MaxValue << 32 - unicast.PrefixLength;
		var network = BinaryPrimitives.ReadUInt32BigEndian(gatewayIp.GetAddressBytes()) & mask;
		var networkBytes = new byte[4];
		BinaryPrimitives.WriteUInt32BigEndian(networkBytes, network);
		return $"{new IPAddress(networkBytes)}/{unicast.PrefixLength}";
	}

	/// <summary>
	/// Deletes the portproxies recorded against the installation, without complaining about the ones already gone: an
	/// installation clears out whatever an earlier (or crashed) run left behind when it starts up.
	/// </summary>
	private async Task ClearProxiesAsync(CancellationToken ct)
	{
		if (!File.Exists(_proxyFile))
		{
			return;
		}

		foreach (var entry in await File.ReadAllLinesAsync(_proxyFile, ct))
		{
			// Entries are written as address:port, so anything that does not split into exactly
			// two parts is skipped rather than sent to netsh.
			var address = entry.Split(':');
			if (address.Length != 2)
			{
				continue;
			}

			var result = await Netsh.RawRunAsync([
				"interface", "portproxy", "delete", "v4tov4",
				"listenaddress=" + address[0],
				"listenport=" + address[1],
			], ct);
			// A failed delete is ignored, since the proxy may already be gone; only deletes that
			// went through are logged.
			if (result.Ok)
			{
				_logger.LogInformation("Deleted port proxy {Entry}", entry);
			}
		}
		// The record is deleted even when some deletes failed, so those proxies are not retried.
		File.Delete(_proxyFile);
	}

	public async Task StartAsync(CancellationToken ct = default)
	{
		// Docker has to be running in WSL before the proxies are set up, since they point at the
		// eth0 address of the running distro.
		await _wsl.EnsureDockerAsync(ct);
		await EnsureProxiesAsync(ct);

		(await _wsl.RunAsync(await ComposeArgsAsync(ct, "up", "-d"), ct)).EnsureOk();
	}

	public async Task StopAsync(CancellationToken ct = default)
	{
		try
		{
			(await _wsl.RunAsync(await ComposeArgsAsync(ct, "stop"), ct)).EnsureOk();
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Failed to stop compose project");
		}

		// Sweep for anything that is still there even if the compose project is already down.
		try
		{
			await ClearProxiesAsync(ct);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Failed to clear port proxies");
		}

		await _wsl.TerminateIfIdleAsync(ct);
	}

	public async Task<UnitState> GetStateAsync(CancellationToken ct = default)
	{
		if (!await _wsl.IsDistroUpAsync(ct))
		{
			return UnitState.Unstarted;
		}

		var ps = await _wsl.RunAsync(await ComposeArgsAsync(ct, "ps", "--all", "--format", "json"), ct);
		if (!ps.Ok)
		{
			return UnitState.Unstarted;
		}

		// The ps output is one JSON object per line. Containers are checked in order: any still
		// starting wins over any unhealthy or not running.
		var containers = ps.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries)
			.Select(line => JsonNode.Parse(line))
			.Select(node => (State: node?["State"]?.GetValue<string>(), Health: node?["Health"]?.GetValue<string>()))
			.ToList();
		// An empty project counts as unstarted, not healthy.
		if (containers.Count == 0)
		{
			return UnitState.Unstarted;
		}
		if (containers.Any(container => container.Health == "starting"))
		{
			return UnitState.Starting;
		}
		if (containers.Any(container => container.Health == "unhealthy" || container.State != "running"))
		{
			return UnitState.Unhealthy;
		}
		return UnitState.Healthy;
	}
}
