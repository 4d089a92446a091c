// Stand-in for the host platform: root FendaVia.Influx entity types (influx entities, rain areas and settings, environment, quantities).
using System.Globalization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Rainfall.Entities;

namespace FendaVia.Influx
{
    public interface IGeographicArea
    {
    }

    public class InfluxEntity : EntityBase
    {
        private readonly Dictionary<Type, object> attachedProperties = new Dictionary<Type, object>();

        // The attached object of type T (exact type first, else the first one assignable to T), or null.
        public T GetAttachedProperty<T>()
        {
            if (attachedProperties.TryGetValue(typeof(T), out var value))
            {
                return (T)value;
            }

            return attachedProperties.Values.OfType<T>().FirstOrDefault();
        }

        public void SetAttachedProperty<T>(T value)
        {
            if (value == null)
            {
                attachedProperties.Remove(typeof(T));
            }
            else
            {
                attachedProperties[typeof(T)] = value;
            }
        }

        public void SaveInfluxEntity(IInfluxEntitySaveChangesContext context) => OnSaveInfluxEntity(context);

        protected virtual void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
        }
    }

    public class RainArea : InfluxEntity
    {
        private readonly Dictionary<string, ScalarTimeSeries> attachedSeries = new Dictionary<string, ScalarTimeSeries>();

        public ScalarTimeSeries RawRainTimeSeries { get; set; }

        public ScalarTimeSeries WeatherTimeSeries { get; set; }

        public ScalarTimeSeries GetRawRainTimeSeries() => RawRainTimeSeries;

        public ScalarTimeSeries GetWeatherTimeSeries() => WeatherTimeSeries;

        public ScalarTimeSeries GetAttachedScalarTimeSeries(string key) =>
            key != null && attachedSeries.TryGetValue(key, out var series) ? series : null;

        public void SetAttachedScalarTimeSeries(string key, ScalarTimeSeries timeSeries)
        {
            if (timeSeries == null)
            {
                attachedSeries.Remove(key);
            }
            else
            {
                attachedSeries[key] = timeSeries;
            }
        }

        // Names from the root ancestor down to this area, joined with '/'.
        public string GetFullName()
        {
            var names = new List<string>();
            for (EntityBase e = this; e != null; e = e.Parent)
            {
                names.Insert(0, e.Name);
            }

            return string.Join("/", names);
        }
    }

    public class RainSetting
    {
        public bool Enable { get; set; }

        public bool SaveIntermediateResults { get; set; }

        public TimeSpan SettleTime { get; set; }

        public InfluxRainfallModel RainfallModel { get; set; }

        public IList<RainGauge> Pluviometers { get; set; } = new List<RainGauge>();

        public RainClassification Classification { get; set; }

        // Same key as HydroMeteoQuery builds: "{areaId}_{rainfallModelId}_{inputName}".
        public ScalarTimeSeries GetAttachedScalarTimeSeries(RainArea area, string inputName) =>
            area.GetAttachedScalarTimeSeries(string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}", area.Id, RainfallModel.Id, inputName));

        public bool IsLinkedWithRainfallModel(InfluxRainfallModel model) => RainfallModel == model;
    }

    public class RainClassification
    {
        public RainDetectionSetting RainDetection { get; set; } = new RainDetectionSetting();

        public FendaVia.Influx.Entities.ReturnPeriod ReturnPeriod { get; set; } = new FendaVia.Influx.Entities.ReturnPeriod();

        public PCAModel PCAModel { get; set; }
    }

    public class RainDetectionSetting
    {
        public RainDetectionCriteria MainCriteria { get; set; } = new RainDetectionCriteria();

        public RainDetectionCriteria AdjustmentCriteria { get; set; } = new RainDetectionCriteria();

        public TimeSpan DryPeriod { get; set; }
    }

    public class RainDetectionCriteria
    {
        public TimeSpan Duration { get; set; }

        public double Threshold { get; set; }
    }

    public static class InfluxEnvironment
    {
        private static string dataDirectory;

        public static string DataDirectory
        {
            get
            {
                if (dataDirectory == null)
                {
                    var fromEnvironment = Environment.GetEnvironmentVariable("INFLUX_DATA_DIRECTORY");
                    dataDirectory = string.IsNullOrEmpty(fromEnvironment)
                        ? Path.Combine(Path.GetTempPath(), "influx-data")
                        : fromEnvironment;
                }

                return dataDirectory;
            }

            set => dataDirectory = value;
        }

        public static string GetTemporaryFilePath() => Path.Combine(Path.GetTempPath(), "influx-" + Guid.NewGuid().ToString("N") + ".tmp");
    }

    public static class StandardQuantities
    {
        public const string Length = "Length";
        public const string RainIntensity = "RainIntensity";
        public const string Precipitations = "Precipitations";
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class StandardInfluxQuantityAttribute : Attribute
    {
        public StandardInfluxQuantityAttribute(string quantity)
        {
            Quantity = quantity;
        }

        public string Quantity { get; }
    }
}
