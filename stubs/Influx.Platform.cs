// Stand-in for the host platform: hierarchies, web client types, security, modules, rain-event repository, configuration import and empty namespaces.
using System.Drawing;
using System.Globalization;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.SpecializedRepositories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Influx.Hierarchies
{
    public interface IHierarchyBuilderExtender
    {
        void Extend(Hierarchy hierarchy);
    }

    public static class StandardHierarchies
    {
        public const string Default = "Default";
        public const string System = "System";
    }

    public static class StandardNodes
    {
        public const string ModelsNodeId = "Models";
    }

    public class HierarchyNode
    {
        public HierarchyNode(LocalizableString text)
            : this(null, text)
        {
        }

        public HierarchyNode(string id, LocalizableString text)
        {
            Id = id;
            Text = text;
        }

        public string Id { get; set; }

        public LocalizableString Text { get; set; }

        public List<HierarchyNode> Children { get; } = new List<HierarchyNode>();

        public bool HasChildren => Children.Count > 0;

        public void AddChild(HierarchyNode child)
        {
            ArgumentNullException.ThrowIfNull(child);
            Children.Add(child);
        }

        public HierarchyNode Find(string nodeId)
        {
            if (Id == nodeId)
            {
                return this;
            }

            return Children.Select(c => c.Find(nodeId)).FirstOrDefault(n => n != null);
        }
    }

    public class EntityHierarchyNode : HierarchyNode
    {
        public EntityHierarchyNode(EntityBase entity)
            : base(entity.Id.ToString(), LocalizableString.FromString(entity.Name))
        {
            Entity = entity;
        }

        public EntityBase Entity { get; }
    }

    public class Hierarchy
    {
        public Hierarchy(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public List<HierarchyNode> RootNodes { get; } = new List<HierarchyNode>();

        // The node with that id anywhere in the hierarchy, or null.
        public HierarchyNode Find(string nodeId) => RootNodes.Select(n => n.Find(nodeId)).FirstOrDefault(n => n != null);
    }

    public class HierarchyNodeView
    {
        public HierarchyNodeView(EntityBase entity)
        {
            Entity = entity;
        }

        public EntityBase Entity { get; }
    }

    public interface IHierarchyService
    {
        HierarchyNodeView GetNode(string hierarchyId, Guid entityId);

        void RegisterHierarchyExtender(string hierarchyId, IHierarchyBuilderExtender extender);
    }

    public class HierarchyService : IHierarchyService
    {
        private readonly Func<IEnumerable<EntityBase>> entities;

        public HierarchyService(IEntityStore store)
        {
            entities = () => store.Entities;
        }

        public Dictionary<string, List<IHierarchyBuilderExtender>> Extenders { get; } = new Dictionary<string, List<IHierarchyBuilderExtender>>();

        public HierarchyNodeView GetNode(string hierarchyId, Guid entityId)
        {
            var entity = entities().FirstOrDefault(e => e.Id == entityId);
            return entity == null ? null : new HierarchyNodeView(entity);
        }

        public void RegisterHierarchyExtender(string hierarchyId, IHierarchyBuilderExtender extender)
        {
            ArgumentNullException.ThrowIfNull(extender);
            if (!Extenders.TryGetValue(hierarchyId, out var list))
            {
                Extenders[hierarchyId] = list = new List<IHierarchyBuilderExtender>();
            }

            list.Add(extender);
        }

        // A root holding the models node, extended by every extender registered for that hierarchy.
        public Hierarchy Build(string hierarchyId)
        {
            var hierarchy = new Hierarchy(hierarchyId);
            hierarchy.RootNodes.Add(new HierarchyNode(StandardNodes.ModelsNodeId, LocalizableString.FromString(StandardNodes.ModelsNodeId)));
            if (Extenders.TryGetValue(hierarchyId, out var list))
            {
                foreach (var extender in list)
                {
                    extender.Extend(hierarchy);
                }
            }

            return hierarchy;
        }
    }
}

namespace FendaVia.Influx.Client
{
    public class MapGeometry
    {
    }

    public class Quantity
    {
        public Quantity(string unit)
        {
            Unit = unit;
        }

        public string Unit { get; }
    }

    public interface IQuantityService
    {
        Quantity GetQuantity(string quantity);
    }

    public class QuantityService : IQuantityService
    {
        public Dictionary<string, Quantity> Quantities { get; } = new Dictionary<string, Quantity>
        {
            [StandardQuantities.Length] = new Quantity("m"),
            [StandardQuantities.Precipitations] = new Quantity("mm"),
            [StandardQuantities.RainIntensity] = new Quantity("mm/h"),
        };

        public Quantity GetQuantity(string quantity) =>
            Quantities.TryGetValue(quantity, out var result) ? result : throw new KeyNotFoundException("Unknown quantity " + quantity);
    }

    public class WebDataSamplesQuery
    {
        public Guid? EntityId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public class ClientRainEvents
    {
        public List<ClientRainEvent> Events { get; } = new List<ClientRainEvent>();

        public List<ColorScaleLabelValue> Legend { get; } = new List<ColorScaleLabelValue>();
    }

    public class ClientRainEvent
    {
        public ClientRainEvent(RainEvent rainEvent, Quantity precipitation, Quantity intensity)
        {
            ArgumentNullException.ThrowIfNull(rainEvent);
            Id = rainEvent.Id;
            EntityId = rainEvent.EntityId;
            StartTime = rainEvent.StartTime;
            EndTime = rainEvent.EndTime;
            Duration = rainEvent.Duration;
            Accumulation = rainEvent.Accumulation;
            AccumulationUnit = precipitation?.Unit;
            Intensity = rainEvent.Intensity;
            IntensityUnit = intensity?.Unit;
            ReturnPeriod = rainEvent.ReturnPeriod?.Label;
        }

        public long Id { get; }

        public Guid EntityId { get; }

        public DateTime StartTime { get; }

        public DateTime? EndTime { get; }

        public TimeSpan? Duration { get; }

        public double? Accumulation { get; }

        public string AccumulationUnit { get; }

        public double? Intensity { get; }

        public string IntensityUnit { get; }

        public string ReturnPeriod { get; }
    }

    public class ColorScaleLabelValue
    {
        public ColorScaleLabelValue(string label, Color color)
        {
            Label = label;
            Color = string.Format(CultureInfo.InvariantCulture, "#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
        }

        public string Label { get; }

        public string Color { get; }
    }

    public class WebServiceClientException : Exception
    {
        public WebServiceClientException(string message)
            : base(message)
        {
        }
    }

    public static class WebServiceValidationHelper
    {
        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new WebServiceClientException(string.Format(CultureInfo.InvariantCulture, "The value '{0}' is required.", name));
            }
        }
    }

    // Turns WebServiceClientException into HTTP 400; add it to the MVC filters.
    public class WebServiceExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is WebServiceClientException exception)
            {
                context.Result = new BadRequestObjectResult(exception.Message);
                context.ExceptionHandled = true;
            }
        }
    }

    // The controller's complex action parameters bind from the JSON body, as the host's clients send them; an empty body gives null.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NewtonsoftJsonConventionAttribute : Attribute, IControllerModelConvention
    {
        public void Apply(ControllerModel controller)
        {
            foreach (var parameter in controller.Actions.SelectMany(a => a.Parameters).Where(p => p.BindingInfo == null && !p.ParameterType.IsValueType && p.ParameterType != typeof(string)))
            {
                parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.Body, EmptyBodyBehavior = EmptyBodyBehavior.Allow };
            }
        }
    }
}

