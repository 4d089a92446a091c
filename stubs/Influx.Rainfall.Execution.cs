// Stand-in for the host platform: FendaVia.Influx.Rainfall.Execution (the rainfall computation engine and its inputs/results) and FendaVia.Influx.OfflineSimulation.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Rainfall.Entities;
using FendaVia.Influx.Spatial;

namespace FendaVia.Influx.Rainfall.Execution
{
    public class AreaComputeInformation
    {
        public AreaComputeInformation(RainArea area, IEnumerable<RainGauge> pluviometers)
        {
            Area = area;
            Pluviometers = pluviometers;
            TimeSeries = (pluviometers ?? Enumerable.Empty<RainGauge>())
                .Select(g => g?.PrecipitationTimeSeries).Where(s => s != null).Cast<TimeSeriesBase>().ToArray();
        }

        public AreaComputeInformation(RainArea area, ITimeSeriesBase timeSeries)
        {
            Area = area;
            TimeSeries = timeSeries is TimeSeriesBase series ? new[] { series } : Array.Empty<TimeSeriesBase>();
        }

        public RainArea Area { get; }
        public IEnumerable<RainGauge> Pluviometers { get; }
        public IEnumerable<TimeSeriesBase> TimeSeries { get; }
    }

    public class IntervalTime(DateTime? start, DateTime? end)
    {
        public DateTime? Start { get; set; } = start;
        public DateTime? End { get; set; } = end;
    }

    public class RainfallInputComputation(RainfallInput input, IEnumerable<AreaComputeInformation> computeInformations, DateTime startTime, DateTime endTime)
    {
        public RainfallInput Input { get; } = input;
        public IEnumerable<AreaComputeInformation> ComputeInformations { get; } = computeInformations.ToArray();
        public DateTime StartTime { get; } = startTime;
        public DateTime EndTime { get; } = endTime;
    }

    public class RainfallComputationContext(CancellationToken cancellationToken)
    {
        public CancellationToken CancellationToken { get; } = cancellationToken;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public RainArea[] RainAreas { get; set; } = Array.Empty<RainArea>();
        public RainfallInput[] RainInputs { get; set; } = Array.Empty<RainfallInput>();
        public TimeSpan MaxForecast { get; set; }
        public bool ComputeForecast { get; set; }
        public bool ComputeNetRain { get; set; }
        public TaskProgress Progress { get; set; }
        public TimeSpan StepResult { get; set; }
        public TimeSpan ComputationStep { get; set; }
        public string ExportFolder { get; set; }
    }

    public interface IRainfallComputationService
    {
        IEnumerable<RainfallComputationItems> ComputeRainfall(RainfallComputationContext context);
    }

    /// <summary>One named result set: samples per area id, ordered by time.</summary>
    public class RainfallComputationItems(string name)
    {
        readonly Dictionary<Guid, SortedList<DateTime, DataSample<double>>> samples = new();

        public string Name { get; } = name;

        public void Add(Guid areaId, DataSample<double> sample)
        {
            if (!samples.TryGetValue(areaId, out var list))
                samples[areaId] = list = new SortedList<DateTime, DataSample<double>>();
            list[sample.Time] = sample;
        }

        public DataSample<double>[] GetSamples(Guid areaId) =>
            samples.TryGetValue(areaId, out var list) ? list.Values.ToArray() : Array.Empty<DataSample<double>>();
    }

