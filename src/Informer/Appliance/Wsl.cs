using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;

namespace Informer.Appliance;

/// <summary>
/// A thin wrapper over <c>wsl.exe</c>: inside the distro we need the docker daemon and the distro's
/// IP; outside it we need to stop the distro when nothing in it is running.
/// </summary>
/// <remarks>
/// <c>--exec</c> is used throughout so command lines pass through without a login shell mangling
/// them.
/// </remarks>
public sealed class Wsl
{
    private readonly string _distro;
    private readonly ILogger _logger;

    public Wsl(string distro, ILogger logger)
    {
        _distro = distro;
        _logger = logger;
    }

    /// <summary>Indicates whether the distro is running.</summary>
    public async Task<bool> IsDistroUpAsync(CancellationToken ct = default)
    {
        // Each running distro name is on its own line. Lines are trimmed so a trailing carriage
        // return or padding doesn't defeat the case-insensitive name match.
        var result = await RawRunAsync(["--list", "--running", "--quiet"], ct);
        return result.Ok
            && result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Contains(_distro, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Starts the distro if it is stopped and brings the docker daemon up inside it.</summary>
    public async Task EnsureDockerAsync(CancellationToken ct = default)
    {
        // Boot the distro first, because the systemctl checks below run inside it and would also
        // start it, but without this log line.
        if (!await IsDistroUpAsync(ct))
        {
            _logger.LogInformation("Starting distro {Distro}", _distro);
            // Running a command inside the distro is what boots it.
            (await RunAsync(["dbus-launch", "true"], ct)).EnsureOk();
        }

        // A non-zero exit from is-active means the daemon isn't active, so it is started rather
        // than treated as an error.
        var docker = await RunAsync(["systemctl", "is-active", "--quiet", "docker"], ct);
        if (!docker.Ok)
        {
            _logger.LogInformation("Starting the docker daemon in {Distro}", _distro);
            (await RunAsync(["systemctl", "start", "docker"], ct)).EnsureOk();
        }
    }

    /// <summary>
    /// Terminates the distro if it is running and no container in it is up.
    /// </summary>
    public async Task TerminateIfIdleAsync(CancellationToken ct = default)
    {
        if (!await IsDistroUpAsync(ct))
        {
            return;
        }

        var containers = await RunAsync(["docker", "ps", "-q"], ct);
        // Terminate only when docker ps succeeded and listed no IDs. A failed or unreachable
        // daemon leaves the distro running, since that isn't proof of idleness.
        if (containers is { Ok: true, StdOut: var ids } && string.IsNullOrWhiteSpace(ids))
        {
            _logger.LogInformation("Terminating idle distro {Distro}", _distro);
            // The exit code is ignored; a failed terminate leaves the distro up until the next
            // call.
            await RawRunAsync(["--terminate", _distro], ct);
        }
    }

    /// <summary>
    /// The gateway of the distro's IPv4 default route.
    /// </summary>
    public async Task<string> DefaultRouteIpAsync(CancellationToken ct = default)
    {
        var result = (await RunAsync(["ip", "-4", "route", "show", "default"], ct)).EnsureOk();
        return FieldAfter(result.StdOut, "via")
            ?? throw new InvalidOperationException(
                $"the distro has no default route: {result.StdOut.Trim()}");
    }

    /// <summary>
    /// The first IPv4 address bound to the distro's <c>eth0</c>.
    /// </summary>
    public async Task<string> Eth0IpAsync(CancellationToken ct = default)
    {
        var result = (await RunAsync(["ip", "-4", "-o", "addr", "show", "eth0"], ct)).EnsureOk();
        var answer = FieldAfter(result.StdOut, "inet")
            ?? throw new InvalidOperationException($"eth0 has no IPv4 address: {result.StdOut.Trim()}");
        return answer.Split('/')[0];
    }

    /// <summary>The token following <paramref name="key"/> on an <c>ip -o</c> line, if any.</summary>
    private static string? FieldAfter(string output, string key)
    {
        // Read the value following the key rather than a fixed position — field positions wobble
        // with optional columns.
        var fields = output.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Only the first occurrence counts, so with several matching lines the first one wins.
        var index = Array.IndexOf(fields, key);
        // A key that ends the output has no value after it and yields null rather than an index
        // error.
        return index >= 0 && index + 1 < fields.Length ? fields[index + 1] : null;
    }

    /// <summary>A Windows path as the distro sees it, for mounting.</summary>
    public async Task<string> ToLinuxPathAsync(string windowsPath, CancellationToken ct = default)
    {
        var result = (await RunAsync(["wslpath", "-a", "-u", windowsPath], ct)).EnsureOk();
        return result.StdOut.Trim();
    }

    /// <summary>Runs a command inside the distro.</summary>
    public async Task<WslResult> RunAsync(IReadOnlyList<string> args, CancellationToken ct = default)
    {
        // Capacity 3 covers the -d, distro and --exec prefix ahead of the caller's arguments.
        var full = new List<string>(args.Count + 3) { "-d", _distro, "--exec" };
        full.AddRange(args);
        return await RawRunAsync(full, ct);
    }

    /// <summary>Runs <c>wsl.exe</c> with the given top-level arguments.</summary>
    private static async Task<WslResult> RawRunAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        // Validation is off so a non-zero exit comes back as a result. Callers choose between Ok
        // checks and EnsureOk.
        var result = await Cli.Wrap("wsl.exe")
            .WithArguments(args)
            // UTF-8 so any output we read back carries real text rather than UTF-16.
            .WithEnvironmentVariables(env => env.Set("WSL_UTF8", "1"))
            .WithValidation(CommandResultValidation.None)
            .ExecuteBufferedAsync(ct);
        return new WslResult(result.ExitCode, result.StandardOutput, result.StandardError);
    }
}

/// <summary>The outcome of a <c>wsl.exe</c> command.</summary>
public readonly record struct WslResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>Indicates whether the command succeeded.</summary>
    public bool Ok => ExitCode == 0;

    /// <summary>Throws unless the command succeeded.</summary>
    public WslResult EnsureOk() => Ok
        ? this
        : throw new InvalidOperationException(
            $"wsl command failed (exit {ExitCode}): {(string.IsNullOrWhiteSpace(StdErr) ? StdOut : StdErr).Trim()}");
}
