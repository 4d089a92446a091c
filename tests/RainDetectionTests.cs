/*
 * Checks rain event detection on area R1: raw rain samples are added, the detection task is run
 * through the host either from tracker changes or over a manual window, and the events are read
 * back through the registered IRainEventManager. The weather series gets 1 at each event start and
 * 0 thirty minutes, the settle time, after each end: 10:35 gives 11:05 and 12:20 gives 12:50.
 * Later tests call RainDetectionEngine directly on a 5-minute grid from 09:00 to 13:00 to check
 * merging, event ends, return periods and weather types.
 */
using Example;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.Hydrology.RainDetection;
using FendaVia.Influx.SpecializedRepositories;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FendaVia.Influx.Hydrology.Tests;

/// <summary>
/// Scenario raindetection.json: area R1 (main 10 min / 1.0, adjustment 10 min / 0.2, dry period 1 h, settle 30 min,
/// return periods at 10 and 20 min) whose raw rain is zero every 5 min from 09:00 to 13:00.
/// </summary>
[Collection("host")]
public class RainDetectionTests
{
    /// <summary>
    /// Builds an ISO 8601 UTC string for the test day from "HH:mm".
    /// </summary>
    static DateTime T(string hhmm) => Program.Utc($"2026-12-01T{hhmm}:00Z");

    // Two bursts: 10:10-10:30 (1, 2, 3, 2, 1) and 12:00-12:15 (1, 1.5, 2, 1).
    static readonly (string Time, double Value)[] Bursts =
        [("10:10", 1), ("10:15", 2), ("10:20", 3), ("10:25", 2), ("10:30", 1), ("12:00", 1), ("12:05", 1.5), ("12:10", 2), ("12:15", 1)];

    static (Host Host, RainArea Area, IRainEventManager Manager) Start()
    {
        var host = TestHost.Start("raindetection.json");
        // The manager comes from the service provider, so tests see the same instance the task
        // writes through.
        return (host, host.Store.OfType<RainArea>().Single(a => a.Name == "R1"), host.Provider.GetRequiredService<IRainEventManager>());
    }

    static void Add(RainArea area, params (string Time, double Value)[] samples) =>
        area.GetRawRainTimeSeries().SaveDataSamples(samples.Select(s => new DataSample<double>(T(s.Time), s.Value)).ToList());

    static RainEvent[] Events(IRainEventManager manager, RainArea area) =>
        manager.Read(new RainEventQuery(area.Id, DateTime.MinValue, DateTime.MaxValue));

    static string Weather(RainArea area) =>
        string.Join(" ", area.GetWeatherTimeSeries().GetDataSamples(T("09:00"), T("14:00")).Select(s => $"{s.Time:HH:mm}={s.Value}"));

    static void AssertTwoBurstEvents(RainEvent[] events)
    {
        Assert.Equal(2, events.Length);
        // 1 + 2 + 3 + 2 + 1 = 9; the intensity is the largest 5-minute sample in mm/h, 3 * 60 / 5
        // = 36.
        Assert.Equal((T("10:10"), T("10:35"), 9d, 36d), (events[0].StartTime, events[0].EndTime!.Value, events[0].Accumulation!.Value, events[0].Intensity!.Value));
        // The largest 10-minute sum is 2 + 3 = 5 and the largest 20-minute sum is 8.
        Assert.Equal(("5 years", 5d, 8d), (events[0].ReturnPeriod.Label, events[0].Accumulations[0].Accumulation!.Value, events[0].Accumulations[1].Accumulation!.Value));
        // 1 + 1.5 + 2 + 1 = 5.5, 2 * 12 = 24, and the dry period runs from 10:35 to 12:00, 85
        // minutes.
        Assert.Equal((T("12:00"), T("12:20"), 5.5, 24d, TimeSpan.FromMinutes(85)), (events[1].StartTime, events[1].EndTime!.Value, events[1].Accumulation!.Value, events[1].Intensity!.Value, events[1].DryPeriod!.Value));
        Assert.Equal("1 year", events[1].ReturnPeriod.Label);
    }

