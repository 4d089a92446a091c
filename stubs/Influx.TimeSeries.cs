// Stand-in for the host platform: FendaVia.Influx.TimeSeries sample factories, aggregation and rain helpers.
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.TimeSeries
{
    public static class InfluxDataSampleHelper
    {
        /// <summary>A raw sample; isValid false marks it as an error sample.</summary>
        public static DataSample<double> CreateRaw(DateTime time, double value, bool isValid = true, DataSampleQuality quality = DataSampleQuality.Good) =>
            new(time, value) { IsValid = isValid, Quality = quality };

        public static DataSample<T> CreateMissing<T>(DateTime time) => new(time, default) { IsMissing = true };

        /// <summary>
        /// One sample per step on the grid start, start + step, ... up to end; each sums the valid samples in
        /// [t, t + step) and keeps their forecast; a step without any is missing.
        /// </summary>
        public static DataSample<T>[] AggregateDataSamples<T>(DateTime start, DateTime end, TimeSpan step, AggregationFunction function, IEnumerable<DataSample<T>> samples)
        {
            var valid = samples.Where(s => s.IsValidAndNotMissing()).ToList();
            var result = new List<DataSample<T>>();
            for (var time = start; time <= end; time += step)
            {
                var window = valid.Where(s => s.Time >= time && s.Time < time + step).ToList();
                if (window.Count == 0)
                {
                    result.Add(CreateMissing<T>(time));
                    continue;
                }

                var sum = new DataSample<T>(time, (T)(object)window.Sum(s => Convert.ToDouble(s.Value)));
                result.Add(window[0] is ForecastDataSample<T> forecast ? new ForecastDataSample<T>(forecast.Forecast, sum) : sum);
            }

            return result.ToArray();
        }
    }

    public static class RainHelper
    {
        /// <summary>Rain per step on the grid start, start + step, ... up to end: the sum of the valid samples in [t, t + step).</summary>
        public static IEnumerable<DataSample<double>> RainAccumulation(DateTime start, DateTime end, TimeSpan step, IEnumerable<DataSample<double>> samples)
        {
            var valid = samples.Where(s => s.IsValidAndNotMissing()).ToList();
            for (var time = start; time <= end; time += step)
                yield return InfluxDataSampleHelper.CreateRaw(time, valid.Where(s => s.Time >= time && s.Time < time + step).Sum(s => s.Value));
        }

        /// <summary>The accumulation per step expressed per hour.</summary>
        public static IEnumerable<DataSample<double>> RainIntensity(DateTime start, DateTime end, TimeSpan step, IEnumerable<DataSample<double>> samples) =>
            RainAccumulation(start, end, step, samples).Select(s => s.DuplicateWithValue(s.Value * 60 / step.TotalMinutes)).ToList();
    }
}
