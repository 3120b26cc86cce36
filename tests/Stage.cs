using System.Diagnostics;
using Informer.Appliance;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Informer.Appliance.Tests;

/// <summary>
/// A test's own state folder for the stand-ins in stubs/, its own distro and its own install folder.
/// </summary>
internal sealed class Stage
{
	public const string ComposeFile = """
		services:
		  web:
		    image: nginx
		    environment:
		      - HTTP_PORT=${HTTP_PORT}
		      - HTTPS_PORT=${HTTPS_PORT}
		      - WINDOWS_HOST_IP=${WINDOWS_HOST_IP}
		    healthcheck:
		      test: ["CMD", "true"]
		  cache:
		    image: redis

		""";

	public Stage()
	{
		var root = Directory.CreateTempSubdirectory("appliance-test-").FullName;
		State = Path.Combine(root, "state");
		Install = Path.Combine(root, "install");
		Directory.CreateDirectory(State);
		Directory.CreateDirectory(Install);
		Environment.SetEnvironmentVariable("STUB_STATE", State);
		Environment.SetEnvironmentVariable("WSL_STUB_GATEWAY", null);
		Environment.SetEnvironmentVariable("WSL_STUB_ETH0", null);
		Wsl = new Wsl(Distro, NullLogger.Instance);
	}

	public string Distro { get; } = "distro-" + Guid.NewGuid().ToString("N")[..8];

	public string State { get; }

	public string Install { get; }

	public Wsl Wsl { get; }

	/// <summary>The distro's folder in the stand-ins' state.</summary>
	public string DistroState => Path.Combine(State, "distros", Distro);

	public bool DistroRunning => Lines(State, "running").Contains(Distro);

	/// <summary>The lines of a file, none when it is missing.</summary>
	public static string[] Lines(params string[] path)
	{
		var file = Path.Combine(path);
		return File.Exists(file) ? File.ReadAllLines(file) : [];
	}

	public static void Write(string text, params string[] path)
	{
		var file = Path.Combine(path);
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllText(file, text + "\n");
	}

	/// <summary>A container as an installer would have created it in the distro.</summary>
	public void Container(string name, string status, string health = "")
	{
		Write(status, DistroState, "containers", name, "status");
		Write(health, DistroState, "containers", name, "health");
	}

	public ContainerUnit Unit(string container) => new(Wsl, container, container, NullLogger.Instance);

	/// <summary>Stops the distro's VM, as a crash or <c>wsl --shutdown</c> would.</summary>
	public void Terminate() => Process.Start("wsl.exe", ["--terminate", Distro]).WaitForExit();
}
