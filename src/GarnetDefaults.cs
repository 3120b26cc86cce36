/// <summary>Memory and index sizes for the Garnet cache.</summary>
internal static class GarnetDefaults
{
    /// <summary>
    /// Garnet takes sizes as strings with a unit suffix, e.g. 1g for one gigabyte.
    /// </summary>
    public const string Memory = "1g";
    public const string Index = "64m";
}