    /// <summary>
    /// The host's rainfall engine: per input and area, one value per result step from StartTime to EndTime
    /// (gauges: mean of the valid samples; meteo model: its sample; spatial: mean of the non-null cells whose centre lies inside
    /// the area's polygon, none for an area without one),
    /// forecasts issued at EndTime up to EndTime + MaxForecast, "Raw Rain" = first input with a value, "NetRain" = raw rain.
    /// </summary>
    public class RainfallComputationService : IRainfallComputationService
    {
        public IEnumerable<RainfallComputationItems> ComputeRainfall(RainfallComputationContext context)
        {
            var observedTimes = Grid(context.StartTime, context.EndTime, context.StepResult);
            var forecastTimes = context.ComputeForecast && context.MaxForecast > TimeSpan.Zero
                ? Grid(context.EndTime + context.StepResult, context.EndTime + context.MaxForecast, context.StepResult)
                : new List<DateTime>();
            var forecast = new Forecast(context.EndTime);
            var inputs = context.RainInputs ?? Array.Empty<RainfallInput>();
            var areas = context.RainAreas ?? Array.Empty<RainArea>();

            var results = new List<RainfallComputationItems>();
            var rawRain = new RainfallComputationItems("Raw Rain");
            var perInput = new List<(Dictionary<DateTime, double>[] Observed, Dictionary<DateTime, double>[] Forecast)>();

            for (int i = 0; i < inputs.Length; i++)
            {
                var input = inputs[i];
                context.Progress?.ReportProgress(i * 100.0 / inputs.Length, input.Name);
                var items = new RainfallComputationItems(input.Name);
                var observed = new Dictionary<DateTime, double>[areas.Length];
                var forecasted = new Dictionary<DateTime, double>[areas.Length];
                for (int a = 0; a < areas.Length; a++)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    observed[a] = ObservedValues(input, areas[a], context.StartTime, context.EndTime, observedTimes);
                    forecasted[a] = forecastTimes.Count > 0 ? ForecastValues(input, areas[a], context.EndTime, forecastTimes) : new Dictionary<DateTime, double>();
                    foreach (var (time, value) in observed[a].OrderBy(p => p.Key))
                        items.Add(areas[a].Id, new DataSample<double>(time, value));
                    foreach (var (time, value) in forecasted[a].OrderBy(p => p.Key))
                        items.Add(areas[a].Id, new ForecastDataSample<double>(forecast, new DataSample<double>(time, value)));
                }

                perInput.Add((observed, forecasted));
                results.Add(items);
            }

            for (int a = 0; a < areas.Length; a++)
            {
                foreach (var time in observedTimes)
                    if (FirstValue(perInput.Select(p => p.Observed[a]), time) is double value)
                        rawRain.Add(areas[a].Id, new DataSample<double>(time, value));
                foreach (var time in forecastTimes)
                    if (FirstValue(perInput.Select(p => p.Forecast[a]), time) is double value)
                        rawRain.Add(areas[a].Id, new ForecastDataSample<double>(forecast, new DataSample<double>(time, value)));
            }

            results.Add(rawRain);

            if (context.ComputeNetRain)
            {
                var netRain = new RainfallComputationItems("NetRain");
                foreach (var area in areas)
                    foreach (var sample in rawRain.GetSamples(area.Id))
                        netRain.Add(area.Id, sample);
                results.Add(netRain);
            }

            context.Progress?.ReportProgress(100);
            return results;
        }

        static List<DateTime> Grid(DateTime start, DateTime end, TimeSpan step)
        {
            var times = new List<DateTime>();
            for (var t = start; t <= end; t += step)
                times.Add(t);
            return times;
        }

        static double? FirstValue(IEnumerable<Dictionary<DateTime, double>> values, DateTime time)
        {
            foreach (var byTime in values)
                if (byTime.TryGetValue(time, out var value))
                    return value;
            return null;
        }

        static Dictionary<DateTime, double> ObservedValues(RainfallInput input, RainArea area, DateTime start, DateTime end, List<DateTime> times)
        {
            var values = new Dictionary<DateTime, double>();
            switch (input)
            {
                case PluviometerRainfallInput:
                    var gauges = area.GetAttachedProperty<RainSetting>()?.Pluviometers?.Where(g => g?.PrecipitationTimeSeries != null).ToArray()
                                 ?? Array.Empty<RainGauge>();
                    var gaugeSamples = gauges.SelectMany(g => g.PrecipitationTimeSeries.GetDataSamples(start, end))
                        .Where(s => s.IsValidAndNotMissing()).ToLookup(s => s.Time);
                    foreach (var time in times)
                        if (gaugeSamples.Contains(time))
                            values[time] = gaugeSamples[time].Average(s => s.Value);
                    break;
                case MeteoModelRainfallInput meteo when meteo.ScalarTimeSeries != null:
                    AddOnGrid(values, meteo.ScalarTimeSeries.GetDataSamples(start, end), times);
                    break;
                case SpatialRainfallInput spatial when spatial.SpatialTimeSeries != null:
                    AddFieldsOnGrid(values, spatial.SpatialTimeSeries.GetDataSamples<SpatialField>(start, end), times, CoveredCells(area, spatial.SpatialTimeSeries));
                    break;
            }

            return values;
        }

