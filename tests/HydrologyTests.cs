/*
 * Exercises the hydrology model both through the host and directly through its compute engine:
 * scheduled runs, hot and cold starts, XML parameter imports, recorded failures and the check that
 * a hot-start file still fits. Start opens hydrology.json and, unless given null, imports an XML
 * file through the import service registered under "Hydrology". Model, Output and Fault read back
 * the single model, an output by name and the fault value at a time. Run executes task HM as the
 * host does and returns the last execution record, together with a reader for an output's flow
 * over the span that the run saved.
 */
using System.Text;
using Example;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hydrology.Hydrologic;
using FendaVia.Influx.Module;
using Xunit;

namespace FendaVia.Influx.Hydrology.Tests;

/// <summary>Runs and imports of the hydrology model on example/scenarios/hydrology.json (SC1: 1 mm per 5 min from 10:10 to 10:50).</summary>
[Collection("host")]
public class HydrologyTests
{
    /// <summary>
    /// Every time is UTC on one fixed day, so the HotStartupTime text and the hot-start file name
    /// can be compared literally.
    /// </summary>
    static readonly DateTime Day = new(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    static DateTime At(int hour, int minute) => Day.AddHours(hour).AddMinutes(minute);

    /// <summary>
    /// Passing null skips the import and leaves the outputs with the parameters the scenario gives
    /// them.
    /// </summary>
    static Host Start(string importFile = "hydrology-import.xml")
    {
        var host = TestHost.Start("hydrology.json");
        if (importFile != null)
            Import(host, File.ReadAllBytes(TestHost.Scenario(importFile)));
        return host;
    }

    static ConfigurationImportContext Import(Host host, byte[] content)
    {
        // The true argument lets Activator use a non-public constructor. Update writes the file's
        // parameters into the store for this model, and the context collects the messages that the
        // import reports.
        var service = (IConfigurationImport)Activator.CreateInstance(EntityApplicationModuleInitializationContextExtension.ImportServices["Hydrology"], true)!;
        var context = new ConfigurationImportContext(host.Store);
        service.Update(context, Model(host).Id, content);
        return context;
    }

    static HydrologyModel Model(Host host) => host.Store.OfType<HydrologyModel>().Single();

    static double Fault(Host host, DateTime time) => Model(host).FaultTimeSeries.GetDataSamples(time, time).Single().Value;

    static HydrologyModelOutput Output(Host host, string name) => Model(host).GetOutputs(host.Store).Single(o => o.Name == name);

    /// <summary>Runs the model as the host does; returns the execution record and the flow samples that the run saved per output.</summary>
    static (ModelExecutionRecord Record, Func<string, DataSample<double>[]> Flow) Run(Host host, DateTime time, HydrologyRunUserParameters parameters = null)
    {
        // saved stays empty when the run throws, so after a failed run the flow reader has no
        // ranges and Min throws. Failure tests use only Record.
        var saved = new List<(ITimeSeriesBase Series, DateTime Start, DateTime End)>();
        try
        {
            saved = host.Run(host.FindTask("HM"), host.CreateContext(time, parameters));
        }
        catch (InvalidOperationException)
        {
            // The failure is recorded on the execution.
        }

        // The reader reads from the earliest saved start to the latest saved end of that output's
        // flow series, so it returns exactly what the run wrote.
        return (host.Executions.Records.Last(), name =>
        {
            var series = Output(host, name).FlowTimeSeries;
            var ranges = saved.Where(s => s.Series == series).ToList();
            return series.GetBestDataSamples(ranges.Min(r => r.Start), ranges.Max(r => r.End), false);
        });
    }

    [Fact]
    public void ScheduledRunComputesTheFlowOfEachSubCatchmentAndStoresTheHotStartTime()
    {
        var host = Start();

        var (record, flow) = Run(host, At(10, 30));

        Assert.True(record.Success, record.Errors);
        // A 30-minute hindcast and forecast around 10:30 give 13 five-minute samples, from 10:00
        // to 11:00. The stored hot start time is 10:20.
        Assert.Equal(TimeSpan.FromMinutes(30), record.Hindcast);
        Assert.Equal(TimeSpan.FromMinutes(30), record.Forecast);
        Assert.Equal("2026-12-01T10:20:00Z", (string)record.ExtraInformation.Attribute("HotStartupTime"));
        Assert.Equal(0, Fault(host, At(10, 30)));
        var sc1 = flow("SC1");
        Assert.Equal(At(10, 0), sc1[0].Time);
        Assert.Equal(13, sc1.Length);
        // Before the rain, SC1 flows at its dry weather flow of 0.1. At 10:10 (index 2) the first
        // rainy step adds 0.6, which is half of 12 mm/h × 36 ha × 10 / 3600 = 1.2, times the
        // factor (1 − e^−0.5)^3.
        Assert.Equal(0.1, sc1[0].Value, 6);
        Assert.Equal(0.1 + 0.6 * Math.Pow(1 - Math.Exp(-0.5), 3), sc1[2].Value, 6);
        // The hot-start file goes under DataDirectory/Hydrology/HM, in a folder named by the
        // record id padded to eight digits, and the file is named by the hot start time.
        Assert.True(File.Exists(Path.Combine(InfluxEnvironment.DataDirectory, "Hydrology", "HM", $"{record.Id:00000000}", "2026-12-01-10-20-00.hydrology")));
        // SC2: derived K is tiny, so flow follows the rain at once: 6 mm/h x 0.8 x 0.4 x 18 ha x 10 / 3600 + 0.05.
        Assert.Equal(0.05 + 6 * 0.8 * 0.4 * 18 * 10 / 3600, flow("SC2")[2].Value, 6);
    }

    [Fact]
    public void ImportUpdatesTheOutputsMatchedByTag()
    {
        var host = Start(null);

        var context = Import(host, File.ReadAllBytes(TestHost.Scenario("hydrology-import.xml")));

        var sc1 = Output(host, "SC1");
        Assert.Equal((3, 36.0, 1.5, 0.02, 0.5, 1.0, 0.1, 30.0), (sc1.NumberOfLinearStorage, sc1.Surface, sc1.LengthFactor, sc1.SlopeFactor, sc1.ImperviousFactor, sc1.ReductionFactor, sc1.DryWeatherFlow, sc1.KFactor));
        Assert.Equal(18, Output(host, "SC2").Surface);
        Assert.Equal([HydrologyResources.DetectedCatchmentsInFile.FormatCurrentCulture(2)], context.Messages);
    }

    [Fact]
    public void SecondRunHotStartsFromTheStoredStateAndContinuesTheFirstRun()
    {
        var host = Start();
        // Only the first run's SC1 flow from 10:25 on is kept. A hot-started second run has to
        // reproduce it to nine decimals.
        var first = Run(host, At(10, 30)).Flow("SC1").Where(s => s.Time >= At(10, 25));

        var (record, flow) = Run(host, At(10, 40));

        Assert.True(record.Success, record.Errors);
        // The hot-started run at 10:40 computes from the stored 10:20 state, so its first saved
        // sample is at 10:25, the step after the hot start.
        Assert.Equal(TimeSpan.FromMinutes(15), record.Hindcast);
        var second = flow("SC1");
        Assert.Equal(At(10, 25), second[0].Time);
        Assert.Equal(first.Select(s => Math.Round(s.Value, 9)), second.Select(s => Math.Round(s.Value, 9)));
    }

    [Fact]
    public void ColdStartIgnoresThePreviousRunAndStartsFromEmptyStorages()
    {
        var host = Start();
        Run(host, At(10, 30));
        // The parameters start from the model's defaults. ColdStart is set so that the hot-start
        // file written by the first run is not used.
        var parameters = (HydrologyRunUserParameters)Model(host).GetUserRunDefaultOptions();
        (parameters.TimeOfForecast, parameters.ColdStart, parameters.HindcastMinutes) = (At(10, 40), true, 5);

        var (record, flow) = Run(host, At(10, 40), parameters);

        Assert.True(record.Success, record.Errors);
        var sc1 = flow("SC1");
        Assert.Equal(At(10, 25), sc1[0].Time);
        // Empty storages: the first rainy step gives what the first run gave at 10:10, not its 10:25 value.
        Assert.Equal(0.1 + 0.6 * Math.Pow(1 - Math.Exp(-0.5), 3), sc1[0].Value, 6);
    }

    [Fact]
    public void HotStartFileThatNoLongerFitsIsIgnoredAndTheRunSpinsUpAsAColdRun()
    {
        // cold is a reference run on a fresh host that imported the two-storage parameters before
        // any run. The second host wrote its hot-start file with three storages and then
        // re-imports, so its stored state no longer fits.
        var cold = Run(Start("hydrology-import-2-storages.xml"), At(10, 40));
        var host = Start();
        Run(host, At(10, 30));
        Import(host, File.ReadAllBytes(TestHost.Scenario("hydrology-import-2-storages.xml")));

        var (record, flow) = Run(host, At(10, 40));

        Assert.True(record.Success, record.Errors);
        // The full spin-up: from the time of forecast minus SpinupDuration (30 minutes), not the hot start, on the rain of that period.
        Assert.Equal(TimeSpan.FromMinutes(30), record.Hindcast);
        Assert.Equal(At(10, 10), flow("SC1")[0].Time);
        // Both catchments have to match the reference run sample for sample, in time and value.
        Assert.All(new[] { "SC1", "SC2" }, name => Assert.Equal(cold.Flow(name).Select(s => (s.Time, s.Value)), flow(name).Select(s => (s.Time, s.Value))));
    }

    [Theory]
    [InlineData(null, 10, 30, "[KFactor] must be between +-1")]
    [InlineData("hydrology-import.xml", 11, 40, "Hydrology model has no rainfall input for catchment SC2")]
    public void FailuresAreRecordedOnTheExecutionAndTheFaultSeries(string importFile, int hour, int minute, string error)
    {
        // Without an import, the scenario's parameters fail the K factor check at 10:30. With the
        // import, a run at 11:40 fails because SC2 has no rain input. The sample saved at 11:40
        // gives SC1 rain at that time, so SC2 is the only catchment lacking it.
        var host = Start(importFile);
        ((ScalarTimeSeries)host.Scenario.Series["SC1 rain"]).SaveDataSamples([new DataSample<double>(At(11, 40), 0)]);

        var record = Run(host, At(hour, minute)).Record;

        Assert.False(record.Success);
        Assert.StartsWith("System.InvalidOperationException: " + error, record.Errors);
        // A failed run writes 1 to the fault series at the run time. The successful run above left
        // 0 there.
        Assert.Equal(1, Fault(host, At(hour, minute)));
    }

    [Fact]
    public void ConstantRainRisesTowardsRainTimesSurfacePlusDryWeatherFlow()
    {
        // Constant rain of 1 mm per 5 minutes is 12 mm/h. On 36 ha this gives a steady flow of 12
        // × 36 × 10 / 3600 = 1.2, which sits on top of the dry weather flow of 0.1.
        var output = new HydrologyModelOutput { Surface = 36, DryWeatherFlow = 0.1, KFactor = 30, NumberOfLinearStorage = 3 };
        var rain = Enumerable.Range(0, 40).Select(i => new DataSample<double>(Day.AddMinutes(5 * i), 1.0)).ToArray();
        var item = new HydrologyComputeItem(output, rain);
        var engine = new HydrologyComputeEngine(Day, Day.AddMinutes(5 * 39), TimeSpan.FromMinutes(5), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), [item]);

        engine.Execute(CancellationToken.None, new TaskProgress());

        var flow = item.ComputedFlow.Select(s => s.Value).ToArray();
        // Flow has to rise strictly at every step, stay below this limit and reach it to three
        // decimals by the 40th step.
        var limit = 12 * 36 * 10 / 3600.0 + 0.1;
        Assert.Equal(0.1 + 1.2 * Math.Pow(1 - Math.Exp(-0.5), 3), flow[0], 9);
        Assert.All(flow.Zip(flow.Skip(1)), p => Assert.True(p.Second > p.First && p.Second < limit));
        Assert.Equal(limit, flow[^1], 3);
    }

