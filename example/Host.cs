/*
 * Builds a two-module host and runs its tasks. Start points the data directory at a fresh
 * subfolder and runs each module's Initialize, then each module's Setup. It registers services,
 * builds the provider and loads the scenario into the shared entity store. It saves every model
 * through ConfigurationRepository, then runs each module's Starting, then each module's Started.
 * The Store, Tasks, Tracker, Executions and Dispatchers objects are both public fields and
 * registered singletons, so callers and the modules see the same instances. Capture records every
 * series save made during an action by listening to the static TimeSeriesBase.DataChanged event.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Hydrology;
using FendaVia.Influx.Module;
using FendaVia.Influx.Rainfall.Execution;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>
/// Does the host platform's part: starts both modules in the host's order, loads the scenario's entities,
/// saves the models through the configuration save path and runs tasks with an execution context.
/// </summary>
public class Host
{
    /// <summary>
    /// The array order is the order in which every lifecycle phase visits the modules: hydrology
    /// first, then rain detection.
    /// </summary>
    public readonly InfluxModule[] Modules = [new HydrologyModule(), new RainDetectionModule()];
    public readonly EntityStore Store = new();
    public readonly Features Features = new();
    public readonly ExecutionApplicationModuleSetup Setup = new();
    public readonly TaskRegistrationService Tasks = new();
    public readonly TimeSeriesTrackerManager Tracker = new();
    public readonly ModelExecutionRepository Executions = new();
    public readonly ComputeDispatcherFactory Dispatchers = new();
    public readonly IServiceCollection Services = new ServiceCollection();
    /// <summary>
    /// Assigned in Start after construction; the provider reaches it through a factory, so the
    /// field is read when first resolved, not when registered.
    /// </summary>
    public HierarchyService Hierarchy;
    public Scenario Scenario;
    public IServiceProvider Provider;

    /// <summary>
    /// Read from InfluxEnvironment before the first Start overwrites it, so every host folder is
    /// combined under the original root rather than nested inside the previous host's folder.
    /// </summary>
    static readonly string DataRoot = InfluxEnvironment.DataDirectory;

    public static Host Start(string scenarioPath)
    {
        // Each host gets its own data directory, since execution ids, and so run directories, start again at 1.
        InfluxEnvironment.DataDirectory = Path.Combine(DataRoot, $"host-{Guid.NewGuid():N}");
        var host = new Host();
        host.Hierarchy = new HierarchyService(host.Store);
        // Each phase is a separate loop, so every module finishes Initialize before any module
        // runs Setup.
        var initialization = new RuntimeInitializationContext { Features = host.Features, Services = host.Services };
        foreach (var module in host.Modules)
            module.Initialize(initialization);
        foreach (var module in host.Modules)
            module.Setup(host.Setup);
        // These must be added before BuildServiceProvider, because a provider built from a
        // ServiceCollection does not see later registrations.
        foreach (var (service, implementation) in host.Setup.EntityStoreServices)
            host.Services.AddSingleton(service, implementation);
        host.AddHostServices(host.Services);
        host.Provider = host.Services.BuildServiceProvider();

        // The provider already exists here, but the store is registered as an instance, so
        // entities loaded now are visible through it.
        host.Scenario = Scenario.Load(scenarioPath, host.Store);
        var repository = new ConfigurationRepository(host.Store);
        foreach (var model in host.Scenario.Models)
            repository.Save(model);

        // Every module runs Starting before any module runs Started, with one shared context over
        // the host's provider and store.
        var context = new ModuleContext(host.Provider, host.Store);
        foreach (var module in host.Modules)
            module.Starting(context);
        foreach (var module in host.Modules)
            module.Started(context);
        return host;
    }

    /// <summary>The services that the host platform offers to the modules.</summary>
    public void AddHostServices(IServiceCollection services)
    {
        services.AddLogging();
        services.AddSingleton<IEntityStore>(Store);
        services.AddSingleton<IExecutionEntityStore>(Store);
        services.AddSingleton<ITaskRegistrationService>(Tasks);
        services.AddSingleton<ITimeSeriesTrackerManager>(Tracker);
        services.AddSingleton<IModelExecutionRepository>(Executions);
        services.AddSingleton<IComputeDispatcherFactory>(Dispatchers);
        // A factory keeps this lazy, since Hierarchy is only assigned in Start after the Host is
        // constructed.
        services.AddSingleton<IHierarchyService>(_ => Hierarchy);
        // Unlike the instances above, these three are built by the container on first request.
        services.AddSingleton<IQuantityService, QuantityService>();
        services.AddSingleton<IRainEventRepository, RainEventRepository>();
        services.AddSingleton<IRainfallComputationService, RainfallComputationService>();
    }

    /// <summary>A registered task, or else a scheduled entity of the store, by name.</summary>
    public IScheduledTask FindTask(string name) =>
        Tasks.Registrations.FirstOrDefault(r => r.Name == name)?.Task
        ?? Store.OfType<IScheduledTask>().FirstOrDefault(t => (t as EntityBase)?.Name == name)
        ?? throw new ArgumentException($"No task or scheduled entity named '{name}'.");

    /// <summary>
    /// Parameters stays null unless the caller passes user options; CurrentTime is the moment the
    /// task runs for.
    /// </summary>
    public TaskExecutionContext CreateContext(DateTime currentTime, TaskUserParameters parameters = null) => new()
    {
        CurrentTime = currentTime,
        EntityStore = Store,
        ServiceProvider = Provider,
        ModelExecutionRepository = Executions,
        ComputeDispatcherFactory = Dispatchers,
        Parameters = parameters
    };

    /// <summary>Runs the task and returns the series that it saved into, with the time range of each save (on failure, in the exception's Data[nameof(Capture)]).</summary>
    public List<(ITimeSeriesBase Series, DateTime Start, DateTime End)> Run(IScheduledTask task, TaskExecutionContext context) => Capture(() => task.Execute(context));

    public static List<(ITimeSeriesBase Series, DateTime Start, DateTime End)> Capture(Action action)
    {
        var saved = new List<(ITimeSeriesBase, DateTime, DateTime)>();
        void Record(ITimeSeriesBase series, DateTime start, DateTime end) => saved.Add((series, start, end));
        // The event is static, so saves on any series during the action are recorded, not only
        // those of this host's scenario.
        TimeSeriesBase.DataChanged += Record;
        try
        {
            action();
        }
        catch (Exception e)
        {
            // The saves made before the failure ride on the exception, and the bare throw keeps
            // the original stack trace; Program.Execute reads them back under the same key.
            e.Data[nameof(Capture)] = saved;
            throw;
        }
        finally
        {
            // Unsubscribing in finally keeps this handler from recording into an old list during
            // later runs or adding a duplicate record per save.
            TimeSeriesBase.DataChanged -= Record;
        }

        return saved;
    }
}
