/*
 * Runs one rainfall computation for a forecast time. Execute picks the window: a hindcast start,
 * and an end that moves past the forecast time only when fresh radar forecasts exist. Run then
 * records a model execution and calls LoadPluviometerData, LoadRadarData, ComputeRawRain,
 * optionally ComputeNetRain, and SaveResults in that order. A list of SubCatchmentData carries
 * each output's series between these steps. The radar and gauge assignation caches are stored on
 * the model, built on the first run and reused afterwards, while isRadarSourceValid carries
 * Execute's radar check into Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.Data;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Hydrology.Rainfall {
    /// <summary>
    /// Computes raw and optionally net rain for every sub-catchment output of an OldRainfallModel,
    /// merging gauge and radar rain according to the model's hindcast source.
    /// </summary>
    [Obsolete]
    class OldRainfallTask {
        static readonly TraceSource TraceSource = Consts.CreateTraceSource();
        readonly OldRainfallModel model;
        readonly IInfluxTaskExecutionContext context;
        /// <summary>
        /// Null when the context parameters are not OldRainfallRunUserParameters; Execute then uses
        /// the context's current time and the execution history instead of user-given times.
        /// </summary>
        readonly OldRainfallRunUserParameters runOptions;

        /// <summary>
        /// Per-output working state: ComputeRawRain fills the rain lists, ComputeNetRain fills
        /// NetRain, and SaveResults writes them out; RadarRain and PluviometerRain stay null when
        /// their source was not used.
        /// </summary>
        private class SubCatchmentData {
            public SubCatchmentData(OldRainfallModelOutput output) {
                this.Output = output;
            }

            public OldRainfallModelOutput Output { get; set; }

            /// <summary>
            /// Rain observation computed from radar data 
            /// </summary>
            public List<DataSample<double>> RadarRain { get; set; }

            /// <summary>
            /// Raingauge observation
            /// </summary>
            public List<DataSample<double>> PluviometerRain { get; set; }

            /// <summary>
            /// Rain observation after merging the gauge data and the spatial field data
            /// </summary>
            public List<DataSample<double>> RawRain { get; set; }

            /// <summary>
            /// Net rain after initial losses; set only when the model computes net rain, and
            /// SaveResults reads it only in that case.
            /// </summary>
            public List<DataSample<double>> NetRain { get; set; }
        }

        /// <summary>
        /// Set to true in Execute only when radar forecasts reach past the forecast time and are
        /// recent enough; Run loads radar data only when it is true.
        /// </summary>
        bool isRadarSourceValid;


        public OldRainfallTask(OldRainfallModel model, IInfluxTaskExecutionContext context) {
            this.model = model;
            this.context = context;
            this.runOptions = context.Parameters as OldRainfallRunUserParameters;
        }

        public void Execute() {
            // Aligns the forecast time to the scheduler period, so the execution lookups below and
            // the saved execution use the same time key.
            var timeOfForecast = (runOptions != null ? runOptions.TimeOfForecast : context.CurrentTime).RoundDate(this.model.InfluxScheduler.Period.TimeSpan);
            var startingRunCriteria = new ModelExecutionCriteria(model, timeOfForecast, timeOfForecast, true);

            // A startup task skips the run when an execution already exists for exactly this
            // forecast time.
            if (context.IsStartupTask &&
                context.ModelExecutionRepository.GetModelExecution<OldRainfallModelExecution>(startingRunCriteria).Length > 0) {
                return;
            }

            // Default hindcast start; replaced below by the user's hindcast or by the previous
            // execution's time.
            var startTime = timeOfForecast - model.SpinupDuration;

            if (runOptions != null) {
                // A manual run goes back HindcastMinutes, e.g. 120 gives a start two hours before
                // the forecast time.
                startTime = timeOfForecast.AddMinutes(-runOptions.HindcastMinutes);
            } else {
                // Looks for the latest execution inside the spin-up window; if one exists, the new
                // run starts at its forecast time minus HindcastOffset, e.g. last run at 09:00
                // with a one-hour offset gives 08:00, instead of redoing the whole spin-up.
                var spinupExecutionCriteria = new ModelExecutionCriteria(model, timeOfForecast - model.SpinupDuration, timeOfForecast, true);
                var activeLastExecution = context.ModelExecutionRepository.GetModelExecution<OldRainfallModelExecution>(spinupExecutionCriteria)
                    .OrderBy(m => m.ForecastTime).LastOrDefault();
                if (activeLastExecution != null) {
                    startTime = activeLastExecution.ForecastTime - model.HindcastOffset;
                }
            }

            var endTime = timeOfForecast;

            // Check availability of radar data and extend forecast period if more recent data is available
            if (model.RadarTimeSeries != null) {
                // Asks for radar data from the ageing limit up to one day after the forecast time,
                // to find the furthest forecast horizon available.
                var radarDataSamples = model.RadarTimeSeries.GetBestDataSamples(timeOfForecast - model.RadarMaximumForecastAgeing, timeOfForecast.AddDays(1), queryFlags: TimeSeriesExtensionQueryFlags.None);
                TraceSource.TraceVerbose(HydrologyResources.LoadedRadarData.FormatCurrentCulture(radarDataSamples.Length));
                if (radarDataSamples.Length > 0) {
                    var maxTime = radarDataSamples.Max(c => c.Time);
                    var maxForecastTime = radarDataSamples.Max(c => c.GetForecastStartTime());
                    var maximumForecastAgeingTime = timeOfForecast - model.RadarMaximumForecastAgeing;
                    // Both tests must pass: data beyond the forecast time and a newest forecast
                    // issued no earlier than the ageing limit. E.g. forecast time 12:00 with a
                    // two-hour ageing limit: a forecast issued at 10:30 running to 13:00 sets the
                    // end to 13:00; one issued at 09:30 only logs a warning. With no samples at
                    // all, no warning is logged and radar stays unused.
                    if (maxTime > timeOfForecast && maxForecastTime >= maximumForecastAgeingTime) {
                        endTime = maxTime;
                        isRadarSourceValid = true;
                    } else {
                        TraceSource.TraceWarning(HydrologyResources.NoRadarDataOrDataIsTooOld.FormatCurrentCulture(model.RadarTimeSeries.Name));
                    }
                }
            }

            timeOfForecast.IsLowerThanCurrentUtcTime();

            // History is pruned only after a successful run, because Run rethrows on failure.
            Run(startTime, timeOfForecast, endTime);
            this.context.ModelExecutionRepository.DeleteHistory<OldRainfallModelExecution>(DateTime.UtcNow - model.RunHistoryToKeep, model);
        }

        private void Run(DateTime startTime, DateTime timeOfForecast, DateTime endTime) {
            TraceSource.TraceInformation(HydrologyResources.ExecutingRainfallModel.FormatCurrentCulture(model.Name, startTime, endTime));
            var execution = context.ModelExecutionRepository.CreateNewModelExecution<OldRainfallModelExecution>(
                model,
                model.Name,
                timeOfForecast);

            // The execution is saved with its hindcast and forecast durations before any work, so
            // a record exists even when a later step throws.
            execution.Hindcast = timeOfForecast - startTime;
            execution.Forecast = endTime - timeOfForecast;
            context.ModelExecutionRepository.Save(execution);

            try {
                // Both caches are created together here, so checking the radar cache is enough. It
                // is assigned even when the model has no radar series, just left uninitialized.
                if (model.RainfallTaskRadarAssignationCache == null) {
                    InitializeAssignations();
                    model.RainfallTaskPluviometerCache = new OldRainfallTaskPluviometerAssignationCache(model, context);
                }

                context.Progress.ReportOperation(HydrologyResources.LoadingData);

                var outputs = model.GetOutputs(context.EntityStore.Entities).Select(o => new SubCatchmentData(o)).ToList();

                var pluviometerDataStart = startTime;
                // Net rain sums raw rain over a detection window before each time, so gauge data
                // must start earlier. The largest window across outputs is used, e.g. windows of
                // one and three hours load from three hours before the start.
                if (model.ComputeNetRain) {
                    // Use latest background time step
                    var backgroundTimeStep = outputs.Select(o => o.Output.DetectionWindowDuration.TotalSeconds).Max();
                    pluviometerDataStart = startTime.AddSeconds(-backgroundTimeStep);
                }
                var pluviometerData = LoadPluviometerData(pluviometerDataStart, timeOfForecast);
                // The gauge cache is updated with only the gauges that passed the validity checks
                // in LoadPluviometerData.
                model.RainfallTaskPluviometerCache.UpdateAssignations(context, pluviometerData.Where(d => d.IsValid).Select(d => d.Pluviometer).ToArray());

                DataSample<SpatialField>[] radarData = null;
                if (isRadarSourceValid) {
                    // When radar drives the hindcast, loading starts one ageing period earlier so
                    // that a forecast issued before the start still covers it; otherwise radar
                    // starts where the gauge data starts.
                    var radarDataStart = model.HindCastOrigin == HindcastSource.Radar ? startTime - this.model.RadarMaximumForecastAgeing : pluviometerDataStart;
                    radarData = LoadRadarData(radarDataStart, endTime);
                }

                // Progress bands: raw rain from 10, net rain from 30, saving from 50 to 100.
                context.Progress.ReportProgress(10, HydrologyResources.ComputingRawRain.FormatInvariantCulture(startTime, endTime));
                TraceSource.TraceVerbose(HydrologyResources.ComputingRawRain.FormatInvariantCulture(startTime, endTime));
                ComputeRawRain(outputs, pluviometerData, radarData);

                if (model.ComputeNetRain) {
                    context.Progress.ReportProgress(30, HydrologyResources.ComputeNetRain.FormatInvariantCulture(startTime, endTime));
                    TraceSource.TraceVerbose(HydrologyResources.ComputeNetRain.FormatInvariantCulture(startTime, endTime));
                    ComputeNetRain(outputs, startTime);
                }

                context.Progress.ReportProgress(50, HydrologyResources.SavingResults);
                SaveResults(outputs, startTime, endTime, timeOfForecast);

                if (model.ExportResults) {
                    if (!Directory.Exists(execution.RunDirectory)) {
                        Directory.CreateDirectory(execution.RunDirectory);
                    }
                    // Both assignation caches are exported into the run directory, which is
                    // created first if missing.
                    model.RainfallTaskRadarAssignationCache.ExportAssignation(execution.RunDirectory);

                    model.RainfallTaskPluviometerCache.ExportAssignation(execution.RunDirectory);
                }

                // Marks the execution as successful and stores it before writing the model's fault
                // series.
                execution.ExecutionEnd(true);
                context.ModelExecutionRepository.Save(execution);

                model.SaveModelFaultTimeSeries(timeOfForecast, computeDispatcherFactory: context.ComputeDispatcherFactory);

                TraceSource.TraceInformation(HydrologyResources.EndExecutingRainfallModel.FormatCurrentCulture(model.Name));
            } catch (Exception e) {
                TraceSource.TraceException(e);
                execution.Errors = e.ToString();
                execution.ExecutionEnd(false);
                context.ModelExecutionRepository.Save(execution);
                model.SaveModelFaultTimeSeries(timeOfForecast, true, context.ComputeDispatcherFactory);
                throw;
            }
        }

        /// <summary>
        /// Builds the radar assignation cache on the model's radar grid, with progress reported
        /// through a temporary sub-task. Only SpatialGridInflux grids are accepted, and any other
        /// grid throws NotSupportedException. The sub-tasks are cleared afterwards.
        /// </summary>
        private void InitializeAssignations() {
            TaskProgress initializeTask = context.Progress.CreateSubTask(HydrologyResources.Initialization, 1);
            TaskProgress runTask = context.Progress.CreateSubTask(HydrologyResources.Execution, 100000);

            var radarAssignationCache = new OldRainfallTaskRadarAssignationCache(model,context.EntityStore);
            if (model.RadarTimeSeries != null) {
                if (!(model.RadarTimeSeries.SpatialGrid is SpatialGridInflux)) {
                    throw new NotSupportedException();
                }

                radarAssignationCache.Initialize(context, initializeTask, (SpatialGridInflux) model.RadarTimeSeries.SpatialGrid); 
            }
            model.RainfallTaskRadarAssignationCache = radarAssignationCache;
            context.Progress.SubTasks.Clear();
        }

        /// <summary>
        /// Returns one entry per usable gauge. A gauge is dropped completely if any precipitation
        /// sample in the window is invalid or missing, or if its fault or communication-failure
        /// series has any valid sample equal to 1.
        /// </summary>
        private List<OldRainfallTaskPluviometerData> LoadPluviometerData(DateTime startTime, DateTime timeOfForecast) {
            var pluviometerData = new List<OldRainfallTaskPluviometerData>();
            foreach (var modelPluviometer in model.Pluviometers) {
                var dataSamples = modelPluviometer.PrecipitationTimeSeries.GetDataSamples<double>(startTime, timeOfForecast);
                var valid = dataSamples.Count(d => d.IsInvalidOrMissing()) == 0;

                if (valid) {
                    if (modelPluviometer.FaultTimeSeries != null) {
                        if (modelPluviometer.FaultTimeSeries.GetDataSamples<double>(startTime, timeOfForecast).Count(c => c.IsValidAndNotMissing() && c.Value == 1) > 0) {
                            valid = false;
                        }
                    }

                    if (modelPluviometer.CommunicationFailureTimeSeries != null) {
                        if (modelPluviometer.CommunicationFailureTimeSeries.GetDataSamples<double>(startTime, timeOfForecast).Count(c => c.IsValidAndNotMissing() && c.Value == 1) > 0) {
                            valid = false;
                        }
                    }
                }

                // Keeps samples inside the window, inclusive at both ends.
                var data = dataSamples.Where(d => d.Time >= startTime && d.Time <= timeOfForecast).ToArray();
                TraceSource.TraceVerbose(HydrologyResources.LoadedPluviometerData.FormatCurrentCulture(modelPluviometer.Name, data.Length, valid ? HydrologyResources.Valid : HydrologyResources.Invalid));

                if (valid) {
                    // Sums the kept data into model time steps, e.g. five 0.2 mm samples in one
                    // step give 1.0 mm. Any remaining invalid or missing values become 0, and the
                    // result is sorted by time.
                    data = InfluxDataSampleHelper.AggregateDataSamples(startTime, timeOfForecast, model.TimeStep, AggregationFunction.Sum, data);
                    var postCleanData = data.ReplaceInvalidOrMissingData(0);
                    pluviometerData.Add(new OldRainfallTaskPluviometerData(modelPluviometer, postCleanData.OrderBy(d => d.Time).ToArray(), valid));
                }
            }

            return pluviometerData;
        }

        /// <summary>
        /// Puts radar fields onto the model time-step grid. For each step from the first to the
        /// last rounded sample time, it takes the latest sample whose rounded time is at or before
        /// that step. E.g. with 5 minutes and samples rounding to 10:00 and 10:10, the output is
        /// 10:00, then 10:05 as a copy of 10:00, then 10:10. The first and last samples are used as
        /// range bounds, so the input is expected in time order.
        /// </summary>
        private DataSample<SpatialField>[] LoadRadarData(DateTime startTime, DateTime endTime) {
            var radarDataSamples = model.RadarTimeSeries.GetBestDataSamples(startTime, endTime, false);

            if (radarDataSamples.Length == 0) {
                return radarDataSamples;
            }

            // Reproject all the time to the closest timestep (with overlap)
            var timestep = this.model.TimeStep;
            var roundStart = radarDataSamples.First().Time.RoundDate(timestep);
            var roundEnd = radarDataSamples.Last().Time.RoundDate(timestep);
            var reprojectDataSamples = new List<DataSample<SpatialField>>();
            for (var currTime = roundStart; currTime <= roundEnd; currTime += timestep) {
                var lastSampleInWindow = radarDataSamples.Where(d => d.Time.RoundDate(timestep) <= currTime).LastOrDefault();

                // Set sample time to the timestep time
                reprojectDataSamples.Add(lastSampleInWindow.DuplicateWithTime(currTime));
            }

            return reprojectDataSamples.ToArray();
        }

        /// <summary>
        /// Builds raw rain for each output as a time-keyed merge, with radar rain as the base and
        /// gauge rain merged in. E.g. radar 10:00=2.0 and 10:05=1.0, gauge 10:00=1.5 and 10:10=0.5.
        /// Favoring gauges gives 1.5, 1.0, 0.5; otherwise 2.0, 1.0, 0.5, since the gauge only fills
        /// times the radar lacks.
        /// </summary>
        private void ComputeRawRain(List<SubCatchmentData> outputs, List<OldRainfallTaskPluviometerData> pluviometerData, DataSample<SpatialField>[] radarData) {
            var radarAssignationCache = model.RainfallTaskRadarAssignationCache;
            var pluviometerAssignationCache = model.RainfallTaskPluviometerCache;

            bool favorPluviometer = model.HindCastOrigin == HindcastSource.Pluviometer;

            var outputCount = outputs.Count;
            var outputProgress = 0;
            // Split the progress between raw rain and optionally net rain
            var outputProgressSlice = (model.ComputeNetRain ? 20.0 : 40.0);
                
            var scaleFactor = model.RadarScaleFactor;

            foreach (var output in outputs) {
                this.context.CancellationToken.ThrowIfCancellationRequested();
                context.Progress.ReportProgress(10 + (outputProgress++ * outputProgressSlice) / outputCount);
                Dictionary<DateTime, DataSample<double>> observationDictionary = new Dictionary<DateTime, DataSample<double>>();

                if (radarData != null && radarAssignationCache != null) {
                    observationDictionary = radarAssignationCache.GetRawRain(output.Output, radarData, scaleFactor).ToDictionary(d => d.Time, d => d);
                    output.RadarRain = observationDictionary.Values.Select(d => d.Duplicate()).ToList();
                }

                if (pluviometerAssignationCache != null) {
                    var pluviometerRain = pluviometerAssignationCache.GetRawRain(output.Output, pluviometerData);

                    output.PluviometerRain = pluviometerRain.Select(d => d.Duplicate()).ToList();

                    foreach (var observation in pluviometerRain) {
                        if (favorPluviometer) {
                            DataSample<double> existingSample = null;

                            if (observationDictionary.TryGetValue(observation.Time, out existingSample)) {
                                // Only the value is replaced; the builder keeps the rest of the
                                // existing radar sample's data.
                                var newSample = new DataSampleBuilder<double>(existingSample).WithValue(observation.Value).Build();
                                observationDictionary[observation.Time] = newSample;
                            } else {
                                observationDictionary.Add(observation.Time, observation);
                            }
                        } else {
                            if (!observationDictionary.ContainsKey(observation.Time)) {
                                observationDictionary.Add(observation.Time, observation);
                            }
                        }
                    }
                }

                output.RawRain = observationDictionary.Values.OrderBy(d => d.Time).ToList();
            }
        }

        /// <summary>
        /// Applies initial losses with a wet/dry state per output, starting dry. For each raw
        /// sample from the start, the rain in the window [t − window, t) is summed. The state turns
        /// wet when the sum reaches the initial losses, and turns dry again only when the sum drops
        /// to the dry-weather threshold; in between it keeps its last state.
        /// </summary>
        private void ComputeNetRain(List<SubCatchmentData> outputs, DateTime startTime) {
            var outputCount = outputs.Count;
            var outputProgress = 0;

            foreach (var output in outputs) {
                this.context.CancellationToken.ThrowIfCancellationRequested();
                context.Progress.ReportProgress(30 + (outputProgress++ * 20.0) / outputCount);
                var netRainSamples = new List<DataSample<double>>();
                var detectionWindowDuration = output.Output.DetectionWindowDuration;
                var isDry = true;
                var dryWeatherThreshold = output.Output.DryWeatherThreshold;
                var initialLooses = output.Output.InitialLooses;

                foreach (var rawRainSample in output.RawRain.Where(d => d.Time >= startTime)) {
                    var currentTime = rawRainSample.Time;
                    var timeWindowSum = output.RawRain
                        .Where(d => d.Time >= currentTime - detectionWindowDuration && d.Time < currentTime)
                        .Sum(d => d.Value);

                    if (timeWindowSum >= initialLooses) {
                        isDry = false;
                    } else if (timeWindowSum <= dryWeatherThreshold) {
                        isDry = true;
                    }

                    if (isDry) {
                        // While dry, the part of the initial losses not yet filled by the window
                        // is removed, with a floor of zero. E.g. losses 5 mm, window sum 3 mm and
                        // a 4 mm sample: 2 mm is removed, leaving 2 mm.
                        var allDryWeatherLoss = initialLooses > timeWindowSum ? initialLooses - timeWindowSum : 0;
                        var netValue = rawRainSample.Value > allDryWeatherLoss ? rawRainSample.Value - allDryWeatherLoss : 0;
                        netRainSamples.Add(InfluxDataSampleHelper.CreateRaw(rawRainSample.Time, Math.Round(netValue, 5)));
                    } else {
                        var netValue = rawRainSample.Value;
                        netRainSamples.Add(InfluxDataSampleHelper.CreateRaw(rawRainSample.Time, Math.Round(netValue, 5)));
                    }
                }

                output.NetRain = netRainSamples;
            }
        }

        /// <summary>
        /// Writes each output's series from the start time on, with the forecast time as reference,
        /// and queues dependent computations on one dispatcher, which is disposed after the loop.
        /// Samples before the start were loaded only for window sums and are not saved.
        /// </summary>
        private void SaveResults(List<SubCatchmentData> outputs, DateTime startTime, DateTime endTime, DateTime timeOfForecast) {
            using (var computeDispatcher = context.ComputeDispatcherFactory.Create("OLD Rain model")) {
                var outputCount = outputs.Count;
                var outputProgress = 0;

                foreach (var output in outputs) {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    context.Progress.ReportProgress(50 + (outputProgress++ * 50.0 / outputCount));

                    var rawRainSamples = output.RawRain.Where(d => d.Time >= startTime).ToList();
                    output.Output.RawRainTimeSeries.Source.SaveDataSamples(rawRainSamples, timeOfForecast);
                    computeDispatcher.AppendObservedAndForecastCompute(rawRainSamples, timeOfForecast, output.Output.RawRainTimeSeries);

                    if (model.ComputeNetRain) {
                        var netRainSamples = output.NetRain.Where(d => d.Time >= startTime).ToList();
                        output.Output.NetRainTimeSeries.Source.SaveDataSamples(netRainSamples, timeOfForecast);
                        computeDispatcher.AppendObservedAndForecastCompute(netRainSamples, timeOfForecast, output.Output.NetRainTimeSeries);
                    }

                    // Radar and gauge series are saved only when the model asks for them and they
                    // were computed for this output.
                    if (model.SaveRadarRain && output.RadarRain != null) {
                        var radarRainSamples = output.RadarRain.Where(d => d.Time >= startTime).ToList();
                        output.Output.RadarRainTimeSeries.Source.SaveDataSamples(radarRainSamples, timeOfForecast);
                        computeDispatcher.AppendObservedAndForecastCompute(radarRainSamples, timeOfForecast, output.Output.RadarRainTimeSeries);
                    }

                    if (model.SavePluviometerRain && output.PluviometerRain != null) {
                        var pluviometerRainSamples = output.PluviometerRain.Where(d => d.Time >= startTime).ToList();
                        output.Output.PluviometerRainTimeSeries.Source.SaveDataSamples(pluviometerRainSamples, timeOfForecast);
                        computeDispatcher.AppendObservedAndForecastCompute(pluviometerRainSamples, timeOfForecast, output.Output.PluviometerRainTimeSeries);
                    }
                }
            }
        }
    }
}
