/*
 * Checks Wsl's route and eth0 lookups and the EnsureOk failures of WslResult and NetshResult.
 */
namespace Informer.Appliance.Tests;

public sealed class WslTests
{
	[Fact]
	public async Task AnAddressLineWithoutItsKeyFailsWithTheOutput()
	{
		var stage = new Stage();
		// Empty values make the lookups' output lack the address, and each exception quotes that
		// output after the colon.
		Environment.SetEnvironmentVariable("WSL_STUB_GATEWAY", "");
		Environment.SetEnvironmentVariable("WSL_STUB_ETH0", "");

		var route = await Assert.ThrowsAsync<InvalidOperationException>(() => stage.Wsl.DefaultRouteIpAsync());
		Assert.Equal("the distro has no default route: default dev eth0 scope link", route.Message);
		var eth0 = await Assert.ThrowsAsync<InvalidOperationException>(() => stage.Wsl.Eth0IpAsync());
		Assert.Equal("eth0 has no IPv4 address: ", eth0.Message);
	}

	[Fact]
	public void EnsureOkThrowsWithStdErrElseStdOut()
	{
		static string Failure(Func<object> ensureOk) => Assert.Throws<InvalidOperationException>(ensureOk).Message;

		// EnsureOk trims its output and prefers stderr. When stderr is only whitespace it uses
		// stdout, so exit 2 with stderr " " gives "out".
		Assert.Equal("wsl command failed (exit 1): err", Failure(() => new WslResult(1, "out", " err\n").EnsureOk()));
		Assert.Equal("wsl command failed (exit 2): out", Failure(() => new WslResult(2, "out\n", " ").EnsureOk()));
		Assert.Equal("netsh command failed (exit 1): err", Failure(() => new NetshResult(1, "out", " err\n").EnsureOk()));
		Assert.Equal("netsh command failed (exit 2): out", Failure(() => new NetshResult(2, "out\n", " ").EnsureOk()));
	}
}
