/*
 * Starts the example host on a scenario, serves it through an in-memory test server, posts JSON
 * queries to the hydrometeo actions (rainEvents, rank, bias) and checks the JSON they return. Some
 * tests skip HTTP and call Rank, the manager or HydroMeteoManager.GetTargetData directly. Each
 * test starts its own host and disposes its app with await using. xUnit runs the tests of the
 * "host" collection one after another.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Example;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Hydrology.RainDetection;
using FendaVia.Influx.SpecializedRepositories;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FendaVia.Influx.Hydrology.Tests;

/// <summary>The module's web API (rainEvents, rank, bias) through the ASP.NET Core pipeline, and the verification rules behind rank and bias.</summary>
[Collection("host")]
public class WebApiTests
{
    /// <summary>
    /// Fixed UTC instant; the event times and query windows below are built as offsets from it.
    /// </summary>
    static readonly DateTime T0 = new(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// UseTestServer replaces the real server, so the address is never bound and requests go
    /// through the in-memory client. The host is returned too, for entity lookups and service
    /// resolution.
    /// </summary>
    static async Task<(Host Host, WebApplication App, HttpClient Client)> Serve(string scenario = "verification.json")
    {
        var host = TestHost.Start(scenario);
        var app = Program.CreateWebApplication(host, "http://127.0.0.1:0", web => web.UseTestServer());
        await app.StartAsync();
        return (host, app, app.GetTestClient());
    }

    /// <summary>
    /// First throws if no stored entity has this name, so the scenario must contain it.
    /// </summary>
    static Guid Id(Host host, string name) => host.Store.First(e => e.Name == name).Id;

    /// <summary>
    /// Asserts 200 before parsing, so an error response fails here instead of as a JSON parse
    /// error.
    /// </summary>
    static async Task<JsonElement> Post(HttpClient client, string action, object body)
    {
        var response = await client.PostAsJsonAsync("api/v1/hydrometeo/" + action, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// A 30-minute event at T0 with 6 mm, so the intensity is 6 mm over half an hour, which is 12
    /// mm/h.
    /// </summary>
    static RainEvent Event(Guid entity) => new()
    {
        EntityId = entity, StartTime = T0, EndTime = T0.AddMinutes(30), Duration = TimeSpan.FromMinutes(30), Accumulation = 6, Intensity = 12,
        ReturnPeriod = new ReturnPeriod { Label = "1 year" }
    };

    /// <summary>
    /// A window from one hour before T0 to one hour after, which encloses the event.
    /// </summary>
    static object RainEventsQuery(Guid entity) => new { entityId = entity, startTime = T0.AddHours(-1), endTime = T0.AddHours(1) };

    [Fact]
    public async Task RainEventsOfARainAreaWithAClassificationComeWithTheLegendInTheClassificationOrder()
    {
        var (host, app, client) = await Serve();
        await using var _ = app;
        var area = Id(host, "Verif");
        // Events are saved for two entities, so the single event returned shows that results are
        // filtered by entityId.
        host.Provider.GetRequiredService<IRainEventManager>().Save([Event(area), Event(Id(host, "Plain area"))]);

        var result = await Post(client, "rainEvents", RainEventsQuery(area));

        var e = Assert.Single(result.GetProperty("events").EnumerateArray());
        Assert.Equal(area, e.GetProperty("entityId").GetGuid());
        // The Duration TimeSpan is serialized as its "hh:mm:ss" string.
        Assert.Equal("00:30:00", e.GetProperty("duration").GetString());
        Assert.Equal((6.0, "mm"), (e.GetProperty("accumulation").GetDouble(), e.GetProperty("accumulationUnit").GetString()));
        Assert.Equal((12.0, "mm/h"), (e.GetProperty("intensity").GetDouble(), e.GetProperty("intensityUnit").GetString()));
        Assert.Equal("1 year", e.GetProperty("returnPeriod").GetString());
        Assert.Equal(["1 year #00ff00", "5 years #ff8000"],
            result.GetProperty("legend").EnumerateArray().Select(l => $"{l.GetProperty("label").GetString()} {l.GetProperty("color").GetString()}"));
    }

    [Theory]
    [InlineData("Plain area")] // a rain area without classification
    [InlineData("VM")] // an entity that is not a rain area
    [InlineData(null)] // an unknown id
    public async Task OtherEntitiesGetTheirEventsAndAnEmptyLegend(string name)
    {
        var (host, app, client) = await Serve();
        await using var _ = app;
        // A null name takes a fresh Guid that is not in the store, because Id would throw on it.
        var entity = name == null ? Guid.NewGuid() : Id(host, name);
        host.Provider.GetRequiredService<IRainEventManager>().Save([Event(entity)]);

        var result = await Post(client, "rainEvents", RainEventsQuery(entity));

        Assert.Equal(entity, Assert.Single(result.GetProperty("events").EnumerateArray()).GetProperty("entityId").GetGuid());
        Assert.Empty(result.GetProperty("legend").EnumerateArray());
    }

    [Theory]
    [InlineData("rainEvents")]
    [InlineData("rank")]
    [InlineData("bias")]
    public async Task ARequestWithoutAQueryIsABadRequest(string action)
    {
        var (_, app, client) = await Serve();
        await using var __ = app;

        // Posts with no body at all, so the request has no query to bind.
        var response = await client.PostAsync("api/v1/hydrometeo/" + action, null);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("The value 'query' is required.", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A six-hour window from T0 with a threshold of 8.
    /// </summary>
    static object VerificationQuery(Host host, string target, bool forecasts) => new
    {
        areaId = Id(host, "Verif"), sourceName = "Gauges", targetName = target, useForecastForTarget = forecasts, threshold = 8.0,
        startTime = T0, endTime = T0.AddHours(6)
    };

    /// <summary>
    /// Flattens each group to "name: v1 v2 …", formatting values with "0.##", so 1/3 prints as 0.33
    /// and 0.5 stays 0.5.
    /// </summary>
    static string[] Groups(JsonElement result) =>
        result.EnumerateArray().Select(g => g.GetProperty("name").GetString() + ": " + string.Join(" ", g.GetProperty("doubleValues").EnumerateArray().Select(v => v.GetProperty("value").GetDouble().ToString("0.##")))).ToArray();

    [Fact]
    public async Task RankCountsTheSpatialInputsForecastsPerLeadTime()
    {
        var (host, app, client) = await Serve();
        await using var _ = app;

        var result = await Post(client, "rank", VerificationQuery(host, "Radar", true));

        // A B C D per lead time; observed hours are sums of half-hourly gauge rain, threshold 8.
        Assert.Equal(["01:00:00: 2 0 0 1", "02:00:00: 1 0 0 2", "03:00:00: 0 1 1 1"], Groups(result));
        // Takes the first point of the third group, whose name is the 3 h lead time.
        var points = result[2].GetProperty("pointValues")[0].GetProperty("value");
        Assert.Equal((0.0, 9.0, 3.0), (points[0].GetProperty("x").GetDouble(), points[0].GetProperty("y").GetDouble(), points[0].GetProperty("offsetHours").GetDouble()));
    }

    /// <summary>
    /// With forecasts there is one group per lead time. Without them (Meteo) there is a single
    /// group named 00:00:00. The four shares in each row add up to 1, for example 0.6 + 0.2 + 0 +
    /// 0.2.
    /// </summary>
    [Theory]
    [InlineData("Radar", true, new[] { "01:00:00: 0.33 0.33 0.33 0", "02:00:00: 0.5 0 0 0.5", "03:00:00: 0 0.5 0.5 0" })]
    [InlineData("Meteo", false, new[] { "00:00:00: 0.6 0.2 0 0.2" })]
    public async Task BiasSharesErrorsWithin10_30_50AndAbovePerLeadTime(string target, bool forecasts, string[] expected)
    {
        var (host, app, client) = await Serve();
        await using var _ = app;

        Assert.Equal(expected, Groups(await Post(client, "bias", VerificationQuery(host, target, forecasts))));
    }

    [Fact]
    public async Task BiasAndRankReadObservationsUpToTheEndTimePlusTheLongestLeadTime()
    {
        var (host, app, client) = await Serve("bias.json");
        await using var _ = app;
        // The window ends at 09 h, but the expected values use observations up to 12 h, which is
        // the end plus the longest lead time of 3 h.
        var query = new { areaId = Id(host, "Bias"), sourceName = "Gauges", targetName = "Radar", useForecastForTarget = true, threshold = 8.0, startTime = T0.AddHours(-4), endTime = T0.AddHours(-1) };

        // Issued 06, 07, 09 h; observed hours 3, 9, 14, 6, 0 at 07-11 h and 5 at 12 h. Lead 3 h: 5 to 14 (64 %), 8 to 6 (33 %), 6 to 5 (20 %).
        Assert.Equal(["01:00:00: 0.33 0 0.33 0.33", "02:00:00: 0 0.5 0.5 0", "03:00:00: 0 0.33 0.33 0.33"], Groups(await Post(client, "bias", query)));
        // Rank, threshold 8: lead 2 h of the 07 h forecast (18.5) meets 14 at 09 h, lead 3 h of the 06 h one (5) meets 14 at 09 h.
        Assert.Equal(["01:00:00: 0 0 1 2", "02:00:00: 2 0 0 1", "03:00:00: 0 1 1 1"], Groups(await Post(client, "rank", query)));
    }

    [Fact]
    public void RankCountsHitsFalseAlarmsMissesAndCorrectNegatives()
    {
        // The counts match reading the first array as observations and the second as forecasts,
        // with values at or above 5 counting as rain. Pairs 0 and 2 are hits (A=2), pair 3 is a
        // false alarm (B=1), pairs 1 and 5 are misses (C=2), and pair 4 is a correct negative
        // (D=1). Pair 5 counts because 5 reaches the threshold.
        var rank = new Rank([6, 6, 6, 2, 2, 5], [5, 4, 9, 7, 1, 1], 5);

        Assert.Equal((2.0, 1.0, 2.0, 1.0), (rank.A, rank.B, rank.C, rank.D));
    }

    /// <summary>
    /// Makes one sample per hour from T0, in the order the values are given.
    /// </summary>
    static ScalarTimeSeries Hourly(params double[] values)
    {
        var series = new ScalarTimeSeries();
        series.SaveDataSamples(values.Select((v, i) => new DataSample<double>(T0.AddHours(i), v)));
        return series;
    }

    [Fact]
    public void BiasPutsErrorsOf5_20_40And80PercentInOneIntervalEach()
    {
        var manager = TestHost.Start("verification.json").Provider.GetRequiredService<IHydroMeteoManager>();

        // The errors are 5/100, 20/100, 40/100 and 80/100 over the four samples from T0 to T0+3h.
        // Each lands in its own interval, named by upper bounds 10, 30, 50 and 100, for a share of
        // 0.25 each.
        var result = manager.ComputeCatchmentBias(new HydroMeteoQuery(T0, T0.AddHours(3), Hourly(100, 100, 100, 100), Hourly(105, 120, 140, 180)));

        Assert.Equal(["10=0.25", "30=0.25", "50=0.25", "100=0.25"], Assert.Single(result).DoubleValues.Select(v => $"{v.Name}={v.Value}"));
    }

    [Fact]
    public void AnEmptyTargetGivesNoGroup()
    {
        var manager = TestHost.Start("verification.json").Provider.GetRequiredService<IHydroMeteoManager>();
        // The source has data but the target has no samples.
        var query = new HydroMeteoQuery(T0, T0.AddHours(3), Hourly(1, 2, 3), new ScalarTimeSeries());

        Assert.Empty(manager.ComputeRankBySubCatchment(query));
        Assert.Empty(manager.ComputeCatchmentBias(query));
    }

    [Fact]
    public void ResamplingSumsEachSamplesFollowingHour()
    {
        var target = new ScalarTimeSeries();
        // Samples are at 10:00, 10:30, 11:00 and 12:00.
        target.SaveDataSamples([new(T0, 1), new(T0.AddMinutes(30), 2), new(T0.AddMinutes(60), 4), new(T0.AddMinutes(120), 8)]);

        // The source is null here because only the target series is read.
        var result = HydroMeteoManager.GetTargetData(new HydroMeteoQuery(T0, T0.AddHours(2), null, target));

        // Each sample sums the samples in the hour starting at it, with the end excluded. At 10:00
        // that is 1+2=3, since 11:00 is not included. At 10:30 it is 2+4=6. At 11:00 it is 4 and
        // at 12:00 it is 8.
        Assert.Equal(["10:00=3", "10:30=6", "11:00=4", "12:00=8"], result.Select(r => $"{r.Key:HH:mm}={Assert.Single(r.Value).Value}"));
    }
}
