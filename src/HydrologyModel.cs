/*
 * A scheduled hydrology model entity. It stores timing settings with defaults, builds default
 * options for a run started by a user, and does its computation through Hydrologic.HydrologyTask.
 * A run goes from Execute, through
 * TaskExecutionHelper.ExecuteModelAndSaveExecutionAndFaultTimeSeries, to ExecuteTask, and then to
 * HydrologyTask.Execute, with the same context passed all the way down. Saving the entity runs the
 * base save and then passes the outputs that GetOutputs finds in the repository to
 * CompleteHydrologyOutputs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.HydrologyModel))]
    public class HydrologyModel : Entities.HydrologyModel<HydrologyModelOutput>, IScheduledTask, ITaskWithUserOptions
    {
        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        public HydrologyModel()
        {
            // The scheduler period and TimeStep both default to five minutes.
            this.InfluxScheduler = new InfluxSchedulerConfiguration
                                   {
                                       Period = new PeriodSpan(5, PeriodSpanUnit.Minutes)
                                   };
            this.TimeStep = TimeSpan.FromMinutes(5);
            this.SpinupDuration = TimeSpan.FromHours(24);
            // With this default, GetUserRunDefaultOptions proposes 10 hindcast minutes.
            this.HindcastOffset = TimeSpan.FromMinutes(10);
            this.MaximumForecastDuration = TimeSpan.FromMinutes(60);
            this.RunHistoryToKeep = TimeSpan.FromDays(1);
        }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.Scheduler))]
        [Required]
        public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.TimeStep))]
        [PositiveValue(false)]
        public TimeSpan TimeStep { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.SpinupDuration))]
        [PositiveValue(true)]
        public TimeSpan SpinupDuration { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.HindcastOffset))]
        [PositiveValue(true)]
        public TimeSpan HindcastOffset { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.MaximumForecastDuration))]
        [PositiveValue(true)]
        public TimeSpan MaximumForecastDuration { get; set; }

        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.RunHistoryToKeep))]
        [DataMember]
        [ConfigurationPersistable]
        [PositiveValue(false)]
        public TimeSpan RunHistoryToKeep { get; set; }

        /// <summary>
        /// HindcastMinutes comes from Convert.ToInt32 applied to the whole offset in minutes. This
        /// rounds half to even, so 10.0 gives 10, 7.5 gives 8 and 8.5 gives 8. Offsets too large
        /// for an int throw OverflowException. TimeOfForecast is the current UTC time passed
        /// through RoundDate with TimeStep. ColdStart is off.
        /// </summary>
        public TaskUserParameters GetUserRunDefaultOptions()
        {
            return new Hydrologic.HydrologyRunUserParameters
                   {
                       HindcastMinutes = Convert.ToInt32(HindcastOffset.TotalMinutes),
                       ColdStart = false,
                       TimeOfForecast = DateTime.UtcNow.RoundDate(TimeStep)
                   };
        }

        /// <summary>
        /// The lambda never uses its parameter c. It captures the outer context instead, so
        /// ExecuteTask gets the same context that was passed to Execute.
        /// </summary>
        public void Execute(IInfluxTaskExecutionContext context)
        {
            TaskExecutionHelper.ExecuteModelAndSaveExecutionAndFaultTimeSeries(
                this,
                context,
                c =>
                {
                    ExecuteTask(context);
                });
        }

        public void ExecuteTask(IInfluxTaskExecutionContext context)
        {
            // A new HydrologyTask is built on each call, from this configuration and the context's
            // entity store.
            var task = new Hydrologic.HydrologyTask(this, context.EntityStore);

            task.Execute(context);
        }

        /// <summary>
        /// Always returns a new empty list, so this override reports no output time series.
        /// </summary>
        public override IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore)
        {
            return new List<ITimeSeriesBase>();
        }

        /// <summary>
        /// The base save runs first. The outputs read from the repository are held in toDelete and
        /// handed to CompleteHydrologyOutputs along with the save context.
        /// </summary>
        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            base.OnSaveInfluxEntity(context);

            var toDelete = GetOutputs(context.Repository);

            CompleteHydrologyOutputs(context, toDelete);
        }
    }
}
