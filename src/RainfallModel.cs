/*
 * Runs a rainfall model task on a schedule, by manual request or in offline simulation, and saves
 * the raw-rain, net-rain and optional per-input results onto the time series attached to each
 * area. Execute wraps ExecuteTask, which picks either the manual path or a timeout-bounded
 * scheduled path, and both end in ExecuteTimeStep. ExecuteTimeStep builds RainfallInputComputation
 * items from tracker changes (GetRecomputeItems) or from the whole span since the last forecast
 * (GetAllComputeItem). Compute then merges the item spans (GetComputeInterval), calls the
 * computation service once per merged span and dispatches the results. The areas and dependencies
 * fields are shared state, and ExecuteTask never assigns dependencies, so online runs rely on
 * RegisterTrackerDependencies having run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using JetBrains.Annotations;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.Rainfall;
using FendaVia.Influx.Rainfall.Entities;
using FendaVia.Influx.Rainfall.Execution;
using Lordetro.Em2s.Application.TimeSeries;
using DataSample = FendaVia.Em2s.TimeSeries.DataSample<double>;
using DateTimeExtensions = FendaVia.Em2s.DateTimeExtensions;
using ForecastData = FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(HydrologyResources), "RainfallModel")]
    public class RainfallModel : InfluxRainfallModel, ITaskWithUserOptions, IOfflineSimulationTask
    {
        static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        #region Fields

        /// <summary>
        /// Model areas, filled on first use. It holds a deferred LINQ Select, so each enumeration
        /// (Count, ToArray, foreach) reruns the projection over GetModelAreas.
        /// </summary>
        IEnumerable<RainArea> areas;
        /// <summary>
        /// Maps series to the areas and pluviometers they influence. It is set by
        /// RegisterTrackerDependencies or by the first ExecuteOffline call, and GetRecomputeItems
        /// and GetAllComputeItem read it.
        /// </summary>
        RainfallDependency dependencies;
        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets SchedulerConfiguration;
        /// </summary>
        [DataMember]
        [Required]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "Scheduler")]
        public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

        /// <summary>
        ///     Gets or sets RunHistoryToKeep
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [PositiveValue(false)]
        [LocalizableDisplayName(typeof(HydrologyResources), "RunHistoryToKeep")]
        public TimeSpan RunHistoryToKeep { get; set; }

        /// <summary>
        /// Look-back length. The scheduled path searches for previous executions in the window that
        /// ends at the current time, and single-step offline runs start this much before the
        /// simulation start.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [PositiveValue(false)]
        [LocalizableDisplayName(typeof(HydrologyResources), "SpinupDuration")]
        public TimeSpan SpinupDuration { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [PositiveValue(false)]
        [LocalizableDisplayName(typeof(HydrologyResources), "HindcastOffset")]
        public TimeSpan HindcastOffset { get; set; }

        /// <summary>
        /// Rainfall inputs computed on every run. Each one yields its own RainfallInputComputation
        /// item and may have intermediate results saved under its Name.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "Inputs")]
        public Collection<RainfallInput> Inputs { get; set; }

        /// <summary>
        ///     Gets or sets DisableForecastRecompute.
        /// </summary>
        [LocalizableDisplayName(typeof(HydrologyResources), "DisableForecastRecompute")]
        [DataMember]
        [ConfigurationPersistable]
        public bool DisableForecastRecompute { get; set; }

        /// <summary>
        ///     Gets or sets LimitForecastRecompute.
        /// </summary>
        [LocalizableDisplayName(typeof(HydrologyResources), "LimitForecastRecompute")]
        [DataMember]
        [ConfigurationPersistable]
        public bool LimitForecastRecompute { get; set; }

        /// <summary>
        ///     Gets or sets MaxRecomputePeriod.
        /// </summary>
        [LocalizableDisplayName(typeof(HydrologyResources), "MaxRecomputePeriod")]
        [DataMember]
        [ConfigurationPersistable]
        [PositiveValue(false)]
        public TimeSpan MaxRecomputePeriod { get; set; }

        /// <summary>
        ///     Gets or sets RawRainForecast.
        /// </summary>
        [LocalizableDisplayName(typeof(HydrologyResources), "RawRainForecast")]
        [DataMember]
        [ConfigurationPersistable]
        [PositiveValue(false)]
        public TimeSpan RawRainForecast { get; set; }

        /// <summary>
        ///     Gets or sets ExecutionTimeout.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "ExecutionTimeout")]
        [PositiveValue(false)]
        public TimeSpan ExecutionTimeout { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Defaults: the scheduler runs every 5 minutes, one day of execution history is kept,
        /// recompute is limited to one day and runs time out after 15 minutes. SpinupDuration,
        /// HindcastOffset and RawRainForecast stay at TimeSpan.Zero.
        /// </summary>
        public RainfallModel()
        {
            Inputs = new Collection<RainfallInput>();
            InfluxScheduler = new InfluxSchedulerConfiguration { Period = new PeriodSpan(5, PeriodSpanUnit.Minutes) };
            RunHistoryToKeep = TimeSpan.FromDays(1);
            MaxRecomputePeriod = TimeSpan.FromDays(1);
            ExecutionTimeout = TimeSpan.FromMinutes(15);
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Ignores the context and returns a new array copy of Inputs, so callers cannot change the
        /// collection through the result.
        /// </summary>
        [Pure]
        public override RainfallInput[] GetInputs(IInfluxEntitySaveChangesContext context)
        {
            return Inputs.ToArray();
        }

        /// <summary>
        /// Same as the other overload: the store is not used and a fresh array copy of Inputs is
        /// returned.
        /// </summary>
        [Pure]
        public override RainfallInput[] GetInputs(IExecutionEntityStore entityStore)
        {
            return Inputs.ToArray();
        }

        /// <summary>
        /// Rebuilds the dependency map from the given areas and registers its series with the
        /// tracker under this model's Id. This is what lets ExecuteTimeStep later obtain changes
        /// with GetChanges(Id). The parameter shadows the areas field, which is not set here.
        /// </summary>
        public void RegisterTrackerDependencies(
            ITimeSeriesTrackerManager tracker,
            IEnumerable<RainArea> areas)
        {
            dependencies = new RainfallDependency(this);
            dependencies.RegisterDependencies(areas.ToArray());
            tracker.RegisterDependencies(Id, dependencies.Series);
        }

        /// <summary>
        /// Proposes the last hour as the manual range, with both ends aligned with RoundDate to a
        /// 5-minute step.
        /// </summary>
        public TaskUserParameters GetUserRunDefaultOptions()
        {
            return new RainfallUserRunUserParameters
            {
                StartTime = DateTimeHelper.UtcNowInSeconds.AddHours(-1).RoundDate(TimeSpan.FromMinutes(5)),
                EndTime = DateTimeHelper.UtcNowInSeconds.RoundDate(TimeSpan.FromMinutes(5))
            };
        }

        /// <summary>
        /// Delegates to the shared helper that saves the execution and fault time series. The
        /// lambda ignores its argument c and passes the outer context on to ExecuteTask.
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
            // Areas are resolved once and cached in the field for later runs.
            if (areas == null)
            {
                areas = GetModelAreas(context.EntityStore.Entities).Select(areaWithSettings => areaWithSettings.RainArea);
            }

            // Prunes executions older than RunHistoryToKeep. With the one-day default, a run at
            // 12:00 removes those from before 12:00 the previous day.
            context.ModelExecutionRepository.DeleteHistory<RainfallModelExecution>(DateTime.UtcNow - RunHistoryToKeep, this);

            // Non-null Parameters means a manual run. If they are not
            // RainfallUserRunUserParameters, the as-cast yields null and ExecuteTimeStep runs the
            // scheduled logic without the timeout wrapper.
            if (context.Parameters != null)
            {
                // User manual compute
                ExecuteTimeStep(context, context.Parameters as RainfallUserRunUserParameters, true);
                return;
            }

            // Scheduled runs are bounded by ExecutionTimeout. The token handed in is checked once
            // per tracker change in GetRecomputeItems.
            ExecutionTimeoutHandlerHelper.Execute(
                context,
                ExecutionTimeout,
                (executionContext, timeoutCancellationToken) =>
                {
                    ExecuteTimeStep(executionContext, null, true, timeoutCancellationToken);
                });
        }

        public void ExecuteOffline(IOfflineSimulationExecutionContext context)
        {
            // On the first offline call, or when no areas are known, dependencies are built from
            // every RainArea entity that also implements IGeographicArea.
            if (areas == null || !areas.Any())
            {
                var entityAreas = (from pluviometer in context.EntityStore.Entities.OfType<RainArea>()
                                   where pluviometer is IGeographicArea
                                   select pluviometer).ToArray();

                dependencies = new RainfallDependency(this);
                dependencies.RegisterDependencies(entityAreas);
                
                // The startup task clears all history up to the maximum time, so ExecuteTimeStep
                // finds no previous execution and starts from the spin-up window.
                if (context.IsStartupTask)
                {
                    context.ModelExecutionRepository.DeleteHistory<RainfallModelExecution>(DateTimeHelper.UtcMaxValueInSeconds, this);
                }

                areas = GetModelAreas(entityAreas).Select(areaWithSettings => areaWithSettings.RainArea);
            }

            // Single-step mode computes the whole span in one pass, from StartTime minus
            // SpinupDuration to EndTime. ShouldComputeForecast returns false for it.
            if (context.SingleStepMode)
            {
                var start = context.StartTime.Add(-SpinupDuration);
                var items = GetAllComputeItem(start, context.EndTime);
                Compute(context, items);
            }
            else
            {
                // Stepwise offline runs skip the tracker part (isOnline false) and only compute
                // forward from the last forecast time.
                ExecuteTimeStep(context, null, false);
            }
        }

        /// <summary>
        /// Turns tracker changes into recompute items. Each change that influences at least one
        /// area and has a recompute interval adds one item per dependency input. Items are then
        /// grouped by input, merging their distinct area information and widening to the earliest
        /// start and latest end. Example: changes over 08:00–09:00 and 10:00–11:00 for the same
        /// input give one item for 08:00–11:00, so the gap between them is recomputed too. No
        /// changes give an empty array.
        /// </summary>
        [Pure]
        internal RainfallInputComputation[] GetRecomputeItems(
            IReadOnlyList<TimeSeriesTrackerChange> changes,
            DateTime lastForecastTime,
            IInfluxTaskExecutionContext context,
            CancellationToken timeoutToken = default(CancellationToken))
        {
            var items = new List<RainfallInputComputation>();
            
            foreach (TimeSeriesTrackerChange change in changes)
            {
                // Cancellation is checked once per change, so a timeout stops the loop between
                // changes.
                timeoutToken.ThrowIfCancellationRequested();
                IEnumerable<AreaComputeInformation> areaComputeInformations = dependencies.GetAreasInfluencedBySeries(
                    new ITimeSeriesBase[] { change.TimeSeries });
                if (areaComputeInformations.Any())
                {
                    var interval = GetRecomputeInterval(lastForecastTime, context.CurrentTime, change);
                    if (interval != null)
                    {
                        var recomputeRainfallItems =
                            dependencies.Inputs.Select(
                                input =>
                                    new RainfallInputComputation(
                                        input,
                                        areaComputeInformations,
                                        interval.Start.Value,
                                        interval.End.Value));
                        items.AddRange(recomputeRainfallItems);
                    }
                }
            }
            
            return items.GroupBy(e => e.Input)
                .Select(
                    a => new RainfallInputComputation(
                            a.Key,
                            a.SelectMany(e => e.ComputeInformations).Distinct(),
                            a.Min(s => s.StartTime),
                            a.Max(e => e.EndTime)))
                .ToArray();
        }

        /// <summary>
        /// Builds one item per input covering every model area, each with all of its pluviometers.
        /// The start is aligned with RoundDate and the end is rounded up with RoundDateToUpper to
        /// ResultStep.
        /// </summary>
        [Pure]
        internal RainfallInputComputation[] GetAllComputeItem(DateTime startTime, DateTime endTime)
        {
            var items = new List<RainfallInputComputation>();
            foreach (var input in Inputs)
            {
                var areaInformation = new List<AreaComputeInformation>();
                foreach (var area in areas)
                {
                    var computeInformation = new AreaComputeInformation(
                        area,
                        dependencies.GetAllPluviometersForArea(area));
                    areaInformation.Add(computeInformation);
                }

                items.Add(
                    new RainfallInputComputation(
                        input,
                        areaInformation,
                        startTime.RoundDate(ResultStep),
                        endTime.RoundDateToUpper(ResultStep)));
            }

            return items.ToArray();
        }

        /// <summary>
        /// Merges item spans into non-overlapping intervals after sorting them by start. The
        /// comparisons are inclusive, so touching spans merge too. Example: 08–09, 09–10 and 11–12
        /// become 08–10 and 11–12.
        /// </summary>
        [Pure]
        internal IntervalTime[] GetComputeInterval(RainfallInputComputation[] items)
        {
            var intervals = items
                .OrderBy(e => e.StartTime)
                .Select(e => new IntervalTime(e.StartTime, e.EndTime));

            var simplifiedIntervals = new List<IntervalTime>();
            foreach (IntervalTime interval in intervals)
            {
                // Deferred query, re-evaluated at each Any, Min and Max against the current list.
                var overlappedIntervals = simplifiedIntervals.Where(e => e.Start.Value <= interval.End.Value &&
                                     e.End.Value >= interval.Start.Value);
                if (!overlappedIntervals.Any())
                {
                    simplifiedIntervals.Add(new IntervalTime(interval.Start, interval.End));
                    continue;
                }

                // These two values are the earliest start and the latest end among the overlapped
                // intervals. Together with the current interval they form the merged span.
                DateTime overlappedMinDate = overlappedIntervals.Min(e => e.Start.Value);
                DateTime overlappedMaxDate = overlappedIntervals.Max(e => e.End.Value);
                DateTime minDate = overlappedMinDate.Min(interval.Start.Value);
                DateTime maxDate = overlappedMaxDate.Max(interval.End.Value);
                // Replaces every overlapped interval with the single merged one, which keeps the
                // list free of overlaps for later iterations.
                simplifiedIntervals.RemoveItems(overlappedIntervals);
                simplifiedIntervals.Add(new IntervalTime(minDate, maxDate));
            }

            return simplifiedIntervals.ToArray();
        }

        /// <summary>
        /// Saves observed samples in a single call, possibly with an empty collection, and appends
        /// them to the dispatcher. Forecast samples are grouped by their forecast time, and each
        /// group is saved and dispatched as its own forecast.
        /// </summary>
        private static void SaveResultsAndAppendCompute(
            IComputeDispatcher dispatcher,
            DataSample[] samples,
            ScalarTimeSeries rainSerie)
        {
            var observedSamples =
                samples.Where(sample => !sample.IsForecast()).ToReadOnlyCollection();
            rainSerie.Source.SaveDataSamples(observedSamples);

            dispatcher.AppendObservedCompute(observedSamples, rainSerie);

            var samplesByForecastTime = samples
                .Where(sample => sample.IsForecast())
                .Cast<ForecastData.ForecastDataSample<double>>()
                .GroupBy(sample => sample.Forecast.Time)
                .ToDictionary(s => s.Key, a => a.ToReadOnlyCollection());
            foreach (DateTime forecastTime in samplesByForecastTime.Keys)
            {
                var forecastSamples =
                    samplesByForecastTime[forecastTime];
                rainSerie.Source
                    .SaveForecastDataSamples(
                        new ForecastData.ForecastDataSamples<double>(
                            new ForecastData.Forecast(
                                forecastTime),
                            forecastSamples));
                dispatcher.AppendForecastCompute(forecastSamples, forecastTime, rainSerie);
            }
        }

        #endregion

        #region Methods

        private void ExecuteTimeStep(
            IInfluxTaskExecutionContext context,
            RainfallUserRunUserParameters parameters,
            bool isOnline,
            CancellationToken timeoutCancellationToken = default(CancellationToken))
        {
            RainfallInputComputation[] items;

            // Manual run: the range is checked for a valid interval and for an end before the
            // current UTC time, then the full span is computed with no tracker change set.
            if (parameters != null)
            {
                parameters.EndTime.IsValidInterval(parameters.StartTime);
                parameters.EndTime.IsLowerThanCurrentUtcTime();

                TraceSource.TraceInformation(
                    HydrologyResources.RainfallManualComputation.FormatCurrentCulture(
                        parameters.StartTime,
                        parameters.EndTime));
                items = GetAllComputeItem(parameters.StartTime, parameters.EndTime);
                Compute(context, items, null, timeoutCancellationToken);
                return;
            }

            // Example: SpinupDuration 2 h and current time 10:00. If the latest matching execution
            // has ForecastTime 09:55, end becomes 09:55 and the real-time pass covers 09:55–10:00.
            // If there is none, end stays 08:00 and the pass covers 08:00–10:00.
            DateTime currentTime = context.CurrentTime.Round(ResultStep);
            DateTime end = currentTime.Add(-SpinupDuration);
            // The criteria are built from the spin-up window, and the execution with the latest
            // ForecastTime is taken.
            var executionCriteria = new ModelExecutionCriteria(this, end, currentTime);
            RainfallModelExecution lastExecution = context.ModelExecutionRepository
                .GetModelExecution<RainfallModelExecution>(executionCriteria)
                .OrderBy(m => m.ForecastTime).LastOrDefault();

            if (lastExecution != null)
            {
                end = lastExecution.ForecastTime;
            }

            // Online only: tracker changes are recomputed up to end, the last forecast time.
            // Anything newer is left to the real-time pass below.
            if (isOnline)
            {
                var trackerManager = context.ServiceProvider.GetService<ITimeSeriesTrackerManager>();
                TimeSeriesTrackerChangeSet modelTimeSeriesTrackers = trackerManager.GetChanges(Id);

                try
                {
                    if (modelTimeSeriesTrackers != null && modelTimeSeriesTrackers.Changes.Any())
                    {
                        items = GetRecomputeItems(
                            modelTimeSeriesTrackers.Changes,
                            end,
                            context,
                            timeoutCancellationToken);

                        if (items.Length != 0)
                        {
                            TraceSource.TraceInformation(
                                HydrologyResources.RainfallTrackerComputation);
                            Compute(context, items, modelTimeSeriesTrackers, timeoutCancellationToken);
                        }
                    }

                    // The change set is committed even when it produced no items, marking those
                    // changes as handled. On an exception it is logged and rethrown without being
                    // committed.
                    trackerManager.CommitChangeSet(modelTimeSeriesTrackers);
                }
                catch (Exception ex)
                {
                    TraceSource.TraceException(ex);
                    throw;
                }
            }

            // Real-time pass from the last forecast time, or from the spin-up start, to the
            // rounded current time.
            if (end < currentTime)
            {
                TraceSource.TraceInformation(
                    HydrologyResources.RainfallRealTimeComputation);
                items = GetAllComputeItem(end, currentTime);
                Compute(context, items, null, timeoutCancellationToken);
            }
        }

        /// <summary>
        /// Recomputes triggered by tracker changes skip forecasts when DisableForecastRecompute is
        /// set. For offline contexts only SingleStepMode decides, so the flag is overridden there.
        /// </summary>
        private bool ShouldComputeForecast(
            IInfluxTaskExecutionContext context,
            TimeSeriesTrackerChangeSet trackerChangeSet)
        {
            var computeForecast = true;
            if (DisableForecastRecompute && trackerChangeSet != null)
            {
                TraceSource.TraceInformation(
                    HydrologyResources.ForecastComputeDisabled);
                computeForecast = false;
            }

            if (context is IOfflineSimulationExecutionContext offlineContext)
            {
                computeForecast = !offlineContext.SingleStepMode;
            }

            return computeForecast;
        }

        /// <summary>
        /// Records one model execution, computes each merged interval and then saves results for
        /// every model area. Progress runs up to 90 during computing and from 90 to 100 during
        /// saving. An empty or null item array only logs and returns.
        /// </summary>
        private void Compute(
            IInfluxTaskExecutionContext context,
            RainfallInputComputation[] items,
            TimeSeriesTrackerChangeSet trackerChangeSet = null,
            CancellationToken timeoutCancellationToken = default(CancellationToken))
        {
            if (items == null || items.Length == 0)
            {
                TraceSource.TraceVerbose("No item to compute");
                return;
            }

            // Example: items 08:00–10:00 and 09:00–10:30 give now 10:30, which becomes the
            // execution's forecast time, and a Hindcast of 2 h 30.
            DateTime now = items.Max(e => e.EndTime);
            DateTime minDate = items.Min(e => e.StartTime);
            bool computeForecast = ShouldComputeForecast(context, trackerChangeSet);

            var modelExecution = context.ModelExecutionRepository.CreateNewModelExecution<RainfallModelExecution>(this, Name, now);
            modelExecution.Hindcast = now - minDate;
            // The execution is saved before computing, so its run directory exists for diagnostics
            // and exports. It is saved again at the end, on both success and failure.
            context.ModelExecutionRepository.Save(modelExecution);
            PathHelper.CreateDirectoriesIfNotExists(modelExecution.RunDirectory);

            if (trackerChangeSet != null)
            {
                trackerChangeSet.WriteDiagnosticFile(Path.Combine(modelExecution.RunDirectory, "timeserieschanges.txt"));
            }

            try
            {
                var allResults = new List<RainfallComputationItems>();

                var rainfallComputationService = context.ServiceProvider.GetService<IRainfallComputationService>();
                // Areas touched by the items, widened to all model areas when any input is a
                // SpatialRainfallInput.
                RainArea[] exportAreas = items.SelectMany(e => e.ComputeInformations.Select(a => a.Area)).Distinct().ToArray();

                if (items.Any(e => e.Input is SpatialRainfallInput))
                {
                    exportAreas = areas.ToArray();
                }

                bool isNetRainEnabled = IsNetRainEnabled();

                // Subtasks for all intervals are created up front, so the progress tree shows
                // every interval before computing starts.
                var intervals = GetComputeInterval(items);
                var intervalTasks = intervals.Select(interval =>
                {
                    return context.Progress.CreateSubTask($"{interval.Start.Value} - {interval.End.Value}", 1);
                }).ToArray();
                int intervalIndex = 0;

                foreach (IntervalTime interval in intervals)
                {
                    TaskProgress intervalProgress = intervalTasks[intervalIndex++];

                    // Each interval is computed with all Inputs, not only the inputs of the items.
                    var computationContext = new RainfallComputationContext(context.CancellationToken)
                    {
                        StartTime = interval.Start.Value,
                        EndTime = interval.End.Value,
                        RainAreas = exportAreas,
                        RainInputs = Inputs.ToArray(),
                        MaxForecast = RawRainForecast,
                        ComputeForecast = computeForecast,
                        ComputeNetRain = isNetRainEnabled,
                        Progress = intervalProgress,
                        StepResult = ResultStep,
                        ComputationStep = ComputeStep,
                        ExportFolder = modelExecution.RunDirectory
                    };

                    var results = rainfallComputationService.ComputeRainfall(computationContext);

                    allResults.AddRange(results);

                    intervalProgress.ReportEnd();
                }

                using (IComputeDispatcher dispatcher = context.ComputeDispatcherFactory.Create("Rainfall - Rawrain"))
                {
                    context.Progress.ReportProgress(90, HydrologyResources.SavingResults);
                    int areaIndex = 0;
                    // Saving walks all model areas, not only exportAreas. Example with 4 areas:
                    // progress reports 90, 92.5, 95 and 97.5.
                    foreach (RainArea area in areas)
                    {
                        context.Progress.ReportProgress(90 + 10 * (areaIndex++ / (double)areas.Count()));
                        context.CancellationToken.ThrowIfCancellationRequested();

                        var rainSetting = area.GetAttachedProperty<RainSetting>();
                        if (rainSetting?.SaveIntermediateResults == true)
                        {
                            SaveIntermediateResults(allResults, dispatcher, area, rainSetting);
                        }

                        var rainSerie = area.GetRawRainTimeSeries();
                        // SingleOrDefault throws if more than one result is named "Raw Rain". The
                        // series and the result must both exist for anything to be saved.
                        RainfallComputationItems rainRawRainResults = allResults.SingleOrDefault(
                            result => result.Name == "Raw Rain");

                        if (rainRawRainResults != null && rainSerie != null)
                        {
                            DataSample[] samples = rainRawRainResults.GetSamples(area.Id);
                            SaveResultsAndAppendCompute(dispatcher, samples, rainSerie);
                        }

                        // Net rain is saved only when the area has a "NetRain" series attached and
                        // the service returned a "NetRain" result.
                        var netRainSerie = area.GetAttachedScalarTimeSeries("NetRain");
                        RainfallComputationItems netRainResult = allResults.SingleOrDefault(r => r.Name == "NetRain");
                        if (netRainSerie != null && netRainResult != null)
                        {
                            DataSample[] samples = netRainResult.GetSamples(area.Id);
                            context.CancellationToken.ThrowIfCancellationRequested();
                            SaveResultsAndAppendCompute(dispatcher, samples, netRainSerie);
                        }
                    }
                }

                modelExecution.ExecutionEnd(true);
                context.ModelExecutionRepository.Save(modelExecution);
                // The fault time series is written at the forecast time with false here and with
                // true in the catch block.
                SaveModelFaultTimeSeries(now, false, context.ComputeDispatcherFactory);
                context.Progress.ReportEnd();
                TraceSource.TraceInformation(HydrologyResources.EndExecutingRainfallModel.FormatCurrentCulture(Name));
            }
            catch (Exception ex)
            {
                // A failure stores the exception text on the execution, marks it as ended
                // unsuccessfully and saves it before rethrowing.
                TraceSource.TraceException(ex);
                modelExecution.Errors = ex.ToString();
                modelExecution.ExecutionEnd(false);
                context.ModelExecutionRepository.Save(modelExecution);
                SaveModelFaultTimeSeries(now, true, context.ComputeDispatcherFactory);
                throw;
            }
        }

        /// <summary>
        /// For each input, takes the result whose name equals the input's Name and saves it into
        /// the series that the setting attaches for that area and input. Inputs without a matching
        /// series or result are skipped.
        /// </summary>
        private void SaveIntermediateResults(
            List<RainfallComputationItems> allResults,
            IComputeDispatcher dispatcher,
            RainArea area,
            RainSetting rainSetting)
        {
            foreach (RainfallInput input in Inputs)
            {
                var rainSerie = rainSetting.GetAttachedScalarTimeSeries(
                    area,
                    input.Name);

                RainfallComputationItems rainResults = allResults.SingleOrDefault(
                    result => result.Name == input.Name);

                if (rainResults != null && rainSerie != null)
                {
                    DataSample[] samples = rainResults.GetSamples(area.Id);
                    SaveResultsAndAppendCompute(dispatcher, samples, rainSerie);
                }
            }
        }

        /// <summary>
        /// True as soon as any catchment among the model areas has net rain enabled. Other area
        /// types are ignored.
        /// </summary>
        private bool IsNetRainEnabled()
        {
            foreach (var catchment in areas.OfType<Entities.Catchment>())
            {
                var netRainSetting = catchment.GetAttachedProperty<NetRainSetting>();
                if (netRainSetting.Enable)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clips a tracker change to the span worth recomputing. Example: last forecast 10:00,
        /// current time 10:00, change 08:00–12:00, LimitForecastRecompute on and MaxRecomputePeriod
        /// 1 h. The change is not wholly old, its start 08:00 is moved to 09:00, and the end
        /// becomes min(12:00, 10:00) rounded up, so the result is 09:00–10:00.
        /// </summary>
        private IntervalTime GetRecomputeInterval(DateTime lastForecastTime, DateTime currentTime, TimeSeriesTrackerChange change)
        {
            // No need to recompute result
            if (change.StartTime > lastForecastTime)
            {
                // A change that starts after the last forecast falls entirely within the real-time
                // pass.
                return null;
            }

            DateTime dateMin = change.StartTime;
            var dateMax = change.EndTime.Min(lastForecastTime).RoundDateToUpper(ResultStep);
            if (LimitForecastRecompute)
            {
                if (IsOlderThanMaxRecomputePeriod(change, currentTime))
                {
                    TraceSource.TraceInformation(
                        HydrologyResources.RecomputeLimited.FormatInvariantCulture(
                            change.StartTime,
                            change.EndTime,
                            MaxRecomputePeriod));
                    // Changes lying wholly before the recompute window are dropped with a trace
                    // message.
                    return null;
                }

                if (change.StartTime < currentTime.Add(-MaxRecomputePeriod))
                {
                    dateMin = currentTime.Add(-MaxRecomputePeriod);
                }
            }

            dateMin = dateMin.RoundDate(ResultStep);
            // Rounding up can pass lastForecastTime, so the end is clamped back to it.
            if (dateMax >= lastForecastTime)
            {
                dateMax = lastForecastTime;
            }

            return new IntervalTime(dateMin, dateMax);
        }

        /// <summary>
        /// True only when both the start and the end precede the cutoff. A change that straddles it
        /// is trimmed by GetRecomputeInterval, not dropped.
        /// </summary>
        private bool IsOlderThanMaxRecomputePeriod(TimeSeriesTrackerChange change, DateTime currentTime)
        {
            return change.StartTime < currentTime.Add(-MaxRecomputePeriod) &&
                change.EndTime < currentTime.Add(-MaxRecomputePeriod);
        }
        #endregion
    }
}
