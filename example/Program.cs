/*
 * Command-line driver over a Host. Main fixes the invariant culture, starts a Host on the scenario
 * file and sends the second argument to one command. Inspection commands print module
 * registrations, forms, menus, the hierarchy or model outputs, and action commands run, import,
 * simulate, edit rain events or serve the web API. Run, Simulate and Serve report through Execute,
 * which runs the task under Host.Capture and then prints new execution records, their run files,
 * rain events and saved samples. Run and Events read their arguments left to right, and both can
 * hand the rest of the line on. The exit code is 0 on success, 1 on an exception and 2 on a usage
 * error.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Client;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Hydrology;
using FendaVia.Influx.Hydrology.RainDetection;
using FendaVia.Influx.Module;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Em2s.Application.Web.API.Abstractions.Menu;
using Lordetro.Em2s.Configuration;
using Lordetro.Em2s.Configuration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>dotnet run --project example -- SCENARIO COMMAND [ARGS]; the README lists the commands.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Setting both the current and the default thread culture makes parsing and the printed
        // numbers independent of the machine's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // At least a scenario path and a command are needed.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: SCENARIO modules|forms|menu|hierarchy|outputs|run|import|simulate|events|serve [ARGS]");
            return 2;
        }

        // The listener is hooked before Host.Start, so trace sources initialized during startup
        // get it too; only the run command prints traces.
        if (args[1] == "run")
            TraceSource.Initializing += (_, e) => e.TraceSource.Listeners.Add(new TraceErrors());
        try
        {
            var host = Host.Start(args[0]);
            // The arguments after the command go to the command's handler.
            var rest = args.Skip(2).ToArray();
            switch (args[1])
            {
                case "modules": Modules(host); break;
                case "forms": Forms(host); break;
                case "menu": Menu(host); break;
                case "hierarchy": PrintNodes(host.Hierarchy.Build(StandardHierarchies.System).RootNodes, ""); break;
                case "outputs": Outputs(host); break;
                case "run": Run(host, rest); break;
                // A missing file or name argument throws IndexOutOfRangeException, which the catch
                // below turns into exit code 1.
                case "import": Import(host, rest[0], rest[1]); break;
                case "simulate": Simulate(host, rest); break;
                case "events": Events(host, rest); break;
                case "serve": Serve(host, rest); break;
                default:
                    Console.Error.WriteLine($"unknown command {args[1]}");
                    return 2;
            }
        }
        catch (Exception e)
        {
            // A mistake in the command line or in an input file ends in one line, as a failed run does.
            Console.WriteLine($"failed: {e.GetType().Name}: {e.Message}");
            // Exit code 1 means the command started but threw.
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Text without an offset is taken as UTC, and text with one is converted, so "10:00+02:00"
    /// becomes 08:00 with Kind Utc.
    /// </summary>
    public static DateTime Utc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// Uses the localizable display name when the member has one, else the member's own name.
    /// </summary>
    static string Display(MemberInfo member) => member.GetCustomAttribute<LocalizableDisplayNameAttribute>()?.DisplayName ?? member.Name;

    /// <summary>
    /// Prints every registration the modules made: tasks, tracker dependencies, services, import
    /// services, client modules, configurator objects, menus, hierarchy extenders and MVC parts.
    /// </summary>
    static void Modules(Host host)
    {
        foreach (var task in host.Tasks.Registrations)
        {
            var c = task.Configuration;
            Console.WriteLine($"task '{task.Name}' ({task.Task.GetType().Name}): period {c.Period.TimeSpan}, hidden {c.IsHidden}, trace {c.DisplayTraceOfStartAndEnd}, " +
                              $"concurrent {c.AllowConcurrentExecution}, user-schedulable {c.IsUserSchedulable}, run at startup {c.RunImmediatelyAfterStartup}");
        }

        // The tracker keys a model's dependencies by its id, RainDetectionTask's by its private fixed task id.
        foreach (var task in host.Tasks.Registrations)
        {
            // Collects every non-public instance Guid field of the task, plus its entity id or
            // Guid.Empty, as candidate tracker keys.
            var ids = task.Task.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(Guid))
                .Select(f => (Guid)f.GetValue(task.Task)!).Append((task.Task as EntityBase)?.Id ?? Guid.Empty);
            var series = host.Tracker.Registrations.Where(r => ids.Contains(r.Key)).SelectMany(r => r.Value).ToList();
            if (series.Count > 0)
                Console.WriteLine($"tracker '{task.Name}': {string.Join(", ", series.Select(s => host.Scenario.Series.FirstOrDefault(p => p.Value == s).Key ?? s.Name))}");
        }

        foreach (var (service, implementation) in host.Setup.EntityStoreServices)
            Console.WriteLine($"entity-store service {service.Name} -> {implementation.Name}");
        // ImplementationType is null for instance or factory registrations, so those print with an
        // empty implementation.
        foreach (var service in host.Services.Where(s => s.ServiceType.Namespace!.StartsWith("FendaVia.Influx.Hydrology")))
            Console.WriteLine($"service {service.ServiceType.Name} -> {service.ImplementationType?.Name} ({service.Lifetime})");
        foreach (var (key, type) in EntityApplicationModuleInitializationContextExtension.ImportServices)
            Console.WriteLine($"import service '{key}' -> {type.Name}");
        foreach (var name in ModuleRegistrationMediator.ClientModuleNames)
            Console.WriteLine($"client module {name}");
        var options = host.Features.ConfiguratorOptions;
        foreach (var assembly in options.EntityAssemblies)
            Console.WriteLine($"object entities from {assembly.GetName().Name}");
        foreach (var type in options.ObjectTypes)
            Console.WriteLine($"object {type.Name}");
        foreach (var type in options.FormMetadataBuilderTypes)
            Console.WriteLine($"form metadata builder {type.Name}");
        foreach (var type in host.Features.ShellOptions.Menus.MenuProviderTypes)
            Console.WriteLine($"menu provider {type.Name}");
        foreach (var (hierarchy, extenders) in host.Hierarchy.Extenders)
            Console.WriteLine($"hierarchy '{hierarchy}' extenders: {string.Join(", ", extenders.Select(e => e.GetType().Name))}");
        // A throwaway collection is used, so listing the modules' MVC parts does not touch the
        // host's services.
        var mvc = new ServiceCollection().AddControllers();
        foreach (var module in host.Modules)
            module.ConfigureMvc(mvc);
        foreach (var part in mvc.PartManager.ApplicationParts)
            Console.WriteLine($"MVC part {part.Name}");
    }

    static void Forms(Host host)
    {
        foreach (var type in host.Features.ConfiguratorOptions.FormMetadataBuilderTypes)
        {
            // A fresh service per builder type keeps each builder's forms apart from the others.
            var service = new FormMetadataService();
            ((IFormMetadataBuilder)Activator.CreateInstance(type)!).Configure(service);
            foreach (var form in service.Forms.Values)
            {
                Console.WriteLine($"{Display(form.Type)} ({form.Type.Name})");
                foreach (var group in form.Groups)
                {
                    Console.WriteLine($"  [{group.Title}]");
                    foreach (var property in group.Properties)
                        Console.WriteLine($"    {Display(form.Type.GetProperty(property)!)} ({property})");
                }
            }
        }
    }

    static void Menu(Host host)
    {
        foreach (var type in host.Features.ShellOptions.Menus.MenuProviderTypes)
        {
            // ActivatorUtilities fills the provider's constructor arguments from the host's
            // services, and .Result blocks until the menu items are built; only router-link items
            // are printed.
            var provider = (MenuProvider)ActivatorUtilities.CreateInstance(host.Provider, type);
            foreach (var item in provider.GetMenuItems(new MenuItemBuildContext()).Result.OfType<MenuItemRouterLink>())
                Console.WriteLine($"'{item.Text.Value}' -> {item.RouterLink}, icon '{item.IconCssClass}', order {item.Order}, permissions {string.Join(",", item.ProfilesPermissions)}");
        }
    }

    /// <summary>
    /// Recurses depth-first, adding two spaces of indent per level.
    /// </summary>
    static void PrintNodes(IEnumerable<HierarchyNode> nodes, string indent)
    {
        foreach (var node in nodes)
        {
            Console.WriteLine($"{indent}{node.Text.Value}");
            PrintNodes(node.Children, indent + "  ");
        }
    }

    static void Outputs(Host host)
    {
        foreach (var model in host.Scenario.Models)
        {
            Console.WriteLine($"{model.GetType().Name} '{model.Name}'");
            // A model's outputs are the store entities whose Parent is that model; only their
            // non-null ScalarTimeSeries properties are listed.
            foreach (var output in host.Store.Where(e => e.Parent == model))
            {
                var series = output.GetType().GetProperties().Where(p => p.PropertyType == typeof(ScalarTimeSeries))
                    .Select(p => (Name: p.Name, Series: (ScalarTimeSeries)p.GetValue(output))).Where(s => s.Series != null);
                Console.WriteLine($"  {output.GetType().Name} '{output.Name}': {string.Join(", ", series.Select(s => $"{s.Name} '{s.Series.Name}'"))}");
            }
        }
    }

    /// <summary>run NAME [--add SERIES TIME VALUE] [--import FILE] [--manual field=value ...] TIME [TIME ...]: each TIME is one run.</summary>
    static void Run(Host host, string[] args)
    {
        // The task is resolved once, and every later argument works on it in order, so an option
        // only affects the times that follow it.
        var task = host.FindTask(args[0]);
        TaskUserParameters parameters = null;
        for (var i = 1; i < args.Length; i++)
        {
            if (args[i] == "--manual")
                parameters = ((ITaskWithUserOptions)task).GetUserRunDefaultOptions();
            else if (args[i] == "--add")
            {
                ((ScalarTimeSeries)host.Scenario.Series[args[i + 1]]).SaveDataSamples([new DataSample<double>(Utc(args[i + 2]), double.Parse(args[i + 3], CultureInfo.InvariantCulture))]);
                i += 3;
            }
            else if (args[i] == "--import")
                Import(host, args[0], args[++i]);
            else if (args[i].Contains('=') && parameters != null)
            {
                // The split is at the first '=', so "Note=a=b" sets Note to "a=b".
                var (field, value) = (args[i][..args[i].IndexOf('=')], args[i][(args[i].IndexOf('=') + 1)..]);
                var property = parameters.GetType().GetProperty(field) ?? throw new ArgumentException($"no field {field}");
                // DateTime fields go through Utc; others use Convert.ChangeType, so "Enabled=true"
                // becomes a bool for a bool property.
                property.SetValue(parameters, property.PropertyType == typeof(DateTime) ? Utc(value) : Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            else if (args[i] == "events")
            {
                // The rest of the line is an events command over this host, e.g. "... TIME events read AREA FROM TO".
                Events(host, args[(i + 1)..]);
                // Returning stops the loop, so the event arguments are not read as run times.
                return;
            }
            else
                Execute(host, args[0], () => host.Run(task, host.CreateContext(Utc(args[i]), parameters)));
        }
    }

    static void Execute(Host host, string name, Func<List<(ITimeSeriesBase Series, DateTime Start, DateTime End)>> run)
    {
        // This is the highest execution id before the run, or 0 when there are none; records with
        // a larger id are taken as this run's.
        var before = host.Executions.Records.Select(r => r.Id).DefaultIfEmpty().Max();
        var saved = new List<(ITimeSeriesBase Series, DateTime Start, DateTime End)>();
        Console.WriteLine($"== {name}");
        try
        {
            saved = run();
        }
        catch (Exception e)
        {
            Console.WriteLine($"failed: {e.GetType().Name}: {e.Message}");
            // A failed run still reports the saves made before it threw, as attached by
            // Host.Capture; tuple element names do not matter to the cast at runtime.
            saved = e.Data[nameof(Host.Capture)] as List<(ITimeSeriesBase, DateTime, DateTime)> ?? saved;
        }

        foreach (var r in host.Executions.Records.Where(r => r.Id > before))
        {
            Console.WriteLine($"execution #{r.Id} forecast time {r.ForecastTime:u}, hindcast {r.Hindcast}, forecast {r.Forecast}, " +
                              $"{(r.Success == true ? "success" : "failed: " + r.Errors?.Split('\n')[0])} {r.ExtraInformation}");
            PrintRunFiles(host, r);
        }
        PrintEvents(host, saved.Select(s => s.Series));
        // Saves are grouped per series and read back over their combined span, so saves over
        // 00:00–01:00 and 02:00–03:00 give one read from 00:00 to 03:00; forecast samples get an
        // "f" suffix.
        foreach (var group in saved.GroupBy(s => s.Series))
        {
            if (group.Key is not ScalarTimeSeries series)
                continue;
            var samples = series.GetBestDataSamples(group.Min(s => s.Start), group.Max(s => s.End), false);
            Console.WriteLine($"{Owner(host, series)}: {string.Join(" ", samples.Select(s => $"{s.Time:MM-dd HH:mm}={s.Value:0.###}{(s.IsForecast() ? "f" : "")}"))}");
        }
    }

    /// <summary>Files that the execution wrote in its run directory during this run, with their first lines.</summary>
    static void PrintRunFiles(Host host, ModelExecutionRecord record)
    {
        // The execution is rebuilt from the record with a non-public constructor allowed, and
        // given its Id and Model, only to find its RunDirectory; First throws if the model left
        // the store.
        var execution = (ModelExecution)Activator.CreateInstance(record.Type, true)!;
        execution.Id = record.Id;
        execution.Model = host.Store.First(e => e.Id == record.ModelId);
        if (!Directory.Exists(execution.RunDirectory))
            return;
        foreach (var file in Directory.GetFiles(execution.RunDirectory).Order())
        {
            Console.WriteLine($"file {file}");
            // Only CSV files show content, at most their first ten lines; other files are listed
            // by name.
            foreach (var line in file.EndsWith(".csv") ? File.ReadLines(file).Take(10) : [])
                Console.WriteLine($"  {line}");
        }
    }

    static string Owner(Host host, ScalarTimeSeries series)
    {
        // Finds the first entity property whose value is this very series object, skipping
        // indexers, since GetValue with no index cannot read those.
        foreach (var entity in host.Store)
            foreach (var property in entity.GetType().GetProperties().Where(p => p.PropertyType == typeof(ScalarTimeSeries) && p.GetIndexParameters().Length == 0))
                if (property.GetValue(entity) == series)
                    return $"{entity.Name}.{property.Name}";
        // A series that no entity property holds is shown by its own name.
        return series.Name;
    }

    static void PrintEvents(Host host, IEnumerable<ITimeSeriesBase> saved)
    {
        var manager = host.Provider.GetRequiredService<IRainEventManager>();
        // Only areas whose weather series was saved in this run are read, and all their events are
        // printed regardless of time.
        foreach (var area in host.Store.OfType<RainArea>().Where(a => saved.Contains(a.GetWeatherTimeSeries())))
            foreach (var e in manager.Read(new RainEventQuery(area.Id, DateTime.MinValue, DateTime.MaxValue)))
                PrintEvent(area.Name, e);
    }

    static void PrintEvent(string area, RainEvent e) =>
        Console.WriteLine($"event #{e.Id} {area}: {e.StartTime:u} - {e.EndTime:u}, duration {e.Duration}, accumulation {e.Accumulation:0.###}, intensity {e.Intensity:0.###}, " +
                          $"dry period {e.DryPeriod}, return period '{e.ReturnPeriod?.Label}', accumulations [{string.Join("; ", e.Accumulations.Select(a => $"{a.AccumulationPeriod}={a.Accumulation:0.###} '{a.Label}'"))}], " +
                          $"types [{string.Join("; ", e.Types.Select(t => $"{t.Name} {t.Ratio:0.##}"))}]");

    static void Import(Host host, string name, string file)
    {
        // First throws when no entity has the name; HydrologyModel picks the "Hydrology" import
        // service and any other entity the "Rainfall" one.
        var model = host.Store.First(e => e.Name == name);
        var key = model is HydrologyModel ? "Hydrology" : "Rainfall";
        // The service is created with non-public constructors allowed, from the type the module
        // registered under the key.
        var service = (IConfigurationImport)Activator.CreateInstance(EntityApplicationModuleInitializationContextExtension.ImportServices[key], true)!;
        var context = new ConfigurationImportContext(host.Store);
        service.Update(context, model.Id, File.ReadAllBytes(file));
        context.Messages.ForEach(m => Console.WriteLine($"message: {m}"));
        foreach (var output in host.Store.Where(e => e.Parent == model))
        {
            var values = output.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.PropertyType.IsValueType).Select(p => $"{p.Name}={p.GetValue(output)}");
            Console.WriteLine($"{output.Name}: {string.Join(", ", values)}");
        }
    }

    /// <summary>simulate NAME FROM TO [--single-step]</summary>
    static void Simulate(Host host, string[] args)
    {
        // The cast throws InvalidCastException when the named task cannot run offline.
        var task = (IOfflineSimulationTask)host.FindTask(args[0]);
        var context = new OfflineSimulationExecutionContext
        {
            StartTime = Utc(args[1]), EndTime = Utc(args[2]), SingleStepMode = args.Contains("--single-step"), CurrentTime = Utc(args[2]),
            EntityStore = host.Store, ServiceProvider = host.Provider, ModelExecutionRepository = host.Executions, ComputeDispatcherFactory = host.Dispatchers
        };
        // Capture is called directly because Host.Run only handles scheduled tasks.
        Execute(host, args[0], () => Host.Capture(() => task.ExecuteOffline(context)));
    }

    /// <summary>events read AREA FROM TO | create AREA TIME | reset ID | delete ID, one after another; AREA is a name or an id.</summary>
    static void Events(Host host, string[] args)
    {
        var manager = host.Provider.GetRequiredService<IRainEventManager>();
        // An area argument that parses as a Guid is used as an id; any other text is looked up as
        // an entity name, and First throws if none matches.
        Guid Area(string text) => Guid.TryParse(text, out var id) ? id : host.Store.First(e => e.Name == text).Id;
        try
        {
            switch (args[0])
            {
                case "read":
                    foreach (var e in manager.Read(new RainEventQuery(Area(args[1]), Utc(args[2]), Utc(args[3]))))
                        PrintEvent(args[1], e);
                    break;
                case "create":
                    // Unlike Utc, RoundtripKind keeps a "Z" time as UTC and leaves a time without
                    // a zone unspecified.
                    PrintEvent(args[1], manager.Create(Area(args[1]), DateTime.Parse(args[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
                    break;
                case "reset":
                    manager.Reset(long.Parse(args[1], CultureInfo.InvariantCulture));
                    break;
                case "delete":
                    manager.Delete([long.Parse(args[1], CultureInfo.InvariantCulture)]);
                    break;
            }

            // After reset or delete, the event is read back by id, so a deleted event prints "no
            // event #ID".
            if (args[0] is "reset" or "delete")
            {
                var found = manager.Read(new RainEventQuery(long.Parse(args[1], CultureInfo.InvariantCulture)));
                foreach (var e in found)
                    PrintEvent(host.Store.First(a => a.Id == e.EntityId).Name, e);
                if (found.Length == 0)
                    Console.WriteLine($"no event #{args[1]}");
            }
        }
        catch (ArgumentException e)
        {
            // Only ArgumentException is refused here and the chain goes on; other exceptions reach
            // Main and end the program.
            Console.WriteLine($"refused: {e.GetType().Name}: {e.Message}");
        }

        // Further actions follow on the same command line, e.g. "create R1 TIME read R1 FROM TO".
        var used = args[0] switch { "read" => 4, "create" => 3, _ => 2 };
        if (args.Length > used)
            Events(host, args[used..]);
    }

    /// <summary>serve URL [NAME [--add ...] [--manual field=value ...] TIME ...]: runs the task first as run does, then serves the modules' web API on URL until stopped.</summary>
    static void Serve(Host host, string[] args)
    {
        // The optional run comes first, so the web API serves its results; all entities and their
        // ids are printed for use in requests.
        if (args.Length > 1)
            Run(host, args[1..]);
        foreach (var entity in host.Store)
            Console.WriteLine($"{entity.GetType().Name} '{entity.Name}' {entity.Id}");
        var app = CreateWebApplication(host, args[0]);
        // Blocks until the application is stopped.
        app.Run();
    }

    /// <summary>An ASP.NET Core application whose MVC goes through each module's OnConfigureMvc, over the host's services.</summary>
    public static WebApplication CreateWebApplication(Host host, string url, Action<IWebHostBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        configure?.Invoke(builder.WebHost);
        // Each distinct FendaVia service type is forwarded to the host's provider, so the web app
        // and the command line share instances; open generic types are left out, since they cannot
        // be registered with a factory.
        foreach (var service in host.Services.Where(s => s.ServiceType.Namespace!.StartsWith("FendaVia") && !s.ServiceType.IsGenericTypeDefinition).Select(s => s.ServiceType).Distinct())
            builder.Services.AddSingleton(service, _ => host.Provider.GetService(service)!);
        // The exception filter applies to every controller.
        var mvc = builder.Services.AddControllers(options => options.Filters.Add<WebServiceExceptionFilter>());
        foreach (var module in host.Modules)
            module.ConfigureMvc(mvc);
        var app = builder.Build();
        app.MapControllers();
        return app;
    }

    /// <summary>Prints the first line of each warning or error that the modules trace during a run.</summary>
    sealed class TraceErrors : TraceListener
    {
        /// <summary>
        /// Plain Write and WriteLine messages are dropped; only TraceEvent output is shown.
        /// </summary>
        public override void Write(string message) { }

        public override void WriteLine(string message) { }

        public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string message)
        {
            // TraceEventType values are Critical 1, Error 2 and Warning 4, so <= Warning keeps
            // exactly those three and drops Information (8) and above.
            if (type <= TraceEventType.Warning)
                Console.WriteLine($"trace {type}: {message?.Split('\n')[0]}");
        }
    }
}
