// Stand-in for the host platform: FendaVia.Em2s.TimeSeries samples and in-memory scalar and spatial time series.
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx.Spatial;

namespace FendaVia.Em2s.TimeSeries
{
    public enum DataSampleQuality
    {
        Good,
        Unchecked,
        Bad
    }

    public enum AggregationFunction
    {
        Sum
    }

    [Flags]
    public enum TimeSeriesExtensionQueryFlags
    {
        None = 0
    }

    public class DataSample<T>
    {
        public DataSample()
        {
        }

        public DataSample(DateTime time, T value)
        {
            Time = time;
            Value = value;
        }

        public DateTime Time { get; set; }

        public T Value { get; set; }

        public bool IsValid { get; set; } = true;

        public bool IsMissing { get; set; }

        public DataSampleQuality Quality { get; set; } = DataSampleQuality.Good;

        /// <summary>A copy of this sample of the same kind, quality and forecast included.</summary>
        public DataSample<T> Duplicate() => (DataSample<T>)MemberwiseClone();

        public DataSample<T> DuplicateWithValue(T value)
        {
            var copy = Duplicate();
            copy.Value = value;
            return copy;
        }

        public DataSample<T> DuplicateWithTime(DateTime time)
        {
            var copy = Duplicate();
            copy.Time = time;
            return copy;
        }

        public override string ToString() => IsMissing ? $"{Time:u} missing" : $"{Time:u} {Value}";
    }

    public static class DataSampleHelper
    {
        public static bool IsValidAndNotMissing<T>(this DataSample<T> sample) => sample.IsValid && !sample.IsMissing;

        public static bool IsInvalidOrMissing<T>(this DataSample<T> sample) => !sample.IsValidAndNotMissing();

        public static bool IsNotMissing<T>(this DataSample<T> sample) => !sample.IsMissing;

        public static bool IsForecast<T>(this DataSample<T> sample) => sample is ForecastDataSample<T>;

        public static DateTime GetForecastStartTime<T>(this DataSample<T> sample) => sample is ForecastDataSample<T> forecast ? forecast.Forecast.Time : sample.Time;

        public static IEnumerable<DataSample<double>> ReplaceInvalidOrMissingData(this IEnumerable<DataSample<double>> samples, double value) =>
            samples.Select(s => s.IsValidAndNotMissing() ? s : new DataSample<double>(s.Time, value));
    }

    public interface ITimeSeriesBase
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>Samples in memory: the observed ones by time, and each forecast by its issue time.</summary>
    public class TimeSeriesBase : ITimeSeriesBase
    {
        protected readonly SortedDictionary<DateTime, object> Observed = new();
        protected readonly SortedDictionary<DateTime, List<object>> Forecasts = new();

        /// <summary>Raised after each save or deletion with the series and the changed time range.</summary>
        public static event Action<ITimeSeriesBase, DateTime, DateTime> DataChanged;

        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public DataSample<T>[] GetDataSamples<T>(DateTime start, DateTime end) =>
            Observed.Where(p => p.Key >= start && p.Key <= end).Select(p => (DataSample<T>)p.Value).ToArray();

        public DateTime[] GetAllForecastTimes(DateTime start, DateTime end) => Forecasts.Keys.Where(t => t >= start && t <= end).ToArray();

        /// <summary>Observed samples, then those of the newest forecast past the last observed time.</summary>
        protected DataSample<T>[] GetBest<T>(DateTime start, DateTime end)
        {
            var samples = GetDataSamples<T>(start, end).ToList();
            var last = Observed.Count > 0 ? Observed.Keys.Last() : DateTime.MinValue;
            var newest = Forecasts.Where(f => f.Key <= end).Select(f => f.Value).LastOrDefault();
            if (newest != null)
                samples.AddRange(newest.Cast<DataSample<T>>().Where(s => s.Time > last && s.Time >= start && s.Time <= end));
            return samples.OrderBy(s => s.Time).ToArray();
        }

        protected void Store<T>(IEnumerable<DataSample<T>> samples, DateTime? timeOfForecast)
        {
            var list = samples.ToList();
            if (list.Count == 0)
                return;
            foreach (var sample in list)
            {
                if (sample is ForecastDataSample<T> forecastSample)
                    AddForecastSample(forecastSample.Forecast.Time, forecastSample);
                else if (timeOfForecast.HasValue && sample.Time > timeOfForecast.Value)
                    AddForecastSample(timeOfForecast.Value, new ForecastDataSample<T>(new Forecast(timeOfForecast.Value), sample));
                else
                    Observed[sample.Time] = sample;
            }

            DataChanged?.Invoke(this, list.Min(s => s.Time), list.Max(s => s.Time));
        }