namespace FendaVia.Influx.Security
{
    public static class InfluxHierarchicalPermissions
    {
        public const string RainFallView = "RainFallView";
    }
}

namespace FendaVia.Influx.Module
{
    public abstract class InfluxModule
    {
        public virtual void Setup(ExecutionApplicationModuleSetup setup)
        {
        }

        public virtual void Starting(IExecutionApplicationModuleStartingContext context)
        {
        }

        public virtual void Started(IExecutionApplicationModuleStartedContext context)
        {
        }

        public void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

        public void ConfigureMvc(IMvcBuilder builder) => OnConfigureMvc(builder);

        protected virtual void OnConfigureMvc(IMvcBuilder builder)
        {
        }

        protected virtual void OnInitialize(RuntimeInitializationContext context)
        {
        }
    }

    public class InfluxCoreModule : InfluxModule
    {
    }

    public static class ModuleRegistrationMediator
    {
        public static List<string> ClientModuleNames { get; } = new List<string>();

        public static void RegisterClientModuleName(string name) => ClientModuleNames.Add(name);
    }

    public static class EntityApplicationModuleInitializationContextExtension
    {
        public static Dictionary<string, Type> ImportServices { get; } = new Dictionary<string, Type>();

        public static void RegisterImportService<T>(string key)
            where T : IConfigurationImport, new()
        {
            ImportServices[key] = typeof(T);
        }
    }
}

namespace FendaVia.Influx.SpecializedRepositories
{
    public class ReturnPeriod
    {
        public TimeSpan AccumulationPeriod { get; set; }

        public double? Accumulation { get; set; }

        public string Label { get; set; }
    }

    public class RainType
    {
        public RainType(string name, double ratio, PCAGroupType groupType)
        {
            Name = name;
            Ratio = ratio;
            GroupType = groupType;
        }

