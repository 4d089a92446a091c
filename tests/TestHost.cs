using Example;

namespace FendaVia.Influx.Hydrology.Tests;

/// <summary>Starts the example host, as the program does, on a scenario of example/scenarios.</summary>
public static class TestHost
{
    public static string Scenario(string name) =>
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "example", "scenarios", name);

    public static Host Start(string scenario = "basin.json") => Host.Start(Scenario(scenario));
}
