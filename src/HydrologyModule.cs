/*
 * Connects the hydrology feature set to the host application at each lifecycle phase. Setup
 * registers the meteorological manager service and a client module name. Startup links each
 * scheduler-enabled rainfall model to the rain areas that use it and registers that model as an
 * hourly task. Once the application has started, a hierarchy builder extends the system hierarchy.
 * Initialization registers entity types, a configuration form builder, a menu provider and two
 * named import services. MVC configuration adds the controllers found in the assembly that holds
 * HydroMeteoWebDataController.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Hydrology.Menu;
using FendaVia.Influx.Hydrology.Rainfall;
using FendaVia.Influx.Module;
using FendaVia.Influx.Rainfall;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.Menu;
using Lordetro.Em2s.Application.Shell;

namespace FendaVia.Influx.Hydrology
{
    [ExcludeFromCodeCoverage]
    [ModuleDependency(typeof(InfluxCoreModule))]
    [ModuleDependency(typeof(RainfallModule))]
    public class HydrologyModule : InfluxModule
    {
        public override void Setup(ExecutionApplicationModuleSetup setup)
        {
            // The base setup runs before this module's own registrations.
            base.Setup(setup);

            setup.RegisterEntityStoreService<IHydroMeteoManager, HydroMeteoManager>();
            ModuleRegistrationMediator.RegisterClientModuleName("HydrologyModule");
        }

        public override void Starting(IExecutionApplicationModuleStartingContext context)
        {
            base.Starting(context);

            ITaskRegistrationService taskRegistrationService = context.GetService<ITaskRegistrationService>();
            ITimeSeriesTrackerManager manager = context.GetService<ITimeSeriesTrackerManager>();
            var sc = context.EntityStore.GetEntities<RainfallModel>();
            // This sequence is filtered again for every rainfall model in the loop below.
            var areas = context.EntityStore.Entities.OfType<RainArea>();
            // A model with a null scheduler counts as disabled and is skipped entirely.
            foreach (var rainfallModel in sc.Where(e => e.InfluxScheduler?.Enable ?? false))
            {
                var depAreas = new List<RainArea>();
                // Only rain areas that implement IGeographicArea are checked for a link to the
                // current model.
                foreach (var area in areas.Where(e => e is IGeographicArea))
                {
                    RainSetting setting = ((InfluxEntity) area).GetAttachedProperty<RainSetting>();
                    // An area depends on this model only when its attached rain setting is enabled
                    // and refers to this model.
                    if (setting.Enable && setting.RainfallModel == rainfallModel)
                        depAreas.Add(area);
                }

                // A model with no dependent areas registers no tracker dependencies but is still
                // scheduled.
                if (depAreas.Count > 0)
                    rainfallModel.RegisterTrackerDependencies(manager, depAreas);

                if (rainfallModel.InfluxScheduler != null && rainfallModel.InfluxScheduler.Enable)
                {
                    // The task repeats every hour, never overlaps with itself and can be
                    // rescheduled by users. It does not run at startup, so its first run waits for
                    // the schedule.
                    var config = new TaskConfiguration(new PeriodSpan(1, PeriodSpanUnit.Hours))
                                 {
                                     AllowConcurrentExecution = false,
                                     IsUserSchedulable = true,
                                     RunImmediatelyAfterStartup = false
                                 };

                    // The task is registered under the model's name, and the model itself is the
                    // task that runs.
                    taskRegistrationService.RegisterTask(rainfallModel.Name, rainfallModel, config);
                }
            }
        }

        public override void Started(IExecutionApplicationModuleStartedContext context)
        {
            base.Started(context);
            IHierarchyService hierarchyService = context.GetService<IHierarchyService>();
            // This registration is made in Started rather than Starting, so it happens after the
            // startup phase.
            hierarchyService.RegisterHierarchyExtender(StandardHierarchies.System,
                                                       new HierarchyBuilder(context.EntityStore));
        }

        protected override void OnConfigureMvc(IMvcBuilder builder)
        {
            builder.AddApplicationPart(typeof(HydroMeteoWebDataController).Assembly);
        }

        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            base.OnInitialize(context);

            context.Features.Configurator(
                                          options =>
                                          {
                                              options.RegisterObjectEntitiesFromAssembly(typeof(HydrologyModule)
                                                                                             .Assembly);
                                              options.RegisterObject<PixelAssignation>();
                                              options.RegisterConfiguratorFormMetadataBuilder<
                                                  HydrologyConfigurationFormBuilder>();
                                          })
                   .Shell(options => options.ConfigureMenus(menusOptions => { menusOptions.RegisterMenuProvider<HydrologyMenuProvider>(); }));

            // The two import services are keyed by the names "Rainfall" and "Hydrology".
            EntityApplicationModuleInitializationContextExtension.RegisterImportService<OldRainfallModelImportService>("Rainfall");
            EntityApplicationModuleInitializationContextExtension.RegisterImportService<Hydrologic.HydrologyModelImportService>("Hydrology");
        }
    }
}