        static Dictionary<DateTime, double> ForecastValues(RainfallInput input, RainArea area, DateTime issueLimit, List<DateTime> times)
        {
            var values = new Dictionary<DateTime, double>();
            switch (input)
            {
                case MeteoModelRainfallInput meteo when meteo.ScalarTimeSeries != null:
                    var newest = meteo.ScalarTimeSeries.GetAllForecastTimes(DateTime.MinValue, issueLimit).OrderBy(t => t).LastOrDefault();
                    if (newest != default)
                        AddOnGrid(values, meteo.ScalarTimeSeries.GetForecastDataSamples(newest), times);
                    break;
                case SpatialRainfallInput spatial when spatial.SpatialTimeSeries != null:
                    AddFieldsOnGrid(values, spatial.SpatialTimeSeries.GetBestDataSamples(times[0], times[^1], false), times, CoveredCells(area, spatial.SpatialTimeSeries));
                    break;
            }

            return values;
        }

        static void AddOnGrid(Dictionary<DateTime, double> values, IEnumerable<DataSample<double>> samples, List<DateTime> times)
        {
            var grid = new HashSet<DateTime>(times);
            foreach (var sample in samples.Where(s => grid.Contains(s.Time) && s.IsValidAndNotMissing()))
                values[sample.Time] = sample.Value;
        }

        static void AddFieldsOnGrid(Dictionary<DateTime, double> values, IEnumerable<DataSample<SpatialField>> samples, List<DateTime> times, List<SpatialGridInfluxCell> covered)
        {
            var grid = new HashSet<DateTime>(times);
            foreach (var sample in samples.Where(s => grid.Contains(s.Time) && s.IsValidAndNotMissing()))
                if (FieldMean(sample.Value, covered) is double mean)
                    values[sample.Time] = mean;
        }

        static double? FieldMean(SpatialField field, List<SpatialGridInfluxCell> covered)
        {
            if (field is not SpatialField<double?> cells)
                return null;
            var values = covered.Select(c => cells[c.Column, c.Row]).OfType<double>().ToList();
            return values.Count == 0 ? null : values.Average();
        }

        // The grid cells whose centre falls on a pixel of the area's polygon as BitmapHelper rasterises it; none without a polygon.
        static List<SpatialGridInfluxCell> CoveredCells(RainArea area, SpatialTimeSeries series)
        {
            if (area is not Catchment { Points.Count: > 0 } catchment || series.SpatialGrid is not SpatialGridInflux grid)
                return new List<SpatialGridInfluxCell>();
            using var image = BitmapHelper.DrawImageFromPoints(catchment.Points);
            var north = image.VerticalOffset + (image.VerticalRatio * image.Bitmap.Height);
            return grid.Cells.Where(cell =>
            {
                var centre = BitmapHelper.ComputeCentroid(cell.Vertices.ToList());
                var x = (int)Math.Floor((centre.Longitude - image.HorizontalOffset) / image.HorizontalRatio);
                var y = (int)Math.Floor((north - centre.Latitude) / image.VerticalRatio);
                return x >= 0 && y >= 0 && x < image.Bitmap.Width && y < image.Bitmap.Height && image.Bitmap.GetPixel(x, y).ToArgb() != 0;
            }).ToList();
        }
    }
}

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationExecutionContext : IInfluxTaskExecutionContext
    {
        bool SingleStepMode { get; }
        DateTime StartTime { get; }
        DateTime EndTime { get; }
    }

    public interface IOfflineSimulationTask
    {
        void ExecuteOffline(IOfflineSimulationExecutionContext context);
    }

    public class OfflineSimulationExecutionContext : TaskExecutionContext, IOfflineSimulationExecutionContext
    {
        public bool SingleStepMode { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
