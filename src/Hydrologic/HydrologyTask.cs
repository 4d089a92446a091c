using Lordetro.Em2s.Application.TimeSeries;
using System.Diagnostics;
using System.Globalization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.Hydrology.Hydrologic;

/// <summary>
/// Runs a hydrogram model.
/// </summary>
internal class HydrologyTask
{
    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();
    private readonly HydrologyModel model;
    private readonly HydrologyInput[] inputs;
    private readonly HydrologyModelOutput[] outputs;

    /// <summary>
    /// Initializes a new instance of the <see cref="HydrologyTask"/> class.
    /// </summary>
    /// <param name="model">The model.</param>
    /// <param name="store">The entity store.</param>
    public HydrologyTask(HydrologyModel model, IExecutionEntityStore store)
    {
        ValidationHelper.IsNotNull(model, null);
        ValidationHelper.IsNotNull(store, null);

        this.model = model;
        this.inputs = model.InitializeInputs(store);
        outputs = this.model.GetOutputs(store.Entities);
    }

    /// <summary>
    /// Picks the simulated period, resuming from the latest stored run's hotstart time when
    /// allowed, then runs and stores the results.
    /// </summary>
    public void Execute(IInfluxTaskExecutionContext context)
    {
        // Old executions are pruned first, so only runs newer than RunHistoryToKeep can serve as
        // hotstart sources.
        context.ModelExecutionRepository.DeleteHistory<HydrologyModelExecution>(context.CurrentTime - this.model.RunHistoryToKeep, this.model);

        // Rounded to the scheduler period so scheduled runs share a time of forecast.
        var timeOfForecast = context.CurrentTime.RoundDate(this.model.InfluxScheduler.Period.TimeSpan);
        if (context.IsStartupTask &&
            context.ModelExecutionRepository.GetModelExecution<RainfallModelExecution>(
                new ModelExecutionCriteria(this.model, timeOfForecast, timeOfForecast, true)).Length != 0)
        {
            // Don't run if rainfall model is already running for this TOF
            return;
        }

        // Without a previous run, the simulation starts a full spin-up duration before the
        // forecast time.
        var startTime = timeOfForecast - this.model.SpinupDuration;
        HydrologyModelExecution previousRun = null;

        // TOF : il faut calculer x hindcast, et y forecasts
        // x hindcast = à partir du dernier run historique on calcul jusqu'au moment où commence la météo prévue
        // y forecasts = si météo prévue on remonte, sinon on calcul x forecast
        var hydrologyUserParameters = context.Parameters as HydrologyRunUserParameters;
        bool coldHydrologyRunRequested = false;
        if (hydrologyUserParameters != null)
        {
            // This is a special temporary undocumented API
            timeOfForecast = hydrologyUserParameters.TimeOfForecast.ToUniversalTime();
            coldHydrologyRunRequested = hydrologyUserParameters.ColdStart;
            startTime = timeOfForecast.AddMinutes(-hydrologyUserParameters.HindcastMinutes).Add(-this.model.HindcastOffset);
        }

        // Undocumented code : TOF must be now - 1 min min cause cannot compute the future
        timeOfForecast.IsLowerThanCurrentUtcTime();
        
        if (!coldHydrologyRunRequested)
        {
            // Get previous non-cold run execution
            var queryCriteria = new ModelExecutionCriteria(this.model, startTime, timeOfForecast.AddSeconds(-1), true);
            // Special case, for a medium-term forecast based periodically relaunched, we restrict the possible origins from t0-2h to t0-1h cause if by some reason
            // the run takes more than 1 hour we don't won't the forecasts computed by the new run overlapping the former forecasts 
            if (hydrologyUserParameters != null)
            {
                var latestAllowedOrigin = timeOfForecast.AddMinutes(-hydrologyUserParameters.HindcastMinutes);
                queryCriteria = new ModelExecutionCriteria(this.model, startTime, latestAllowedOrigin, true);
            }
           
            // The highest Id is taken as the most recent execution.
            previousRun = context.ModelExecutionRepository.GetModelExecution<HydrologyModelExecution>(queryCriteria)
                .OrderBy(m => m.Id).LastOrDefault();
            if (previousRun != null)
            {
                // The stored state already includes the step at the hotstart time, so the run
                // resumes with the step after it.
                startTime = previousRun.HotStartupTime + this.model.TimeStep;
            }
        }

        var endTime = timeOfForecast;

        // Check if we have valid forecasts
        var firstInput = inputs[0];
        
        // The first input alone decides how far ahead the forecast goes; the series is looked at
        // up to one day past TOF.
        var timeSeriesValues = firstInput.TimeSeries.GetBestDataSamples(startTime, timeOfForecast.AddDays(1), false);

        if (timeSeriesValues is {Length: > 0})
        {
            // Check if really last time found is in the future
            var lastSampleTime = timeSeriesValues.Max(c => c.Time);
            if (lastSampleTime > timeOfForecast)
            {
                // The end of the run moves to the last available sample, so it is never earlier
                // than TOF.
                endTime = lastSampleTime;
            }
        }

        TraceSource.TraceInformation(HydrologyResources.ExecutingHydrologyModel.FormatCurrentCulture(this.model.Name, startTime, endTime));
        Run(context, startTime, timeOfForecast, endTime, previousRun);
        TraceSource.TraceInformation(HydrologyResources.EndExecutingHydrologicModel.FormatCurrentCulture(this.model.Name));
    }