    [Theory]
    [InlineData(0, 0, true)]
    [InlineData(1, 0, false)]
    [InlineData(0, 0.001, false)]
    public void HotStartFileFitsOnlyTheSameStoragesAndGeometry(int moreStorages, double shift, bool valid)
    {
        var host = Start();
        var items = Model(host).GetOutputs(host.Store).Select(o => new HydrologyComputeItem(o, [])).ToList();
        // Each item's hot-start values are set to 0.5, 1.5, 2.5, … by index, so SC1, with three
        // storages, reads back [0.5, 1.5, 2.5].
        items.ForEach(i => i.HotstartValues = i.HotstartValues.Select((_, n) => n + 0.5).ToArray());
        var file = Path.GetTempFileName();
        new HydrologyComputeHotStartFile(items).Save(file);
        // After saving, the test changes either SC2's storage count or SC1's first point latitude
        // by 0.001. The items are then rebuilt from the changed outputs.
        Output(host, "SC2").NumberOfLinearStorage += moreStorages;
        var point = Output(host, "SC1").SubCatchment.Points[0];
        Output(host, "SC1").SubCatchment.Points[0] = new FendaVia.Em2s.Location(point.Latitude + shift, point.Longitude);
        var reloaded = Model(host).GetOutputs(host.Store).Select(o => new HydrologyComputeItem(o, [])).ToList();
        var hotStart = new HydrologyComputeHotStartFile(reloaded);

        // Any change must make IsFileValid false and make Load throw NotSupportedException. An
        // unchanged model must load the saved values back into the storages.
        Assert.Equal(valid, hotStart.IsFileValid(file));
        if (valid)
        {
            hotStart.Load(file);
            Assert.Equal([0.5, 1.5, 2.5], reloaded[0].LinearStorageValues);
        }
        else
            Assert.Throws<NotSupportedException>(() => hotStart.Load(file));
    }

