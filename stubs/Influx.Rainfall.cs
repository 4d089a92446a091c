// Stand-in for the host platform: FendaVia.Influx.Rainfall module and FendaVia.Influx.Rainfall.Entities (rainfall model base, inputs, net rain setting).
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Rainfall
{
    public class RainfallModule : FendaVia.Influx.Module.InfluxModule
    {
    }
}

namespace FendaVia.Influx.Rainfall.Entities
{
    public class ModelRainArea
    {
        public RainArea RainArea { get; set; }

        public RainSetting RainSetting { get; set; }
    }

    public abstract class InfluxRainfallModel : InfluxEntity, IModelWithFaultTimeSeries
    {
        public TimeSpan ResultStep { get; set; } = TimeSpan.FromMinutes(5);

        public TimeSpan ComputeStep { get; set; } = TimeSpan.FromMinutes(5);

        public ScalarTimeSeries FaultTimeSeries { get; set; }

        public abstract RainfallInput[] GetInputs(IInfluxEntitySaveChangesContext context);

        public abstract RainfallInput[] GetInputs(IExecutionEntityStore entityStore);

        public void SaveModelFaultTimeSeries(DateTime time, bool isFaulted = false, IComputeDispatcherFactory computeDispatcherFactory = null) =>
            FaultTimeSeries = ModelHelper.SaveFault(FaultTimeSeries, Name, time, isFaulted, computeDispatcherFactory);

        // The rain areas among the entities whose setting is enabled and linked with this model.
        protected IEnumerable<ModelRainArea> GetModelAreas(IEnumerable<EntityBase> entities) =>
            entities.OfType<RainArea>()
                .Select(area => new ModelRainArea { RainArea = area, RainSetting = area.GetAttachedProperty<RainSetting>() })
                .Where(item => item.RainSetting != null && item.RainSetting.Enable && item.RainSetting.IsLinkedWithRainfallModel(this))
                .ToArray();
    }

    public abstract class RainfallInput
    {
        public string Name { get; set; }

        public bool EnableRecompute { get; set; }
    }

    public class PluviometerRainfallInput : RainfallInput
    {
    }

    public class SpatialRainfallInput : RainfallInput
    {
        public SpatialTimeSeries SpatialTimeSeries { get; set; }
    }

    public class MeteoModelRainfallInput : RainfallInput
    {
        public ScalarTimeSeries ScalarTimeSeries { get; set; }
    }

    public class NetRainSetting
    {
        public bool Enable { get; set; }
    }
}
