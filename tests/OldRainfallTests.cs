/*
 * Exercises the old rainfall model through a test host: each test starts a host from a scenario
 * file, runs the model at a UTC time on the test day, then reads the per-sub-catchment outputs,
 * the execution record and the CSV files written to the run directory. Run finds its record by
 * taking the highest record id before the run and returning the single record above it, so each
 * run it makes must add exactly one record. Other tests call the pluviometer assignation cache,
 * the distance and radar-cell helpers and the import service directly, without a run.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text;
using Example;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hydrology.Rainfall;
using FendaVia.Influx.Module;
using FendaVia.Influx.Spatial;
using Xunit;

namespace FendaVia.Influx.Hydrology.Tests;

/// <summary>
/// Tests sharing the xUnit "host" collection run one after another, never in parallel with each
/// other.
/// </summary>
[Collection("host")]
public class OldRainfallTests
{
    /// <summary>
    /// Scenario with the gauges only, used wherever a test needs the gauge path without radar
    /// fields.
    /// </summary>
    const string NoRadar = "oldrainfall-noradar.json";

    /// <summary>
    /// Every time in these tests is on the same UTC day, so T only varies the hour and minute.
    /// </summary>
    static DateTime T(int hour, int minute) => new(2026, 12, 1, hour, minute, 0, DateTimeKind.Utc);

    /// <summary>
    /// Single throws if the scenario holds no model or more than one, so each scenario must define
    /// exactly one.
    /// </summary>
    static OldRainfallModel Model(Host host) => host.Store.OfType<OldRainfallModel>().Single();

    static OldRainfallModelOutput Output(Host host, string name) => host.Store.OfType<OldRainfallModelOutput>().Single(o => o.Name == name);

    static ModelExecutionRecord Run(Host host, DateTime time, OldRainfallRunUserParameters parameters = null)
    {
        // DefaultIfEmpty keeps Max from throwing when no run has been recorded yet; the id taken
        // here is what lets the new record be told apart from older ones afterwards.
        var before = host.Executions.Records.Select(r => r.Id).DefaultIfEmpty().Max();
        host.Run(Model(host), host.CreateContext(time, parameters));
        return host.Executions.Records.Single(r => r.Id > before);
    }

    /// <summary>
    /// Reads the best samples from 00:00 to 23:00, keyed by time, with a flag telling forecast
    /// samples from observed ones; two samples at one time would make ToDictionary throw.
    /// </summary>
    static Dictionary<DateTime, (double Value, bool Forecast)> Samples(ScalarTimeSeries series) =>
        series.GetBestDataSamples(T(0, 0), T(23, 0), false).ToDictionary(s => s.Time, s => (s.Value, s.IsForecast()));

    static string[] Export(Host host, ModelExecutionRecord record, string file)
    {
        // The execution is built only to reach its RunDirectory, which depends on the record id
        // and the model, so the files of that exact run are read.
        var execution = new OldRainfallModelExecution { Id = record.Id, Model = Model(host) };
        return File.ReadAllLines(Path.Combine(execution.RunDirectory, file));
    }

    [Fact]
    public void RunMergesGaugesAndRadarPerSubCatchmentAndExportsTheAssignations()
    {
        var host = TestHost.Start();

        var record = Run(host, T(10, 50));

        Assert.True(record.Success);
        // A ten-minute forecast from 10:50 reaches 11:00, the last radar step checked below.
        Assert.Equal(TimeSpan.FromHours(1), record.Hindcast);
        Assert.Equal(TimeSpan.FromMinutes(10), record.Forecast);
        // SC1 centroid is on G1 (ratio 1); G2 (1574 m) and G3 (3975 m) weigh ~0.0006 and ~0.0003.
        var sc1 = Samples(Output(host, "SC1").RawRainTimeSeries);
        Assert.Equal((2.399, false), sc1[T(10, 15)]);
        // Radar: cells [0,0] and [0,1] cover half of SC1 each: (12 + 36) / 2 * 5 / 60; the missing cell at 11:00 adds nothing.
        Assert.Equal((2.0, true), sc1[T(10, 55)]);
        Assert.Equal((1.0, true), sc1[T(11, 0)]);
        // SC2: G1 and G2 at 787 m (ratio 1 each), G3 at 3896 m (ratio 0.202): (1.2 + 0.6 + 3 * 0.202) / 2.202.
        var sc2 = Output(host, "SC2");
        // Worked out, 2.406 / 2.202 = 1.0926, rounded to three decimals.
        Assert.Equal(1.093, Samples(sc2.RawRainTimeSeries)[T(10, 10)].Value);
        // At a gauge-only time the pluviometer series and the raw series hold the same value.
        Assert.Equal(1.093, Samples(sc2.PluviometerRainTimeSeries)[T(10, 10)].Value);
        // Radar samples exist only at the two forecast steps, 10:55 and 11:00.
        Assert.Equal([T(10, 55), T(11, 0)], Samples(sc2.RadarRainTimeSeries).Keys.Order());
        // Net rain: dry at 10:10, the initial loss 0.6 is taken from 1.093.
        Assert.Equal(0.493, Samples(sc2.NetRainTimeSeries)[T(10, 10)].Value);
        var radar = Export(host, record, "RadarAssignations.csv");
        // Each radar row pairs a sub-catchment with a grid cell and the share 0.5 used in the
        // radar mean above.
        Assert.Contains("SC1,45.004999999999995,5.005,0,0,0.5", radar);
        Assert.Contains("SC2,45.004999999999995,5.015,1,1,0.5", radar);
        var gauges = Export(host, record, "PluviometerAssignations.csv");
        // The last of the seven lines pairs SC2 with G3 at 3896.18 m, the distance behind the
        // 0.202 ratio.
        Assert.Equal(7, gauges.Length);
        Assert.StartsWith("SC2,45.004999999999995,5.015,G3,45.04,5.015,3896.18", gauges[6]);
    }

    [Fact]
    public void RunWithoutRadarUsesTheGaugesAloneAndDropsTheGaugeWithAFaultSample()
    {
        var host = TestHost.Start(NoRadar);

        var record = Run(host, T(10, 50));

        Assert.True(record.Success);
        // With no radar fields there is no forecast part in the run.
        Assert.Equal(TimeSpan.Zero, record.Forecast);
        var sc2 = Output(host, "SC2");
        // G3 has a fault sample of 1 at 10:30: SC2 is the plain mean of G1 and G2.
        Assert.Equal(0.9, Samples(sc2.RawRainTimeSeries)[T(10, 10)].Value);
        Assert.Empty(Samples(sc2.RadarRainTimeSeries));
        // The dropped gauge is also left out of the exported assignations.
        Assert.DoesNotContain(Export(host, record, "PluviometerAssignations.csv"), l => l.Contains(",G3,"));
        // The radar assignation file is still written but holds a single line.
        Assert.Single(Export(host, record, "RadarAssignations.csv"));
    }

    [Fact]
    public void ManualRunTakesItsForecastTimeAndHindcastInMinutesAndALaterRunRestartsFromTheLastOneMinusHindcastOffset()
    {
        var host = TestHost.Start(NoRadar);

        // The run happens at 12:00 but the user parameters set the forecast time to 10:50 and a
        // 30-minute hindcast.
        var manual = Run(host, T(12, 0), new OldRainfallRunUserParameters { TimeOfForecast = T(10, 50), HindcastMinutes = 30 });
        var next = Run(host, T(11, 0));

        Assert.Equal(T(10, 50), manual.ForecastTime);
        Assert.Equal(TimeSpan.FromMinutes(30), manual.Hindcast);
        // 10:50 minus 30 minutes gives 10:20, the first net rain sample.
        Assert.Equal(T(10, 20), Samples(Output(host, "SC1").NetRainTimeSeries).Keys.Min());
        // The run at 11:00 gets a 20-minute hindcast, so it starts at 10:40, ten minutes before
        // the manual run's forecast time.
        Assert.Equal(TimeSpan.FromMinutes(20), next.Hindcast);
    }

    [Theory]
    [InlineData(HindcastSource.Pluviometer, 0.0)]
    [InlineData(HindcastSource.Radar, 2.0)]
    public void HindcastOriginDecidesWhichSourceWinsAtACommonTime(HindcastSource origin, double expected)
    {
        var host = TestHost.Start();
        Model(host).HindCastOrigin = origin;

        // At 10:55 both gauge data and a radar field exist for SC1; the chosen origin keeps one of
        // them.
        Run(host, T(10, 55));

        var sc1 = Samples(Output(host, "SC1").RawRainTimeSeries);
        Assert.Equal(expected, sc1[T(10, 55)].Value);
        // At 11:00 only radar exists, so both cases give 1.0.
        Assert.Equal(1.0, sc1[T(11, 0)].Value);
    }

    [Theory]
    [InlineData(11, 0, 30, false)]
    [InlineData(10, 50, 5, false)]
    [InlineData(10, 50, 15, true)]
    public void RadarIsUsedOnlyWhenItsNewestSampleIsPastTheForecastTimeAndNotTooOld(int hour, int minute, int maximumAgeingMinutes, bool used)
    {
        var host = TestHost.Start();
        var model = Model(host);
        model.RadarMaximumForecastAgeing = TimeSpan.FromMinutes(maximumAgeingMinutes);
        // A 2 by 2 field with only cells [0,0] and [0,1] set; the other two stay null.
        var field = new SpatialField<double?>(2, 2);
        field[0, 0] = field[0, 1] = 12;
        // Fields for 10:55 and 11:00 issued at 10:40.
        model.RadarTimeSeries = new SpatialTimeSeries { SpatialGrid = model.RadarTimeSeries.SpatialGrid };
        model.RadarTimeSeries.Save([new DataSample<SpatialField>(T(10, 55), field), new DataSample<SpatialField>(T(11, 0), field)], T(10, 40));

        var record = Run(host, T(hour, minute));

        Assert.True(record.Success);
        // At 11:00 the newest field is not past the forecast time; at 10:50 the fields, issued at
        // 10:40, are ten minutes old, beyond a 5-minute limit but within 15.
        Assert.Equal(used ? TimeSpan.FromMinutes(10) : TimeSpan.Zero, record.Forecast);
        Assert.Equal(used ? 2 : 0, Samples(Output(host, "SC1").RadarRainTimeSeries).Count);
    }

    [Fact]
    public void RadarFieldsOffTheTimeStepAreProjectedOnTheStepTheyFallIn()
    {
        var host = TestHost.Start("oldrainfall-offstep-radar.json");

        var record = Run(host, T(10, 50));

        // Fields 12 at 10:57 and 24 at 11:02, times 5 / 60.
        Assert.True(record.Success);
        // 10:57 falls in the 10:55 step and 11:02 in the 11:00 step: 12 * 5 / 60 = 1 and 24 * 5 /
        // 60 = 2.
        Assert.Equal([(T(10, 55), 1.0), (T(11, 0), 2.0)], Samples(Output(host, "SC1").RadarRainTimeSeries).Select(s => (s.Key, s.Value.Value)).Order());
    }

    [Fact]
    public void SavingTheModelKeepsOnlyTheRainSeriesThatItsSaveOptionsAskFor()
    {
        var host = TestHost.Start();
        Model(host).SaveRadarRain = false;

        // Saving through the repository is what drops the series that the save options exclude.
        new ConfigurationRepository(host.Store).Save(Model(host));

        Assert.All(host.Store.OfType<OldRainfallModelOutput>(), o => Assert.Null(o.RadarRainTimeSeries));
        Assert.All(host.Store.OfType<OldRainfallModelOutput>(), o => Assert.NotNull(o.PluviometerRainTimeSeries));
    }

    [Fact]
    public void RadarLeftOutIsTracedWithTheRadarSeriesName()
    {
        var host = TestHost.Start();
        var trace = new StringWriter();
        var listener = new TextWriterTraceListener(trace);
        // The task's trace source is a private static field, so it is reached by reflection to
        // attach a listener.
        var source = (TraceSource)typeof(OldRainfallModel).Assembly.GetType("FendaVia.Influx.Hydrology.Rainfall.OldRainfallTask")!.GetField("TraceSource", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        source.Listeners.Add(listener);

        Run(host, T(11, 0));
        // The listener is removed right after the run so later tests do not write into this
        // writer.
        source.Listeners.Remove(listener);

        // A run at 11:00 leaves the radar out because its newest field is not past the forecast
        // time.
        Assert.Contains("Warning: 0 : Notify Event [Radar] no data (or data too old) for radar Radar" + Environment.NewLine, trace.ToString());
    }

    // SC2 raw rain 0.9, 1.8, 2.4, 1.5, 0.6 from 10:10; with a 5 min window the sum is the step before.
    // Row 1: 1.8 between the thresholds keeps it dry (loss 0.2), 1.5 keeps it wet (0.6 kept).
    // Row 2: 2.4 at InitialLooses makes it wet, 1.5 at DryWeatherThreshold makes it dry again (loss 0.9 > 0.6).
    [Theory]
    [InlineData(2.0, 0.9, new[] { 0, 0.7, 2.2, 1.5, 0.6 })]
    [InlineData(2.4, 1.5, new[] { 0, 0.3, 1.8, 1.5, 0 })]
    public void NetRainTurnsWetAtInitialLoosesAndDryAtOrBelowDryWeatherThresholdAndKeepsItsStateBetween(double initialLooses, double dryWeatherThreshold, double[] expected)
    {
        var host = TestHost.Start(NoRadar);
        var sc2 = Output(host, "SC2");
        sc2.DetectionWindowDuration = TimeSpan.FromMinutes(5);
        sc2.InitialLooses = initialLooses;
        sc2.DryWeatherThreshold = dryWeatherThreshold;

        Run(host, T(10, 50));

        var net = Samples(sc2.NetRainTimeSeries);
        // Indices 0 to 4 give the steps 10:10, 10:15, 10:20, 10:25 and 10:30.
        Assert.Equal(expected, Enumerable.Range(0, 5).Select(i => net[T(10, 10 + (5 * i))].Value));
    }

    [Fact]
    public void RunPrunesExecutionsOlderThanRunHistoryToKeep()
    {
        var host = TestHost.Start(NoRadar);
        Model(host).RunHistoryToKeep = TimeSpan.FromDays(1);

        // host.Run is called directly because the Run helper would fail when no record is left.
        host.Run(Model(host), host.CreateContext(T(10, 50)));

        // Even this run's own record is gone once the run has finished.
        Assert.Empty(host.Executions.Records);
    }

    [Fact]
    public void GaugeRatiosAreInverseDistancesAndTheMeanSkipsAGaugeLackingAStep()
    {
        var host = TestHost.Start(NoRadar);
        var context = host.CreateContext(T(10, 50));
        var gauges = Model(host).Pluviometers.ToArray();
        var cache = new OldRainfallTaskPluviometerAssignationCache(Model(host), context);
        // Assignations must be updated before GetRawRain can use the ratios.
        cache.UpdateAssignations(context, gauges);
        var data = new List<OldRainfallTaskPluviometerData>
        {
            new(gauges[0], [new DataSample<double>(T(10, 0), 2), new DataSample<double>(T(10, 5), 4)], true),
            new(gauges[1], [new DataSample<double>(T(10, 0), 4)], true),
            new(gauges[2], [new DataSample<double>(T(10, 0), 10), new DataSample<double>(T(10, 5), 10)], true)
        };

        // G2 has no sample at 10:05, so that step is the mean of G1 and G3 only.
        var rain = cache.GetRawRain(Output(host, "SC2"), data).ToDictionary(s => s.Time, s => s.Value);

        // Ratios 1, 1 and 787.079 / 3896.182 = 0.20201.
        Assert.Equal(Math.Round((2 + 4 + 10 * 0.20201288) / 2.20201288, 3), rain[T(10, 0)]);
        Assert.Equal(Math.Round((4 + 10 * 0.20201288) / 1.20201288, 3), rain[T(10, 5)]);
    }

    [Fact]
    public void HaversineDistanceOfOneDegreeOfLongitudeOnTheEquator()
    {
        var distance = OldRainfallTaskPluviometerAssignationCache.DistanceHelper.ComputeDistance(new Location(0, 0), new Location(0, 1));

        // On a sphere of radius 6378137 m one degree of arc is R * π / 180 = 111319.491 m.
        Assert.Equal(6378137 * Math.PI / 180, distance, 6);
        Assert.Equal(111319.491, distance, 3);
    }

    [Fact]
    public void RadarCellRatioIsTheShareOfTheSubCatchmentPixelsThatTheCellCovers()
    {
        static SpatialGridInfluxCell Cell(int column, double west, double east) => new()
        {
            Column = column,
            Vertices = [new Location(45.0, west), new Location(45.0, east), new Location(45.01, east), new Location(45.01, west)]
        };
        // Cells 0 and 1 split the sub-catchment's longitude range 5.0 to 5.01 in two; cell 2, at
        // 5.02 to 5.03, lies outside it.
        var grid = new SpatialGridInflux { Cells = [Cell(0, 5.0, 5.005), Cell(1, 5.005, 5.01), Cell(2, 5.02, 5.03)] };
        // The sub-catchment is drawn as a bitmap from its outline, and cell shares are counted in
        // its pixels.
        using var bitmap = BitmapHelper.DrawImageFromPoints([new Location(45.0, 5.0), new Location(45.0, 5.01), new Location(45.01, 5.01), new Location(45.01, 5.0)]);

        var assignations = AssignationHelper.SetRadarAssignation(bitmap, grid);

        // The cell wholly outside the sub-catchment's extent gets no assignation.
        Assert.Equal([0, 1], assignations.Select(a => a.Column));
        Assert.Equal(0.5, assignations[0].Ratio, 2);
        Assert.Equal(1.0, assignations.Sum(a => a.Ratio), 2);
    }

    [Fact]
    public void ImportSetsTheParametersOfMatchedOutputsAndReportsTheOthers()
    {
        var host = TestHost.Start();
        // The service comes from the "Rainfall" import registration and is created with nonPublic
        // true, so a non-public constructor can be used.
        var service = (IConfigurationImport)Activator.CreateInstance(EntityApplicationModuleInitializationContextExtension.ImportServices["Rainfall"], true)!;
        var context = new ConfigurationImportContext(host.Store);

        service.Update(context, Model(host).Id, File.ReadAllBytes(TestHost.Scenario("oldrainfall-import.xml")));

        var sc1 = Output(host, "SC1");
        Assert.Equal(TimeSpan.FromMinutes(90), sc1.DetectionWindowDuration);
        Assert.Equal(0.4, sc1.DryWeatherThreshold);
        Assert.Equal(1.5, sc1.InitialLooses);
        // SC2 keeps its scenario loss of 0.6 from the first test.
        Assert.Equal(0.6, Output(host, "SC2").InitialLooses);
        // Two messages are left in the import context.
        Assert.Equal(2, context.Messages.Count);
    }

    [Fact]
    public void ImportOfANonNumericParameterThrowsAndUpdatesNothing()
    {
        var host = TestHost.Start();
        var service = new OldRainfallModelImportService();
        var context = new ConfigurationImportContext(host.Store);
        var xml = "<Liste><Bassin_versant><Informations><Information Nom=\"Nom_Long\">SC1</Information></Informations>" +
                  "<Parametres><Parametre Nom=\"Pertes_initiales\">1.5 mm</Parametre></Parametres></Bassin_versant></Liste>";

        // "1.5 mm" is not a plain number, so parsing fails.
        Assert.Throws<FormatException>(() => service.Update(context, Model(host).Id, Encoding.UTF8.GetBytes(xml)));
        // The exception leaves SC1's scenario value 0.6 in place.
        Assert.Equal(0.6, Output(host, "SC1").InitialLooses);
    }
}