    /// <summary>
    /// Creates and saves an execution record at the start and again on success or failure;
    /// exceptions are rethrown after the error text is saved.
    /// </summary>
    private void Run(IInfluxTaskExecutionContext context, DateTime startTime, DateTime timeOfForecast, DateTime endTime, HydrologyModelExecution previousRun)
    {
        var execution = context.ModelExecutionRepository.CreateNewModelExecution<HydrologyModelExecution>(this.model, this.model.Name, timeOfForecast);
        try
        {
            // A hotstart file that is missing or does not fit the current catchments is ignored,
            // and the run falls back to a cold start with full spin-up, before the rain is loaded.
            string previousRunHotstartFile = null;
            if (previousRun != null)
            {
                previousRunHotstartFile = Path.Combine(previousRun.RunDirectory, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd-HH-mm-ss}.hydrology", previousRun.HotStartupTime));
                TraceSource.TraceVerbose(HydrologyResources.UsingHotstartFile.FormatCurrentCulture(previousRunHotstartFile));
                // Control that our file is OK
                var checker = new HydrologyComputeHotStartFile(this.outputs.Select(o => new HydrologyComputeItem(o, [])));
                if (!File.Exists(previousRunHotstartFile) || !checker.IsFileValid(previousRunHotstartFile))
                {
                    // It is an error, cause we don't have a HOTSTARTUP file, then we extend execution period **AS IF** we were doing a non-hotstart run
                    startTime = timeOfForecast - this.model.SpinupDuration;
                    TraceSource.TraceError(HydrologyResources.IgnoreHotstartFile.FormatCurrentCulture(previousRunHotstartFile));
                    previousRunHotstartFile = null;
                }
            }

            // Save initial execution status
            execution.Hindcast = timeOfForecast - startTime;
            execution.Forecast = endTime - timeOfForecast;
            context.ModelExecutionRepository.Save(execution);

            // --------------------------
            // Load data
            // --------------------------
            int total = this.outputs.Length;
            int progress = 0;
            context.Progress.ReportOperation(HydrologyResources.LoadingData);
            var computeItems = new List<HydrologyComputeItem>();
            foreach (var output in this.outputs)
            {
                // Loading covers 0-40% of the progress bar and saving covers 70-100%; the engine
                // is given the progress object for the range in between.
                context.Progress.ReportProgress(progress++ * 40D / total);
                context.CancellationToken.ThrowIfCancellationRequested();

                // Each output needs exactly one input for its sub-catchment, otherwise Single
                // throws.
                var bestTimeSeriesData = inputs.Single(c => c.Area == output.SubCatchment).TimeSeries.GetBestDataSamples(startTime, endTime, false);

                if (bestTimeSeriesData.Length == 0)
                {
                    throw new InvalidOperationException(HydrologyResources.NoInputDataForCatchment.FormatCurrentCulture(output.Name));
                }
                var convertedData = new List<DataSample<double>>();
                bestTimeSeriesData.ForEach(x =>
                {
                    if (x.IsMissing)
                    {
                        // If it is missing we don't factor it reduction nor impervious factor
                        convertedData.Add(InfluxDataSampleHelper.CreateMissing<double>(x.Time));
                    }
                    else
                    {
                        // Rain is scaled by both factors, e.g. 10 × 0.8 × 0.5 = 4. Missing samples
                        // stay missing and are not turned into zero.
                        convertedData.Add(x.DuplicateWithValue(x.Value * output.ReductionFactor * output.ImperviousFactor));
                    }
                });
                computeItems.Add(new HydrologyComputeItem(output, convertedData));
            }

            // Setup computation
            var hydrologyEngine = new HydrologyComputeEngine(startTime, endTime, model.TimeStep, execution.RunDirectory, computeItems);
            if (previousRunHotstartFile != null)
            {
                hydrologyEngine.InputHotstartupFile = previousRunHotstartFile;
            }

            // The state at TOF minus HindcastOffset is written out so the next run can resume from
            // it.
            hydrologyEngine.HotStartOutputTime = timeOfForecast - this.model.HindcastOffset;

            // Run computation
            hydrologyEngine.Execute(context.CancellationToken, context.Progress);

            // Save hotstart
            execution.HotStartupTime = hydrologyEngine.HotStartOutputTime.Value;

            // --------------------------
            // Save data
            // --------------------------
            using (var computeDispatcher = context.ComputeDispatcherFactory.Create(this.model.Name))
            {
                context.Progress.ReportOperation(HydrologyResources.SavingResults);

                total = computeItems.Count;
                progress = 0;
                foreach (var catchmentResult in computeItems)
                {
                    context.Progress.ReportProgress(progress++ * 30D / total + 70D);
                    context.CancellationToken.ThrowIfCancellationRequested();

                    // Results are stored against this TOF before they are sent to the dispatcher.
                    catchmentResult.Output.FlowTimeSeries.Source.SaveDataSamples(catchmentResult.ComputedFlow, timeOfForecast);
                    computeDispatcher.AppendObservedAndForecastCompute(catchmentResult.ComputedFlow, timeOfForecast, catchmentResult.Output.FlowTimeSeries);
                }
            }

            execution.ExecutionEnd(true);
            context.ModelExecutionRepository.Save(execution);
        }
        catch (Exception e)
        {
            TraceSource.TraceException(e);
            execution.Errors = e.ToString();
            execution.ExecutionEnd(false);
            context.ModelExecutionRepository.Save(execution);
            throw;
        }
    }
}
