/*
 * Detects rain events for the rain areas whose RainSetting is enabled and has a classification.
 * The constructor maps each such area's raw rain series to its area and registers those series
 * with the time series tracker under a fixed task id. A scheduled Execute pulls the tracked
 * changes, runs RainDetectionEngine on each changed scalar series over its changed interval, and
 * then commits the change set. A run started with user parameters instead processes every cached
 * series over the chosen start and end times. The cache is filled only once, in the constructor.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.ExportImport;
using FendaVia.Em2s.TimeSeries;

using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.Hydrology.RainDetection;


#endregion

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(HydrologyResources), "RainDetectionModel")]
    public class RainDetectionTask : ITaskWithUserOptions
    {
        /// <summary>
        /// RegisterDependencies, GetChanges and CommitChangeSet all use this id, so changes
        /// registered under one id are read back only with the same id.
        /// </summary>
        private readonly Guid taskId = new Guid("7F86E597-D284-4DE6-AE87-8E32509D5E5C"); // ne jamais changer !
        /// <summary>
        /// The cache maps each tracked series to its rain area. Run and RunManual look up areas
        /// here, so every series they process must be a key.
        /// </summary>
        private readonly Dictionary<ScalarTimeSeries, RainArea> cache = new Dictionary<ScalarTimeSeries, RainArea>();

        public RainDetectionTask(ITimeSeriesTrackerManager tracker, IEntityStore store)
        {
            // cacher les séries de cumul pour gérer les suppression
            foreach (var item in store.GetEntities<RainArea>())
            {
                var setting = item.GetAttachedProperty<RainSetting>();
                // Areas that are disabled or have no classification are never cached or tracked.
                if (setting.Enable && setting.Classification != null)
                {
                    var timeSeries = item.GetRawRainTimeSeries();
                    if (timeSeries != null)
                    {
                        // Dictionary.Add throws ArgumentException on a duplicate key, so two areas
                        // returning the same series make the constructor fail.
                        cache.Add(timeSeries, item);
                    }
                }
            }

            tracker.RegisterDependencies(this.taskId, this.cache.Keys, false);
        }

        #region public methods

        public void Execute(IInfluxTaskExecutionContext context)
        {
            // A manual run returns before the tracker is touched, so any pending tracked changes
            // stay uncommitted for the next scheduled run.
            var manualParameters = context.Parameters as RainDetectionTaskUserParameters;
            if (manualParameters != null)
            {
                this.RunManual(context, manualParameters.StartTime, manualParameters.EndTime);
                return;
            }

            var trackerManager = context.ServiceProvider.GetService<ITimeSeriesTrackerManager>();
            var changeSet = trackerManager.GetChanges(this.taskId);
            // An empty change set skips the engine but is still committed below.
            if (changeSet.Changes.Count > 0)
            {
                this.Run(context, changeSet.Changes);
            }

            // If Run throws, including on cancellation, the exception propagates and this commit
            // is not reached.
            trackerManager.CommitChangeSet(changeSet);
        }

        #endregion

        #region ITaskWithUserOptions

        /// <summary>
        /// The proposed manual window is the last 24 hours, ending at the current UTC time from
        /// UtcNowInSeconds.
        /// </summary>
        public TaskUserParameters GetUserRunDefaultOptions()
        {
            return new RainDetectionTaskUserParameters
            {
                StartTime = DateTimeHelper.UtcNowInSeconds.AddDays(-1),
                EndTime = DateTimeHelper.UtcNowInSeconds
            };
        }

        #endregion

        #region private methods

        private void Run(IInfluxTaskExecutionContext context, IReadOnlyList<TimeSeriesTrackerChange> changes)
        {
            var logger = context.ServiceProvider.GetService<ILoggerFactory>().CreateLogger<RainDetectionTask>();
            try
            {
                var computeEngine = new RainDetectionEngine(context, context.ServiceProvider.GetService<IRainEventManager>());
                // Only scalar changes are counted, which matches the loop filter. With 4 such
                // changes, progress is reported as 0, 25, 50 and 75 percent. The counter is a
                // double, so the division is not integer division.
                var total = changes.Count(e => e.TimeSeries is ScalarTimeSeries);
                var counter = 0d;
                logger.LogInformation(HydrologyResources.StartRainDetection);
                foreach (var change in changes.Where(e => e.TimeSeries is ScalarTimeSeries))
                {
                    // Cancellation is checked before each series, so a cancelled run stops between
                    // two series.
                    context.CancellationToken.ThrowIfCancellationRequested();
                    var timeSeries = change.TimeSeries as ScalarTimeSeries;
                    // A changed series that is not a cache key throws KeyNotFoundException, which
                    // is logged and rethrown below.
                    var rainArea = this.cache[timeSeries];
                    context.Progress.ReportProgress(counter / total * 100d, StringHelper.FormatInvariantCulture(HydrologyResources.StartingRainDetection, rainArea.Name, change.StartTime, change.EndTime));
                    // The last argument is false on this tracked-change path and true in
                    // RunManual.
                    computeEngine.Compute(timeSeries, rainArea, change.StartTime, change.EndTime, false);
                    counter++;
                }

                logger.LogInformation(HydrologyResources.EndRainDetection);
                context.Progress.ReportOperation(HydrologyResources.EndRainDetection);
            }
            catch (Exception error)
            {
                logger.LogError(error, "Something went wrong in the RainDetectionTask run.");
                // A bare throw rethrows the original exception with its stack trace, so the
                // scheduler still sees the failure after it is logged.
                throw;
            }
        }

        private void RunManual(IInfluxTaskExecutionContext context, DateTime startTime, DateTime endTime)
        {
            var logger = context.ServiceProvider.GetService<ILoggerFactory>().CreateLogger<RainDetectionTask>();
            try
            {
                // The keys are copied into a list first. With an empty cache, total is 0 and the
                // loop never runs, so no division by zero happens.
                var timeSeriesCollection = this.cache.Keys.ToList();
                var computeEngine = new RainDetectionEngine(context, context.ServiceProvider.GetService<IRainEventManager>());
                var total = timeSeriesCollection.Count;
                var counter = 0d;
                logger.LogInformation(HydrologyResources.StartManualRainDetection, startTime, endTime);
                foreach (var timeSeries in timeSeriesCollection)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    var rainArea = this.cache[timeSeries];
                    context.Progress.ReportProgress(counter / total * 100d, StringHelper.FormatInvariantCulture(HydrologyResources.StartingRainDetection, rainArea.Name, startTime, endTime));
                    computeEngine.Compute(timeSeries, rainArea, startTime, endTime, true);
                    counter++;
                }

                logger.LogInformation(HydrologyResources.EndManualRainDetection);
                context.Progress.ReportOperation(HydrologyResources.EndManualRainDetection);
            }
            catch (Exception error)
            {
                logger.LogError(error, "Something went wrong in the RainDetectionTask run.");
                throw;
            }
        }

        #endregion
    }
}