    [Fact]
    public void TrackerDrivenRunDetectsTheAddedBurstsAndCommitsTheChanges()
    {
        var (host, area, manager) = Start();
        var task = host.FindTask(HydrologyResources.RainDetection);

        // With only the scenario's zero samples the first run saves nothing.
        Assert.Empty(host.Run(task, host.CreateContext(T("10:00"))));
        Add(area, Bursts);
        Add(area, ("12:30", 0));
        host.Run(task, host.CreateContext(T("13:00")));

        AssertTwoBurstEvents(Events(manager, area));
        Assert.Equal("10:10=1 11:05=0 12:00=1 12:50=0", Weather(area));
        // A run at 13:01 finds no changes left and saves nothing.
        Assert.Empty(host.Run(task, host.CreateContext(T("13:01"))));
    }

    [Fact]
    public void ManualRunOverTheWindowGivesTheSameEventsAndLeavesTheChangesPending()
    {
        var (host, area, manager) = Start();
        var task = host.FindTask(HydrologyResources.RainDetection);
        Add(area, Bursts);
        // The task's default options are taken and only the window is changed.
        var parameters = (RainDetectionTaskUserParameters)((ITaskWithUserOptions)task).GetUserRunDefaultOptions();
        (parameters.StartTime, parameters.EndTime) = (T("09:00"), T("13:00"));

        host.Run(task, host.CreateContext(T("13:00"), parameters));

        AssertTwoBurstEvents(Events(manager, area));
        Assert.Equal("10:10=1 11:05=0 12:00=1 12:50=0", Weather(area));
        // A manual run leaves the tracker changes under this key uncommitted.
        Assert.NotEmpty(host.Tracker.GetChanges(new Guid("7F86E597-D284-4DE6-AE87-8E32509D5E5C")).Changes);
    }

    [Fact]
    public void AnEventStillOpenAtTheEndOfTheDataIsSavedWithoutEndAndClosedByTheNextRun()
    {
        var (host, area, manager) = Start();
        var task = host.FindTask(HydrologyResources.RainDetection);
        Add(area, Bursts);
        // At 12:15 the second burst has not ended yet.
        host.Run(task, host.CreateContext(T("12:15")));

        var open = Events(manager, area)[1];
        Assert.Equal((T("12:00"), null, null), (open.StartTime, open.EndTime, open.Accumulation));
        // No 0 follows 12:00 while that event stays open.
        Assert.Equal("10:10=1 11:05=0 12:00=1", Weather(area));

        Add(area, ("12:30", 0));
        // The zero at 12:30 lets the run at 13:00 find the end of the second burst.
        host.Run(task, host.CreateContext(T("13:00")));

        AssertTwoBurstEvents(Events(manager, area));
    }

    // The corrected 10:20 sample lies in the closed first event, whose end is found only past its stored end.
    [Fact]
    public void ACorrectedSampleInAClosedEventRebuildsItClosedAndTheNextRunKeepsEachEventOnce()
    {
        var (host, area, manager) = Start();
        var task = host.FindTask(HydrologyResources.RainDetection);
        Add(area, [.. Bursts, ("12:30", 0)]);
        host.Run(task, host.CreateContext(T("13:00")));

        // Raising 10:20 from 3 to 4 makes the first event's accumulation 10.
        Add(area, ("10:20", 4));
        host.Run(task, host.CreateContext(T("13:05")));
        Add(area, ("13:05", 0));
        host.Run(task, host.CreateContext(T("13:10")));

        var events = Events(manager, area);
        Assert.Equal(2, events.Length);
        Assert.Equal((T("10:35"), 10d), (events[0].EndTime!.Value, events[0].Accumulation!.Value));
        // The second event is still there once, with the same 85-minute dry period.
        Assert.Equal(TimeSpan.FromMinutes(85), events[1].DryPeriod);
    }

