/*
 * Runs the "RM" rainfall model on rainfall.json as a scheduled run, a user run over a range, a
 * tracker-driven recompute or an offline simulation, then checks the area rain series, the spans
 * saved and the execution records. A run returns the list of series with the start and end it
 * saved, which tests filter by series to check what was recomputed. Later tests call the
 * dependency map, the interval merge and the recompute item builder directly with hand-built
 * changes.
 */
using System.Globalization;
using Example;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.Rainfall.Execution;
using Xunit;

namespace FendaVia.Influx.Hydrology.Tests;

/// <summary>RainfallModel on example/scenarios/rainfall.json: A1 (gauges G1, G2) and A2 (gauge G2) linked to RM, A3 not linked.</summary>
[Collection("host")]
public class RainfallTests
{
    /// <summary>
    /// AdjustToUniversal keeps the parsed time in UTC.
    /// </summary>
    static DateTime T(string hhmm) => DateTime.Parse("2026-12-01T" + hhmm + ":00Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

    static RainfallModel Model(Host host) => host.Store.OfType<RainfallModel>().Single();

    static RainArea Area(Host host, string name) => host.Store.OfType<RainArea>().Single(a => a.Name == name);

    static ScalarTimeSeries Series(Host host, string name) => (ScalarTimeSeries)host.Scenario.Series[name];

    /// <summary>
    /// Returns null when the series has no sample at that time.
    /// </summary>
    static double? Value(ScalarTimeSeries series, string hhmm) => series.GetBestDataSamples(T(hhmm), T(hhmm), false).SingleOrDefault()?.Value;

    static List<(ITimeSeriesBase Series, DateTime Start, DateTime End)> Run(Host host, string now, TaskUserParameters parameters = null) =>
        host.Run(host.FindTask("RM"), host.CreateContext(T(now), parameters));

    [Fact]
    public void ScheduledRunOfTheRegisteredTaskSavesRawRainNetRainAndInputsPerArea()
    {
        var host = TestHost.Start("rainfall.json");
        var model = Model(host);
        Assert.Same(model, host.Tasks.Registrations.Single(r => r.Name == "RM").Task);
        var tracked = host.Tracker.Registrations[model.Id].Select(s => s.Id).OrderBy(i => i);
        // The model's tracker watches exactly the two gauge series and the meteo series.
        Assert.Equal(new[] { "G1 rain", "G2 rain", "Meteo" }.Select(n => Series(host, n).Id).OrderBy(i => i), tracked);

        Run(host, "11:00");

        var a1 = Area(host, "A1");
        var a2 = Area(host, "A2");
        // A1 = mean of G1 and G2, A2 = G2; after 10:45 the gauges have no data and the meteo input gives the value.
        Assert.Equal(new double?[] { 1.5, 4.5, 0.5, 3 }, new[] { "10:10", "10:20", "10:50", "11:15" }.Select(t => Value(a1.RawRainTimeSeries, t)));
        Assert.Equal(new double?[] { 1, 3, 0.5, 3 }, new[] { "10:10", "10:20", "10:50", "11:15" }.Select(t => Value(a2.RawRainTimeSeries, t)));
        // The scheduled run at 11:00 writes a single forecast, at 11:00.
        Assert.Equal(T("11:00"), a1.RawRainTimeSeries.GetAllForecastTimes(DateTime.MinValue, DateTime.MaxValue).Single());
        Assert.Equal(4.5, Value(a1.GetAttachedScalarTimeSeries("NetRain"), "10:20"));
        var setting = a1.GetAttachedProperty<RainSetting>();
        Assert.Equal(4.5, Value(setting.GetAttachedScalarTimeSeries(a1, "Gauges"), "10:20"));
        // At 10:20 the gauges give 4.5 and the meteo input 1, and the raw value follows the gauges
        // while they have data.
        Assert.Equal(1, Value(setting.GetAttachedScalarTimeSeries(a1, "Meteo"), "10:20"));
        // A3 is not linked to RM, so nothing is written for it.
        Assert.Empty(Area(host, "A3").RawRainTimeSeries.GetDataSamples(DateTime.MinValue, DateTime.MaxValue));
        var first = Assert.Single(host.Executions.Records);
        Assert.Equal((T("11:00"), TimeSpan.FromHours(1), true), (first.ForecastTime, first.Hindcast, first.Success));

        // The next scheduled run starts at the last execution's forecast time, not one spin-up back.
        Run(host, "11:30");
        // 11:30 minus 11:00 gives the 30-minute hindcast.
        Assert.Equal((T("11:30"), TimeSpan.FromMinutes(30)), (host.Executions.Records[^1].ForecastTime, host.Executions.Records[^1].Hindcast));
    }

    [Fact]
    public void ManualRunComputesTheUserRangeOnly()
    {
        var host = TestHost.Start("rainfall.json");
        var saved = Run(host, "11:00", new RainfallUserRunUserParameters { StartTime = T("10:15"), EndTime = T("10:30") });

        var raw = Area(host, "A2").RawRainTimeSeries;
        // Only the four steps 10:15 to 10:30 are written.
        Assert.Equal(new[] { 2.0, 3, 1, 0 }, raw.GetDataSamples(DateTime.MinValue, DateTime.MaxValue).Select(s => s.Value));
        Assert.Equal((T("10:15"), T("10:30")), saved.Where(s => s.Series == raw).Select(s => (s.Start, s.End)).Single());
        var record = Assert.Single(host.Executions.Records);
        // The forecast time is the range end, and 10:30 minus 10:15 gives the 15-minute hindcast.
        Assert.Equal((T("10:30"), TimeSpan.FromMinutes(15)), (record.ForecastTime, record.Hindcast));
    }

    [Theory]
    [InlineData("10:30", "10:15")]
    [InlineData("10:30", "10:30")]
    [InlineData("10:30", null)]
    public void ManualRunRefusesAnEndNotAfterTheStartOrInTheFuture(string start, string end)
    {
        var host = TestHost.Start("rainfall.json");
        // A null end stands for a time one day after the real clock.
        var parameters = new RainfallUserRunUserParameters { StartTime = T(start), EndTime = end == null ? DateTime.UtcNow.AddDays(1) : T(end) };

        Assert.Throws<ArgumentOutOfRangeException>(() => Run(host, "11:00", parameters));
        // A refused range records no execution.
        Assert.Empty(host.Executions.Records);
    }

    [Fact]
    public void TrackerChangesRecomputeOnlyTheChangedIntervalAndAreCommitted()
    {
        var host = TestHost.Start("rainfall.json");
        Run(host, "11:00");
        Series(host, "G1 rain").SaveDataSamples([new DataSample<double>(T("10:20"), 10), new DataSample<double>(T("10:30"), 4)]);

        var saved = Run(host, "11:00");

        var a1 = Area(host, "A1");
        // Only 10:20 to 10:30 changed, so only that span is saved.
        Assert.Equal((T("10:20"), T("10:30")), saved.Where(s => s.Series == a1.RawRainTimeSeries).Select(s => (s.Start, s.End)).Single());
        // A2 reads G2 only, so G1's change leaves it alone.
        Assert.DoesNotContain(saved, s => s.Series == Area(host, "A2").RawRainTimeSeries);
        // At 10:20, (10 + 3) / 2 = 6.5, with G2's 3 as seen in A2.
        Assert.Equal(new double?[] { 6.5, 1.5, 2 }, new[] { "10:20", "10:25", "10:30" }.Select(t => Value(a1.RawRainTimeSeries, t)));
        var record = host.Executions.Records[^1];
        // The record ends at the change's end, 10:30, ten minutes after its start.
        Assert.Equal((2, T("10:30"), TimeSpan.FromMinutes(10)), (host.Executions.Records.Count, record.ForecastTime, record.Hindcast));

        Run(host, "11:00");
        // A further run finds no change and adds no record.
        Assert.Equal(2, host.Executions.Records.Count);
    }

    [Fact]
    public void ChangesFarApartOnTwoSeriesAreRecomputedAsOneSpan()
    {
        var host = TestHost.Start("rainfall.json");
        Run(host, "11:00");
        Series(host, "G2 rain").SaveDataSamples([new DataSample<double>(T("10:05"), 1)]);
        Series(host, "Meteo").SaveDataSamples([new DataSample<double>(T("10:45"), 2)]);

        var saved = Run(host, "11:00");

        var record = host.Executions.Records[^1];
        // The two changes run from 10:05 to 10:45, which gives the 40-minute hindcast.
        Assert.Equal((T("10:45"), TimeSpan.FromMinutes(40), true), (record.ForecastTime, record.Hindcast, record.Success));
        Assert.Equal((T("10:05"), T("10:45")), saved.Where(s => s.Series == Area(host, "A2").RawRainTimeSeries).Select(s => (s.Start, s.End)).Single());
        Assert.Equal(1, Value(Area(host, "A2").RawRainTimeSeries, "10:05"));
    }

    [Theory]
    [InlineData(false, "10:00", 1)]
    [InlineData(true, "09:30", 0)]
    public void OfflineSimulationComputesTheRangeAndForecastsOnlyOutsideSingleStep(bool singleStep, string from, int forecasts)
    {
        var host = TestHost.Start("rainfall.json");
        var context = new OfflineSimulationExecutionContext
        {
            StartTime = T("10:30"), EndTime = T("11:00"), CurrentTime = T("11:00"), SingleStepMode = singleStep,
            EntityStore = host.Store, ServiceProvider = host.Provider, ModelExecutionRepository = host.Executions, ComputeDispatcherFactory = host.Dispatchers
        };

        Model(host).ExecuteOffline(context);

        var record = Assert.Single(host.Executions.Records);
        // The hindcast reaches back to 10:00 when not in single step and to 09:30 in single step,
        // giving 60 and 90 minutes.
        Assert.Equal((T("11:00"), T("11:00") - T(from)), (record.ForecastTime, record.Hindcast));
        var raw = Area(host, "A1").RawRainTimeSeries;
        Assert.Equal(3, Value(raw, "10:15"));
        // Only the run outside single step writes a forecast.
        Assert.Equal(forecasts, raw.GetAllForecastTimes(DateTime.MinValue, DateTime.MaxValue).Length);
    }

    [Theory]
    [InlineData(false, "12:00")]
    [InlineData(true, "11:00")]
    public void DisableForecastRecomputeDropsTheForecastOfTrackerRunsOnly(bool disable, string savedUntil)
    {
        var host = TestHost.Start("rainfall.json");
        Model(host).DisableForecastRecompute = disable;
        var first = Run(host, "11:00");
        // The first scheduled run saves up to 12:00 in both cases.
        Assert.Equal(T("12:00"), first.Where(s => s.Series == Area(host, "A1").RawRainTimeSeries).Max(s => s.End));
        Series(host, "Meteo").SaveDataSamples([new DataSample<double>(T("11:00"), 2)]);

        var recompute = Run(host, "11:00");

        // With the flag the tracker run stops at 11:00 and writes no forecast.
        Assert.Equal(T(savedUntil), recompute.Where(s => s.Series == Area(host, "A1").RawRainTimeSeries).Max(s => s.End));
    }

    [Fact]
    public void DependenciesSkipUnlinkedAreasListSharedSeriesOnceAndMatchSeriesById()
    {
        var host = TestHost.Start("rainfall.json");
        var dependency = new RainfallDependency(Model(host));
        dependency.RegisterDependencies(host.Store.OfType<RainArea>().ToArray());

        // G1, G2 and the meteo series are listed once each though A1 and A2 share G2 and the meteo
        // input.
        Assert.Equal(3, dependency.Series.Length);
        Assert.DoesNotContain(Series(host, "G3 rain"), dependency.Series);
        Assert.DoesNotContain(dependency.GetAreasInfluencedBySeries(Series(host, "Meteo")), i => i.Area.Name is "A3" or "Basin");
        var sameId = new ScalarTimeSeries { Id = Series(host, "G1 rain").Id };
        // A new series that only shares G1's id still finds A1, so lookup is by id.
        Assert.Equal(new[] { "A1" }, dependency.GetAreasInfluencedBySeries(sameId).Select(i => i.Area.Name));
        Assert.Equal(new[] { "A1", "A2" }, dependency.GetAreasInfluencedBySeries(Series(host, "G2 rain")).Select(i => i.Area.Name));
    }

    [Theory]
    [InlineData("10:00-10:20 10:10-10:30 11:00-11:10", "10:00-10:30 11:00-11:10")]
    [InlineData("10:00-10:10 10:10-10:20", "10:00-10:20")]
    [InlineData("10:00-10:10 10:30-10:40 10:05-10:35", "10:00-10:40")]
    public void ComputeIntervalsMergeOverlappingItems(string spans, string expected)
    {
        var host = TestHost.Start("rainfall.json");
        // Each "HH:mm-HH:mm" item becomes a computation on the first input.
        var items = spans.Split(' ').Select(s => new RainfallInputComputation(Model(host).Inputs[0], [], T(s[..5]), T(s[6..]))).ToArray();

        var intervals = Model(host).GetComputeInterval(items);

        // Spans that touch, such as 10:10 end and 10:10 start, merge too, and a span bridging two
        // others joins all three.
        Assert.Equal(expected, string.Join(" ", intervals.OrderBy(i => i.Start).Select(i => $"{i.Start:HH:mm}-{i.End:HH:mm}")));
    }

    [Theory]
    [InlineData("G1 rain", false, "10:35", "10:40", "10:30", "11:00", null)]
    [InlineData("G3 rain", false, "10:07", "10:12", "10:30", "11:00", null)]
    [InlineData("G1 rain", false, "10:07", "10:12", "10:30", "11:00", "10:05-10:15")]
    [InlineData("G1 rain", false, "10:20", "10:50", "10:30", "11:00", "10:20-10:30")]
    [InlineData("G1 rain", false, "10:00", "10:30", "12:00", "12:00", "10:00-10:30")]
    [InlineData("G1 rain", true, "10:00", "10:30", "12:00", "12:00", null)]
    [InlineData("G1 rain", true, "10:30", "11:30", "12:00", "12:00", "11:00-11:30")]
    public void RecomputeIntervalFollowsTheLastForecastAndTheRecomputeLimit(string series, bool limit, string start, string end, string lastForecast, string now, string expected)
    {
        var host = TestHost.Start("rainfall.json");
        var model = Model(host);
        model.LimitForecastRecompute = limit;
        model.MaxRecomputePeriod = TimeSpan.FromHours(1);
        var change = new TimeSeriesTrackerChange(Series(host, series), T(start), T(end));

        // Each case is one change, checked against the last forecast time and the run time.
        var items = model.GetRecomputeItems([change], T(lastForecast), host.CreateContext(T(now)));

        // A kept change gives one item per input.
        Assert.Equal(expected == null ? 0 : model.Inputs.Count, items.Length);
        // 10:07 to 10:12 widens to the 5-minute steps 10:05 to 10:15; a change past the last
        // forecast 10:30 is cut there or dropped; with the limit, one hour before 12:00 drops
        // 10:00 to 10:30 and cuts 10:30 to 11:30 to 11:00 to 11:30.
        Assert.All(items, i => Assert.Equal(expected, $"{i.StartTime:HH:mm}-{i.EndTime:HH:mm}"));
    }
}
