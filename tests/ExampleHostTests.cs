/*
 * Starts the example host and program on basin.json and checks what the modules register at start:
 * scheduled tasks and their tracking, services, import services, configurator types, form
 * metadata, the menu entry, hierarchy extenders and the outputs completed on save. Variant writes
 * a changed copy of the scenario so that a test can start a host with one model edited or removed.
 * RunProgram captures what Program.Main prints by swapping Console.Out.
 */
using System.Text.Json.Nodes;
using Example;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Hydrology.Menu;
using FendaVia.Influx.Hydrology.RainDetection;
using FendaVia.Influx.Module;
using Lordetro.Em2s.Application.Web.API.Abstractions.Menu;
using Lordetro.Em2s.Configuration.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FendaVia.Influx.Hydrology.Tests;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel. HydrologyTests shares this
/// collection, and these tests redirect the process-wide console and read static registries such as
/// ImportServices.
/// </summary>
[Collection("host")]
public class ExampleHostTests
{
    /// <summary>The sample scenario with its models changed; returns the path of the changed copy.</summary>
    static string Variant(Action<JsonArray> changeModels)
    {
        // The null-forgiving operators mean that a scenario without a models array fails here with
        // a NullReferenceException. Each variant goes to a new GUID-named temp file, so one
        // variant never overwrites another.
        var json = JsonNode.Parse(File.ReadAllText(TestHost.Scenario("basin.json")))!;
        changeModels(json["models"]!.AsArray());
        var path = Path.Combine(Path.GetTempPath(), $"scenario-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json.ToJsonString());
        return path;
    }

    /// <summary>Runs the example program; returns its exit code and the lines it printed.</summary>
    static (int Code, string[] Lines) RunProgram(params string[] args)
    {
        // The old writer is kept and restored in finally, so the console stays as it was for later
        // tests even when Main throws.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // Output is split on Environment.NewLine with empty entries dropped, so blank printed
            // lines never reach the assertions.
            return (Program.Main(args), output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void ModulesPrintsTheSeriesEachTaskTracks()
    {
        var (code, lines) = RunProgram(TestHost.Scenario("basin.json"), "modules");

        Assert.Equal(0, code);
        // Only lines that start with "tracker" are compared. The task RM tracks both gauge series
        // and Meteo, while the rain detection task tracks only the SC1 rain series.
        Assert.Equal(["tracker 'RM': G1 rain, G2 rain, Meteo", $"tracker '{HydrologyResources.RainDetection}': SC1 rain"], lines.Where(l => l.StartsWith("tracker")));
    }

    [Fact]
    public void AMistakeInAnInputFileEndsInOneFailedLine()
    {
        // models[2] names a catchment that the scenario lacks. The program must report the
        // resulting KeyNotFoundException as a single "failed:" line with nothing else printed, and
        // return exit code 1.
        var (code, lines) = RunProgram(Variant(models => models[2]!["catchment"] = "Nowhere"), "modules");

        Assert.Equal(1, code);
        Assert.Equal(["failed: KeyNotFoundException: The given key 'Nowhere' was not present in the dictionary."], lines);
    }

    [Fact]
    public void ModulesRegisterTasksServicesImportsAndExtensionsAtStart()
    {
        var host = TestHost.Start();

        // RM is scheduled hourly, without overlapping runs, and users may schedule it. The rain
        // detection task runs each minute and is hidden.
        var rainfall = host.Tasks.Registrations.Single(r => r.Name == "RM");
        Assert.Equal(TimeSpan.FromHours(1), rainfall.Configuration.Period.TimeSpan);
        Assert.False(rainfall.Configuration.AllowConcurrentExecution);
        Assert.True(rainfall.Configuration.IsUserSchedulable);
        var detection = host.Tasks.Registrations.Single(r => r.Name == HydrologyResources.RainDetection);
        Assert.Equal(TimeSpan.FromMinutes(1), detection.Configuration.Period.TimeSpan);
        Assert.True(detection.Configuration.IsHidden);
        Assert.Contains((typeof(IHydroMeteoManager), typeof(HydroMeteoManager)), host.Setup.EntityStoreServices);
        // Two resolutions from the root provider must give the same IRainEventManager instance.
        Assert.Same(host.Provider.GetService<IRainEventManager>(), host.Provider.GetService<IRainEventManager>());
        Assert.Equal(typeof(Hydrologic.HydrologyModelImportService), EntityApplicationModuleInitializationContextExtension.ImportServices["Hydrology"]);
        Assert.Equal(typeof(Rainfall.OldRainfallModelImportService), EntityApplicationModuleInitializationContextExtension.ImportServices["Rainfall"]);
        Assert.Contains(typeof(PixelAssignation), host.Features.ConfiguratorOptions.ObjectTypes);
        Assert.IsType<Rainfall.HierarchyBuilder>(Assert.Single(host.Hierarchy.Extenders[StandardHierarchies.System]));
        // The task registered as RM is the RainfallModel itself, and its Id has to be a key of the
        // tracker's registrations.
        Assert.Contains(((RainfallModel)rainfall.Task).Id, host.Tracker.Registrations.Keys);
    }

    [Fact]
    public void RainfallModelWithDisabledSchedulerGetsNoTaskNorTracking()
    {
        // Setting SchedulerEnabled to false on models[0] has to remove both the RM task and its
        // tracker registration.
        var host = Host.Start(Variant(models => models[0]!["settings"]!["SchedulerEnabled"] = false));

        Assert.DoesNotContain(host.Tasks.Registrations, r => r.Name == "RM");
        Assert.DoesNotContain(host.Scenario.Models[0].Id, host.Tracker.Registrations.Keys);
    }

    [Fact]
    public void FormBuilderShowsTheLegacyModelGroupsInOrder()
    {
        var host = TestHost.Start();
        // The single registered builder type is created with its parameterless constructor and
        // configured against a fresh service. Forms then holds one metadata entry per type it
        // described, and Groups[0] is the first group, titled or not.
        var service = new FormMetadataService();

        ((Lordetro.Em2s.Configuration.IFormMetadataBuilder)Activator.CreateInstance(host.Features.ConfiguratorOptions.FormMetadataBuilderTypes.Single())!).Configure(service);

        var form = service.Forms[typeof(OldRainfallModel)];
        Assert.Equal(["InfluxScheduler", "Catchment"], form.Groups[0].Properties);
        Assert.Contains(nameof(OldRainfallModel.RadarScaleFactor), form.Groups.SelectMany(g => g.Properties));
        Assert.Contains(typeof(HydrologyModelOutput), service.Forms.Keys);
    }

    [Fact]
    public async Task MenuProviderBuildsTheRainEventsEntry()
    {
        var host = TestHost.Start();
        // ActivatorUtilities fills the provider's constructor from host services. It must yield
        // exactly one router link: to /rain, at order 45, for the RainFallView permission.
        var provider = (MenuProvider)ActivatorUtilities.CreateInstance(host.Provider, host.Features.ShellOptions.Menus.MenuProviderTypes.Single());

        var item = Assert.IsType<MenuItemRouterLink>(Assert.Single(await provider.GetMenuItems(new MenuItemBuildContext())));

        Assert.Equal(MenuResources.RAINEVENTS, item.Text.Value);
        Assert.Equal("/rain", item.RouterLink);
        Assert.Equal(45, item.Order);
        Assert.Equal(["RainFallView"], item.ProfilesPermissions);
    }

    [Fact]
    public void SystemHierarchyHasTheLegacyModelsFolderOnlyWhenSuchAModelExists()
    {
        // The system hierarchy has a single root. Under it sits one folder holding the legacy
        // model ORM, with SC1 and SC2 as its children.
        var models = TestHost.Start().Hierarchy.Build(StandardHierarchies.System).RootNodes.Single();
        var folder = Assert.Single(models.Children);
        var model = Assert.Single(folder.Children);
        Assert.Equal("ORM", model.Text.Value);
        Assert.Equal(["SC1", "SC2"], model.Children.Select(c => c.Text.Value));

        // With models[1] removed from the scenario, the root has no children at all, so the folder
        // is only added when there is a model to put in it.
        var without = Host.Start(Variant(m => m.RemoveAt(1)));
        Assert.Empty(without.Hierarchy.Build(StandardHierarchies.System).RootNodes.Single().Children);
    }

    [Fact]
    public void SavingTheModelsCompletesOneOutputPerSubCatchmentWithItsSeries()
    {
        var host = TestHost.Start();
        // Nothing is saved by the test itself. Starting the host must already have stored one
        // legacy and one hydrology output for each of SC1 and SC2, in that order, each with its
        // named series.
        var legacy = host.Store.OfType<OldRainfallModelOutput>().ToList();
        var hydrology = host.Store.OfType<HydrologyModelOutput>().ToList();

        Assert.Equal(["SC1", "SC2"], legacy.Select(o => o.SubCatchment.Name));
        Assert.All(legacy, o => Assert.Equal(HydrologyResources.RadarRainTimeSeries, o.RadarRainTimeSeries.Name));
        Assert.All(legacy, o => Assert.Equal(HydrologyResources.PluviometerRainTimeSeries, o.PluviometerRainTimeSeries.Name));
        Assert.Equal(["SC1", "SC2"], hydrology.Select(o => o.SubCatchment.Name));
        Assert.All(hydrology, o => Assert.NotNull(o.FlowTimeSeries));
    }
}
