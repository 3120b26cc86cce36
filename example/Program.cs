using Informer.Appliance;
using Microsoft.Extensions.Logging;

// The supervisor service's part: one Wsl for the distro, a ComposeUnit over the install folder and a ContainerUnit
// for each container named, all children of one NativeUnit, which the verb is run on.
if (args.Length < 3 || args[2] is not ("start" or "state" or "stop"))
{
	Console.Error.WriteLine("usage: dotnet run --project example -- DISTRO INSTALL_DIR start|state|stop [CONTAINER…]");
	return 1;
}

using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
var logger = loggerFactory.CreateLogger("Appliance");
var wsl = new Wsl(args[0], logger);
IManagedUnit[] children =
[
	new ComposeUnit(wsl, "compose", args[1], logger),
	.. args[3..].Select(container => new ContainerUnit(wsl, container, container, logger)),
];
using var appliance = new NativeUnit("appliance", children, logger);

switch (args[2])
{
	case "start":
		await appliance.StartAsync();
		Console.WriteLine(await appliance.GetStateAsync());
		break;
	case "state":
		Console.WriteLine(await appliance.GetStateAsync());
		break;
	case "stop":
		await appliance.StopAsync();
		break;
}
return 0;
