// Stand-in for the host platform: FendaVia.Influx.Entities (catchments, rain gauges, return periods, PCA models, model base classes).
using System.Drawing;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Rainfall.Entities;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Entities
{
    public class Catchment : RainArea, IGeographicArea
    {
        public List<Catchment> SubCatchments { get; set; } = new List<Catchment>();

        public List<Location> Points { get; set; } = new List<Location>();

        public string Tag { get; set; }
    }

    public class RainGauge : InfluxEntity
    {
        public Location Location { get; set; }

        public ScalarTimeSeries PrecipitationTimeSeries { get; set; }

        public ScalarTimeSeries FaultTimeSeries { get; set; }

        public ScalarTimeSeries CommunicationFailureTimeSeries { get; set; }
    }

    public class ReturnPeriodInput
    {
        public string Label { get; set; }

        public Color Color { get; set; }

        // Accumulation threshold per accumulation duration.
        public Dictionary<TimeSpan, double> Thresholds { get; set; } = new Dictionary<TimeSpan, double>();
    }

    public class ReturnPeriodRank
    {
        public string Label { get; set; }

        public int Rank { get; set; }
    }

    public class ReturnPeriod
    {
        // Ordered from the most frequent to the rarest.
        public List<ReturnPeriodInput> Inputs { get; set; } = new List<ReturnPeriodInput>();

        public TimeSpan PeriodReference { get; set; }

        public IEnumerable<TimeSpan> EventPeriodIndicator { get; set; } = new List<TimeSpan>();

        // The highest input whose threshold for the duration is reached; Rank is its 1-based index (0 and null label if none).
        public ReturnPeriodRank ComputeReturnPeriodRank(double accumulation, TimeSpan duration)
        {
            var result = new ReturnPeriodRank();
            for (var i = 0; i < Inputs.Count; i++)
            {
                if (Inputs[i].Thresholds.TryGetValue(duration, out var threshold) && accumulation >= threshold)
                {
                    result.Label = Inputs[i].Label;
                    result.Rank = i + 1;
                }
            }

            return result;
        }
    }

    public enum PCAGroupType
    {
        Unknown = 0,
        Group1 = 1,
        Group2 = 2,
        Group3 = 3,
        Group4 = 4,
        Group5 = 5,
        Group6 = 6,
        Group7 = 7,
        Group8 = 8,
        Group9 = 9,
    }

    public static class PCAGroupTypeParser
    {
        public static PCAGroupType ParseInt(int value) => (PCAGroupType)value;
    }

    public class PCAGroup
    {
        public PCAGroupType GroupType { get; set; }

        public string Name { get; set; }
    }

    public class PCAModel : InfluxEntity
    {
        public ScalarTimeSeries WeatherTypeTimeSeries { get; set; }

        public List<PCAGroup> Groups { get; set; } = new List<PCAGroup>();
    }

    public class EntityReference<T>
    {
        public T Instance { get; set; }
    }

    public class EntityCollection<T>
    {
        public IList<T> Collection { get; } = new List<T>();
    }

    // Shared work of the model base classes.
    internal static class ModelHelper
    {
        public static ScalarTimeSeries SaveFault(ScalarTimeSeries faultTimeSeries, string modelName, DateTime time, bool isFaulted, IComputeDispatcherFactory computeDispatcherFactory)
        {
            faultTimeSeries ??= new ScalarTimeSeries { Name = modelName + " - Fault" };
            var samples = new List<DataSample<double>> { new DataSample<double>(time, isFaulted ? 1D : 0D) };
            faultTimeSeries.Source.SaveDataSamples(samples);
            if (computeDispatcherFactory != null)
            {
                using var dispatcher = computeDispatcherFactory.Create(modelName);
                dispatcher.AppendObservedCompute(samples, faultTimeSeries);
            }

            return faultTimeSeries;
        }

        public static TOutput[] GetOutputs<TOutput>(EntityBase model, IEnumerable<EntityBase> entities)
            where TOutput : EntityBase =>
            entities.OfType<TOutput>().Where(o => o.Parent != null && o.Parent.Id == model.Id).ToArray();

        public static TOutput[] GetOutputs<TOutput>(EntityBase model, IConfigurationRepository repository)
            where TOutput : EntityBase
        {
            var criteria = new ObjectCriteria();
            criteria.Types.Add(typeof(TOutput));
            criteria.Properties.Add(new ObjectPropertyCriteria(nameof(EntityBase.Parent), ObjectPropertyOperatorCriteria.Equal, model.Id));
            return repository.Get(criteria).Cast<TOutput>().ToArray();
        }

        // One output per sub-catchment of the catchment: existing ones are kept, missing ones are created and added, stale ones removed.
        public static TOutput[] CompleteOutputs<TOutput>(
            EntityBase model,
            Catchment catchment,
            IInfluxEntitySaveChangesContext context,
            IEnumerable<TOutput> existing,
            Func<TOutput, Catchment> getSubCatchment,
            Action<TOutput, Catchment> setSubCatchment)
            where TOutput : EntityBase, new()
        {
            var existingOutputs = (existing ?? Enumerable.Empty<TOutput>()).ToList();
            var result = new List<TOutput>();
            foreach (var subCatchment in catchment?.SubCatchments ?? new List<Catchment>())
            {
                var output = existingOutputs.FirstOrDefault(o => !result.Contains(o) && getSubCatchment(o)?.Id == subCatchment.Id);
                if (output == null)
                {
                    output = new TOutput { Name = subCatchment.Name, Parent = model };
                    setSubCatchment(output, subCatchment);
                    context.AddEntity(output);
                }
                else
                {
                    setSubCatchment(output, subCatchment);
                }

                result.Add(output);
            }

            foreach (var stale in existingOutputs.Where(o => !result.Contains(o)))
            {
                context.RemoveEntity(stale);
            }

            return result.ToArray();
        }
    }

    public abstract class OldRainfallModel : InfluxEntity
    {
        public TimeSpan TimeStep { get; set; }

        public bool ComputeNetRain { get; set; }

        public Catchment Catchment { get; set; }

        public ScalarTimeSeries FaultTimeSeries { get; set; }

        public virtual IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore) => new List<ITimeSeriesBase>();

        public void SaveModelFaultTimeSeries(DateTime time, bool isFaulted = false, IComputeDispatcherFactory computeDispatcherFactory = null) =>
            FaultTimeSeries = ModelHelper.SaveFault(FaultTimeSeries, Name, time, isFaulted, computeDispatcherFactory);
    }

    public abstract class OldRainfallModel<TOutput> : OldRainfallModel
        where TOutput : OldRainfallCoreModelOutput, new()
    {
        public TOutput[] GetOutputs(IEnumerable<EntityBase> entities) => ModelHelper.GetOutputs<TOutput>(this, entities);

        protected IEnumerable<TOutput> CompleteEntityConfiguration(IInfluxEntitySaveChangesContext context) =>
            ModelHelper.CompleteOutputs(
                this,
                Catchment,
                context,
                ModelHelper.GetOutputs<TOutput>(this, context.Repository),
                o => o.SubCatchment,
                (o, c) => o.SubCatchment = c);
    }

    public class OldRainfallCoreModelOutput : InfluxEntity
    {
        public Catchment SubCatchment { get; set; }

        public ScalarTimeSeries RawRainTimeSeries { get; set; } = new ScalarTimeSeries { Name = "Raw rain" };

        public ScalarTimeSeries NetRainTimeSeries { get; set; } = new ScalarTimeSeries { Name = "Net rain" };
    }

    public abstract class HydrologyModel<TOutput> : InfluxEntity, IModelWithFaultTimeSeries
        where TOutput : HydrologyModelOutput, new()
    {
        public Catchment Catchment { get; set; }

        public InfluxRainfallModel RainfallModel { get; set; }

        public ScalarTimeSeries FaultTimeSeries { get; set; }

        public virtual IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore) => new List<ITimeSeriesBase>();

        public void SaveModelFaultTimeSeries(DateTime time, bool isFaulted = false, IComputeDispatcherFactory computeDispatcherFactory = null) =>
            FaultTimeSeries = ModelHelper.SaveFault(FaultTimeSeries, Name, time, isFaulted, computeDispatcherFactory);

        public TOutput[] GetOutputs(IEnumerable<EntityBase> entities) => ModelHelper.GetOutputs<TOutput>(this, entities);

        public TOutput[] GetOutputs(IConfigurationRepository repository) => ModelHelper.GetOutputs<TOutput>(this, repository);

        protected IEnumerable<TOutput> CompleteHydrologyOutputs(IInfluxEntitySaveChangesContext context, IEnumerable<TOutput> existing) =>
            ModelHelper.CompleteOutputs(this, Catchment, context, existing, o => o.SubCatchment, (o, c) => o.SubCatchment = c);

        // One input per sub-catchment of Catchment, fed by the sub-catchment's raw rain series (may be null).
        public HydrologyInput[] InitializeInputs(IExecutionEntityStore entityStore) =>
            (Catchment?.SubCatchments ?? new List<Catchment>())
                .Select(c => new HydrologyInput { Area = c, TimeSeries = c.GetRawRainTimeSeries() })
                .ToArray();
    }

    public class HydrologyModelOutput : InfluxEntity
    {
        public Catchment SubCatchment { get; set; }

        public ScalarTimeSeries FlowTimeSeries { get; set; } = new ScalarTimeSeries { Name = "Flow" };
    }

    public class HydrologyInput
    {
        public Catchment Area { get; set; }

        public ScalarTimeSeries TimeSeries { get; set; }
    }
}