        void AddForecastSample<T>(DateTime issueTime, ForecastDataSample<T> sample)
        {
            if (!Forecasts.TryGetValue(issueTime, out var forecast))
                Forecasts[issueTime] = forecast = new List<object>();
            forecast.RemoveAll(s => ((DataSample<T>)s).Time == sample.Time);
            forecast.Add(sample);
            forecast.Sort((a, b) => ((DataSample<T>)a).Time.CompareTo(((DataSample<T>)b).Time));
        }

        public void DeleteDataSamples(DataSamplesDeletionCriteria criteria)
        {
            foreach (var time in Observed.Keys.Where(t => t >= criteria.StartTime && t <= criteria.EndTime).ToList())
                Observed.Remove(time);
            DataChanged?.Invoke(this, criteria.StartTime, criteria.EndTime);
        }

        public override string ToString() => Name;
    }

    public class ScalarTimeSeries : TimeSeriesBase
    {
        /// <summary>The writer of this series: the series itself.</summary>
        public ScalarTimeSeries Source => this;

        public DataSample<double>[] GetDataSamples(DateTime start, DateTime end) => GetDataSamples<double>(start, end);

        public DataSample<double> GetDataSample(DateTime time) => (DataSample<double>)Observed.LastOrDefault(p => p.Key <= time).Value;

        public DataSample<double>[] GetBestDataSamples(DateTime start, DateTime end, bool flag) => GetBest<double>(start, end);

        public IEnumerable<DataSample<double>> GetForecastDataSamples(DateTime forecastTime) =>
            Forecasts.TryGetValue(forecastTime, out var samples) ? samples.Cast<DataSample<double>>().ToArray() : [];

        /// <summary>Samples up to timeOfForecast are observed; later ones form the forecast issued at timeOfForecast.</summary>
        public void SaveDataSamples(IEnumerable<DataSample<double>> samples, DateTime timeOfForecast) => Store(samples, timeOfForecast);

        public void SaveDataSamples(IEnumerable<DataSample<double>> samples) => Store(samples, null);

        public void SaveForecastDataSamples(ForecastDataSamples<double> forecast) =>
            Store(forecast.Samples.Select(s => new ForecastDataSample<double>(forecast.Forecast, s)), null);
    }

    public class SpatialTimeSeries : TimeSeriesBase
    {
        public SpatialGrid SpatialGrid { get; set; }

        public DataSample<SpatialField>[] GetBestDataSamples(DateTime start, DateTime end, bool flag = false, TimeSeriesExtensionQueryFlags queryFlags = TimeSeriesExtensionQueryFlags.None) =>
            GetBest<SpatialField>(start, end);

        public void Save(IEnumerable<DataSample<SpatialField>> samples, DateTime? timeOfForecast = null) => Store(samples, timeOfForecast);
    }

    public class ScalarTimeSeriesReference
    {
        public ScalarTimeSeriesReference(bool embedded)
        {
        }

        public ScalarTimeSeries Instance { get; set; }

        public void CreateTimeSeriesIfNotExists(Action<ScalarTimeSeries> init)
        {
            if (Instance != null)
                return;
            var series = new ScalarTimeSeries();
            init(series);
            Instance = series;
        }

        public void CreateOrDeleteEmbeddedTimeSeries(string name, bool create)
        {
            if (!create)
                Instance = null;
            else
                Instance ??= new ScalarTimeSeries { Name = name };
        }
    }

    public class DataSamplesDeletionCriteria(DateTime startTime, DateTime endTime)
    {
        public DateTime StartTime { get; } = startTime;

        public DateTime EndTime { get; } = endTime;
    }
}

namespace FendaVia.Em2s.TimeSeries.ForecastData
{
    public class Forecast(DateTime time)
    {
        public DateTime Time { get; } = time;
    }

    public class ForecastDataSample<T> : DataSample<T>
    {
        public ForecastDataSample(Forecast forecast, DataSample<T> sample) : base(sample.Time, sample.Value)
        {
            Forecast = forecast;
            IsValid = sample.IsValid;
            IsMissing = sample.IsMissing;
            Quality = sample.Quality;
        }

        public Forecast Forecast { get; }
    }

    public class ForecastDataSamples<T>(Forecast forecast, IEnumerable<ForecastDataSample<T>> samples)
    {
        public Forecast Forecast { get; } = forecast;

        public IReadOnlyList<ForecastDataSample<T>> Samples { get; } = samples.ToList();
    }
}

namespace FendaVia.Em2s.TimeSeries.Data
{
    public class DataSampleBuilder<T>(DataSample<T> template)
    {
        readonly DataSample<T> sample = template.Duplicate();

        public DataSampleBuilder<T> WithValue(T value)
        {
            sample.Value = value;
            return this;
        }

        public DataSample<T> Build() => sample.Duplicate();
    }
}

namespace Lordetro.Em2s.Application.TimeSeries
{
    /// <summary>Marks the namespace that src/ imports for the time-series writers.</summary>
    public static class TimeSeriesApplication
    {
    }
}