        public string Name { get; }

        public double Ratio { get; }

        public PCAGroupType GroupType { get; }
    }

    public class RainEvent
    {
        public long Id { get; set; }

        public Guid EntityId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public TimeSpan? Duration { get; set; }

        public double? Accumulation { get; set; }

        public double? Intensity { get; set; }

        public double? VariationCoefficient { get; set; }

        public TimeSpan? DryPeriod { get; set; }

        public ReturnPeriod ReturnPeriod { get; set; }

        public List<ReturnPeriod> Accumulations { get; set; } = new List<ReturnPeriod>();

        public List<RainType> Types { get; set; } = new List<RainType>();
    }

    // By event id; by entity and [StartTime, EndTime] window; or by entity and an EndTime bound only.
    public class RainEventQuery
    {
        public RainEventQuery(long eventId)
        {
            EventId = eventId;
        }

        public RainEventQuery(Guid entityId)
        {
            EntityId = entityId;
        }

        public RainEventQuery(Guid entityId, DateTime startTime, DateTime endTime)
        {
            EntityId = entityId;
            StartTime = startTime;
            EndTime = endTime;
        }

        public long? EventId { get; set; }

        public Guid? EntityId { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }

    public interface IRainEventRepository
    {
        void SaveRainEvent(RainEvent rainEvent);

        IList<RainEvent> GetRainEvents(RainEventQuery query);

        void DeleteRainEvent(long id);
    }

    // In memory, like the host's rain-event table.
    public class RainEventRepository : IRainEventRepository
    {
        private readonly object sync = new object();
        private readonly Dictionary<long, RainEvent> events = new Dictionary<long, RainEvent>();
        private long lastId;

        public void SaveRainEvent(RainEvent rainEvent)
        {
            ArgumentNullException.ThrowIfNull(rainEvent);
            lock (sync)
            {
                if (rainEvent.Id == 0)
                {
                    rainEvent.Id = ++lastId;
                }
                else
                {
                    lastId = Math.Max(lastId, rainEvent.Id);
                }

                events[rainEvent.Id] = rainEvent;
            }
        }

        public IList<RainEvent> GetRainEvents(RainEventQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);
            lock (sync)
            {
                IEnumerable<RainEvent> result = events.Values;
                if (query.EventId.HasValue)
                {
                    result = result.Where(e => e.Id == query.EventId.Value);
                }

                if (query.EntityId.HasValue)
                {
                    result = result.Where(e => e.EntityId == query.EntityId.Value);
                }

                if (query.EndTime.HasValue)
                {
                    result = result.Where(e => e.StartTime <= query.EndTime.Value);
                }

                if (query.StartTime.HasValue)
                {
                    result = result.Where(e => e.EndTime == null || e.EndTime.Value >= query.StartTime.Value);
                }

                return result.OrderBy(e => e.StartTime).ThenBy(e => e.Id).ToList();
            }
        }

        public void DeleteRainEvent(long id)
        {
            lock (sync)
            {
                events.Remove(id);
            }
        }
    }
}

namespace FendaVia.Influx.Configuration
{
    public interface IConfigurationImportContext
    {
        IEnumerable<EntityBase> AllEntities { get; }

        void ReportMessage(string message);

        void UpdateEntity(EntityBase entity);
    }

    public interface IConfigurationImport
    {
        void Import(IConfigurationImportContext context, byte[] fileContent);

        void Update(IConfigurationImportContext context, Guid entityTargetId, byte[] fileContent);
    }

    public class ConfigurationImportContext : IConfigurationImportContext
    {
        public ConfigurationImportContext(IEnumerable<EntityBase> allEntities)
        {
            AllEntities = allEntities;
        }

        public IEnumerable<EntityBase> AllEntities { get; }

        public List<string> Messages { get; } = new List<string>();

        public void ReportMessage(string message) => Messages.Add(message);

        // The updated entities are the store's own objects, so there is nothing more to save.
        public void UpdateEntity(EntityBase entity)
        {
        }
    }
}

namespace FendaVia.Influx.Error
{
    public class InfluxErrorNamespaceMarker
    {
    }
}

namespace FendaVia.Influx.Data.Abstractions
{
    public class DataAbstractionsNamespaceMarker
    {
    }
}

namespace FendaVia.Influx.Data.MeteorologicalData
{
    public class MeteorologicalDataNamespaceMarker
    {
    }
}

namespace FendaVia.Em2s.Web
{
    public class WebNamespaceMarker
    {
    }
}

namespace FendaVia.Em2s.ExportImport
{
    public class ExportImportNamespaceMarker
    {
    }
}

namespace FendaVia.Em2s.StandardQuantities
{
    public class StandardQuantitiesNamespaceMarker
    {
    }
}
