namespace Informer.Appliance;

/// <summary>
/// Something the supervisor starts and watches until it reports ready — a
/// container or a host process.
/// </summary>
public interface IManagedUnit
{
    /// <summary>The unit name.</summary>
    string Name { get; }

    /// <summary>Starts the unit if it is not already running.</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>Stops the unit if it is running.</summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>Where the unit is in its life cycle.</summary>
    Task<UnitState> GetStateAsync(CancellationToken ct = default);
}

/// <summary>Where a unit is in its life cycle.</summary>
public enum UnitState
{
    /// <summary>It has not been started.</summary>
    Unstarted,

    /// <summary>It is running but has not passed its health check.</summary>
    Starting,

    /// <summary>It is running and has passed its health check.</summary>
    Healthy,

    /// <summary>It is running but is failing its health check.</summary>
    Unhealthy,
}
