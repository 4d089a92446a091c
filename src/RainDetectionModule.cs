/*
 * Adds rain detection to the application. During initialization it registers this assembly's
 * entity types with the configurator and registers IRainEventManager as a singleton. Once the
 * application has started, it registers a hidden RainDetectionTask that runs every minute and does
 * not trace its start and end.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Web;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hydrology.RainDetection;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using FendaVia.Influx.Module;

namespace  FendaVia.Influx.Hydrology
{
    [ModuleDependency(typeof(InfluxCoreModule))]
    [ExcludeFromCodeCoverage]
    public class RainDetectionModule : InfluxModule
    {
        public override void Started(IExecutionApplicationModuleStartedContext context)
        {
            base.Started(context);

            var taskRegistry = context.GetService<ITaskRegistrationService>();

            // The task is built once at startup from the entity store, so its rain-area cache
            // reflects the entities present at that moment.
            var rainDetectionTask = new RainDetectionTask(context.GetService<ITimeSeriesTrackerManager>(), context.EntityStore);
            taskRegistry.RegisterTask(
                HydrologyResources.RainDetection,
                rainDetectionTask,
                new Influx.Execution.TaskConfiguration(new PeriodSpan(1, PeriodSpanUnit.Minutes))
                {
                    IsHidden = true,
                    DisplayTraceOfStartAndEnd = false,
                });
        }

        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            base.OnInitialize(context);

            context.Features.Configurator(options => options.RegisterObjectEntitiesFromAssembly(typeof(RainDetectionModule).Assembly));

            // As a singleton, every RainDetectionEngine that resolves IRainEventManager gets the
            // same instance.
            context.Services.AddSingleton<IRainEventManager, RainEventManager>();
        }
    }
}
