using CliWrap;
using CliWrap.Buffered;

namespace Informer.Appliance;

/// <summary>
/// A program that runs natively on Windows: a Node script and how it is run.
/// </summary>
public sealed class RoleSpec
{
	/// <summary>The name of the role.</summary>
	public string Name { get; set; } = null!; // required object member

	/// <summary>The script to run.</summary>
	public string Script { get; set; } = null!; // required object member

	/// <summary>The number of worker processes.</summary>
	public int? Workers { get; set; }

	/// <summary>A URL a worker answers on when it is up, if it has one.</summary>
	public string? HealthUrl { get; set; }

	/// <summary>The arguments given to the script after it, in order.</summary>
	public string[]? Args { get; set; }

	/// <summary>Extra environment variables for the workers.</summary>
	public Dictionary<string, string>? Env { get; set; }

	/// <summary>Directories to prepend to PATH.</summary>
	public string[]? PathPrepend { get; set; }

	/// <summary>The arguments given to Node before the script.</summary>
	public string[]? NodeArgs { get; set; }

	/// <summary>A memory limit for a worker, in bytes.</summary>
	public long? MaxMemoryBytes { get; set; }

	/// <summary>The name shown for the role.</summary>
	public string? DisplayName { get; set; }
}

/// <summary>
/// Runs <c>netsh</c>.
/// </summary>
public static class Netsh
{
	/// <summary>
	/// Runs netsh with the given arguments without failing on a non-zero exit code: the caller decides what the exit
	/// code and output mean.
	/// </summary>
	public static async Task<NetshResult> RawRunAsync(
		IReadOnlyList<string> args,
		CancellationToken ct = default)
	{
		var result = await Cli.Wrap("netsh.exe")
			.WithArguments(args)
			.WithValidation(CommandResultValidation.None)
			.ExecuteBufferedAsync(ct);
		return new NetshResult(result.ExitCode, result.StandardOutput, result.StandardError);
	}
}

public readonly record struct NetshResult(int ExitCode, string StdOut, string StdErr)
{
	/// <summary>
	/// Only exit code 0 counts as success, whatever the output says.
	/// </summary>
	public bool Ok => ExitCode == 0;

	public NetshResult EnsureOk()
	{
		if (!Ok)
		{
			throw new InvalidOperationException(
				$"netsh command failed (exit {ExitCode}): " + (string.IsNullOrWhiteSpace(StdErr) ? StdOut : StdErr).Trim());
		}
		return this;
	}
}