    [Fact]
    public void ManagerCreatesReadsResetsAndDeletesThroughTheRegisteredSingleton()
    {
        var (host, area, manager) = Start();
        Assert.Same(manager, host.Provider.GetRequiredService<IRainEventManager>());

        // A created event has a start but no end.
        var created = manager.Create(area.Id, T("14:00"));

        var read = Assert.Single(manager.Read(new RainEventQuery(area.Id, T("13:00"), T("15:00"))));
        Assert.Equal((created.Id, T("14:00"), (DateTime?)null), (read.Id, read.StartTime, read.EndTime));
        // A query ending at 13:59 stops before the 14:00 start.
        Assert.Empty(manager.Read(new RainEventQuery(area.Id) { EndTime = T("13:59") }));
        manager.Delete([created.Id]);
        Assert.Empty(manager.Read(new RainEventQuery(created.Id)));
    }

    [Fact]
    public void ResetClearsTheResultsButKeepsStartAndArea()
    {
        var (host, area, manager) = Start();
        Add(area, Bursts);
        Add(area, ("12:30", 0));
        host.Run(host.FindTask(HydrologyResources.RainDetection), host.CreateContext(T("13:00")));
        var detected = Events(manager, area)[0];

        manager.Reset(detected.Id);
        // Resetting an id with no event does not throw.
        manager.Reset(999);

        var reset = Assert.Single(manager.Read(new RainEventQuery(detected.Id)));
        Assert.Equal((area.Id, T("10:10")), (reset.EntityId, reset.StartTime));
        Assert.Equal((null, null, null, null, null, 0), (reset.EndTime, reset.Duration, reset.Accumulation, reset.Intensity, reset.ReturnPeriod.Label, reset.Accumulations.Count));
    }

    [Fact]
    public void CreateRefusesALocalTimeThenAnEmptyArea()
    {
        var (_, area, manager) = Start();

        // The first call also passes an empty area but gets the UTC error, so the time is checked
        // before the area.
        Assert.Equal(HydrologyResources.NoUtcTime, Assert.Throws<ArgumentException>(() => manager.Create(Guid.Empty, new DateTime(2026, 12, 1, 14, 0, 0, DateTimeKind.Local))).Message);
        Assert.Equal("areaId", Assert.Throws<ArgumentNullException>(() => manager.Create(Guid.Empty, T("14:00"))).ParamName);
        // Neither failed call leaves an event behind.
        Assert.Empty(Events(manager, area));
    }

    static RainEvent[] ComputeEvents(Host host, RainArea area, params (string Time, double Value)[] rain)
    {
        // 49 steps of 5 minutes cover 09:00 to 13:00; times not in the given rain get 0 from
        // FirstOrDefault.
        var samples = Enumerable.Range(0, 49).Select(i => T("09:00").AddMinutes(5 * i))
            .Select(t => new DataSample<double>(t, rain.Where(r => T(r.Time) == t).Select(r => r.Value).FirstOrDefault())).ToArray();
        var engine = new RainDetectionEngine(host.CreateContext(T("13:00")), host.Provider.GetRequiredService<IRainEventManager>());
        return engine.ComputeEvents(samples, area, T("09:00")).ToArray();
    }

    // The second burst's first window reaching the main threshold (0.4 x 3 in 10 min) starts at its first sample; the first
    // burst ends at 10:35. A gap below DryPeriod reopens the first event, a gap equal to or above it starts a second one.
    [Theory]
    [InlineData("11:30", 1)]
    [InlineData("11:35", 2)]
    [InlineData("12:00", 2)]
    public void BurstsCloserThanTheDryPeriodMergeAndAGapOfExactlyTheDryPeriodKeepsThemApart(string secondStart, int expected)
    {
        var (host, area, _) = Start();
        var start = T(secondStart);
        (string, double)[] second = [.. Enumerable.Range(0, 3).Select(i => (start.AddMinutes(5 * i).ToString("HH:mm"), 0.4))];

        var events = ComputeEvents(host, area, [.. Bursts.Take(5), .. second]);

        Assert.Equal(expected, events.Length);
        Assert.Equal(T("10:10"), events[0].StartTime);
        // The dry period is 1 h after 10:35, so 11:30 is a 55-minute gap and merges; when merged
        // the event ends 15 minutes after the second burst's start.
        Assert.Equal(expected == 1 ? start.AddMinutes(15) : T("10:35"), events[0].EndTime);
    }