    [Fact]
    public void ImportMatchesTrimmedTagsIgnoringCaseFirstMatchWinsAndReportsTheRest()
    {
        var host = Start(null);
        // Entry builds one catchment element with a long name, a surface of 12.5 and the given
        // parameters only.
        static string Entry(string name, string parameters) =>
            $"<Bassin_versant><Informations><Information Nom=\"Nom_Long\">{name}</Information><Information Nom=\"Surface\">12.5</Information></Informations><Parametres>{parameters}</Parametres></Bassin_versant>";
        // " sc1 " has to match SC1 after trimming and ignoring case, and it wins over the later
        // "SC1" entry, so SC1 gets 4 storages and not 7. SC9 matches no output, and the name is
        // blank in the last entry.
        var xml = "<Liste>" + Entry(" sc1 ", "<Parametre Nom=\"Nb_reservoirs\">4</Parametre>") + Entry("SC1", "<Parametre Nom=\"Nb_reservoirs\">7</Parametre>") +
                  Entry("SC9", "") + Entry(" ", "") + "</Liste>";

        var context = Import(host, Encoding.UTF8.GetBytes(xml));

        var sc1 = Output(host, "SC1");
        Assert.Equal(4, sc1.NumberOfLinearStorage);
        Assert.Equal(12.5, sc1.Surface);
        // Parameters missing from the file are copied as zero over the defaults of 1.
        Assert.Equal((0.0, 0.0, 0.0, 0.0), (sc1.ImperviousFactor, sc1.ReductionFactor, sc1.KFactor, sc1.DryWeatherFlow));
        // SC2 appears nowhere in the file and keeps its single storage.
        Assert.Equal(1, Output(host, "SC2").NumberOfLinearStorage);
        // The import reports three detected catchments, not four, plus one CatchmentNotProcessed
        // message.
        Assert.Equal([HydrologyResources.DetectedCatchmentsInFile.FormatCurrentCulture(3), HydrologyResources.CatchmentNotProcessed], context.Messages);
    }
}