    [Fact]
    public void TheEndIsOneAdjustmentDurationBeforeTheFirstDryDate()
    {
        var (host, area, _) = Start();
        // With 2.5 in 10 min the window at 10:40 (1 + 0 + 0) is the first dry one.
        area.GetAttachedProperty<RainSetting>().Classification.RainDetection.AdjustmentCriteria.Threshold = 2.5;

        var events = ComputeEvents(host, area, Bursts.Take(5).ToArray());

        // The first dry window is at 10:40, and one 10-minute adjustment duration earlier gives
        // 10:30.
        Assert.Equal(T("10:30"), Assert.Single(events).EndTime);
    }

    // Event 10:10-10:35: the largest 10 min sum is 5 ("5 years", rank 2) and the largest 20 min sum is 8 ("1 year", rank 1).
    [Theory]
    [InlineData(0, 10, "5 years")]
    [InlineData(20, 20, "1 year")]
    public void ReturnPeriodIsTheHighestRankOrTheReferencePeriod(int referenceMinutes, int expectedPeriod, string expectedLabel)
    {
        var (_, area, _) = Start();
        var table = area.GetAttachedProperty<RainSetting>().Classification.ReturnPeriod;
        table.PeriodReference = TimeSpan.FromMinutes(referenceMinutes);
        // The event covers the first burst only, without detection.
        var rainEvent = new RainEvent { StartTime = T("10:10"), EndTime = T("10:35"), Duration = TimeSpan.FromMinutes(25) };
        // The zero at 10:35 closes the samples at the event end.
        var samples = Bursts.Take(5).Append(("10:35", 0)).Select(s => new DataSample<double>(T(s.Item1), s.Item2)).ToArray();

        RainDetectionEngine.ComputeReturnPeriods(rainEvent, table, samples);

        // With no reference the highest rank wins; a 20-minute reference picks that period's label
        // instead.
        Assert.Equal((TimeSpan.FromMinutes(expectedPeriod), expectedLabel), (rainEvent.ReturnPeriod.AccumulationPeriod, rainEvent.ReturnPeriod.Label));
        Assert.Equal(["5 years", "1 year"], rainEvent.Accumulations.Select(a => a.Label));
    }

    [Fact]
    public void TypesAreTheShareOfEachModelGroupInTheWeatherTypeSeries()
    {
        var (host, area, manager) = Start();
        var types = new ScalarTimeSeries { Name = "types" };
        // Of the four type samples from 10:10 to 10:35, two are 1 and one is 2; the 7 counts in
        // the total but in neither group.
        types.SaveDataSamples([new(T("10:10"), 1), new(T("10:20"), 1), new(T("10:30"), 2), new(T("10:35"), 7)]);
        var setting = area.GetAttachedProperty<RainSetting>();
        setting.Classification.PCAModel = new PCAModel
        {
            WeatherTypeTimeSeries = types,
            Groups = [new PCAGroup { GroupType = PCAGroupType.Group1, Name = "Convective" }, new PCAGroup { GroupType = PCAGroupType.Group2, Name = "Frontal" }]
        };
        var rainEvent = new RainEvent { EntityId = area.Id, StartTime = T("10:10"), EndTime = T("10:35") };
        var samples = Bursts.Take(5).Select(s => new DataSample<double>(T(s.Time), s.Value)).ToArray();

        new RainDetectionEngine(host.CreateContext(T("13:00")), manager).ComputeIndicators(rainEvent, samples, setting);

        // 2 / 4 = 0.5 and 1 / 4 = 0.25.
        Assert.Equal([("Convective", 0.5), ("Frontal", 0.25)], rainEvent.Types.Select(t => (t.Name, t.Ratio)));
    }
}
