// Stand-in for the host platform: FendaVia.Em2s.Execution (entity store, time-series tracker, module setup/contexts) and FendaVia.Em2s.Configuration (attributes, criteria, configuration repository).
using System.Collections;
using System.Reflection;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Execution;

namespace FendaVia.Em2s.Execution
{
    public interface IEntityStore
    {
        IEnumerable<EntityBase> Entities { get; }
        IEnumerable<T> GetEntities<T>();
    }

    /// <summary>The one in-memory list of entities, seen through both store interfaces.</summary>
    public class EntityStore : List<EntityBase>, IExecutionEntityStore
    {
        public IEnumerable<EntityBase> Entities => this;

        public IEnumerable<T> GetEntities<T>() => this.OfType<T>();
    }

    public interface ITimeSeriesTrackerManager
    {
        void RegisterDependencies(Guid ownerId, IEnumerable<ITimeSeriesBase> series, bool flag = true);
        TimeSeriesTrackerChangeSet GetChanges(Guid ownerId);
        void CommitChangeSet(TimeSeriesTrackerChangeSet changeSet);
    }

    public class TimeSeriesTrackerChange(ITimeSeriesBase timeSeries, DateTime startTime, DateTime endTime)
    {
        public ITimeSeriesBase TimeSeries { get; } = timeSeries;
        public DateTime StartTime { get; } = startTime;
        public DateTime EndTime { get; } = endTime;

        public override string ToString() => $"{TimeSeries?.Name} ({TimeSeries?.Id}): {StartTime:u} - {EndTime:u}";
    }

    public class TimeSeriesTrackerChangeSet
    {
        internal TimeSeriesTrackerChangeSet(Guid ownerId, IReadOnlyList<TimeSeriesTrackerChange> changes, IReadOnlyList<object> consumed)
        {
            OwnerId = ownerId;
            Changes = changes;
            Consumed = consumed;
        }

        public Guid OwnerId { get; }
        public IReadOnlyList<TimeSeriesTrackerChange> Changes { get; }
        internal IReadOnlyList<object> Consumed { get; }

        public void WriteDiagnosticFile(string path) =>
            File.WriteAllLines(path, new[] { $"Owner {OwnerId}: {Changes.Count} change(s)" }.Concat(Changes.Select(c => c.ToString())));
    }

    /// <summary>
    /// Records, per owner, the time ranges saved on its registered series (from TimeSeriesBase.DataChanged) since registration.
    /// GetChanges merges them per series; CommitChangeSet removes exactly the ranges a change set contained.
    /// </summary>
    public class TimeSeriesTrackerManager : ITimeSeriesTrackerManager
    {
        sealed class Pending(ITimeSeriesBase series, DateTime start, DateTime end)
        {
            public ITimeSeriesBase Series { get; } = series;
            public DateTime Start { get; } = start;
            public DateTime End { get; } = end;
        }

        sealed class Owner
        {
            public readonly Dictionary<Guid, ITimeSeriesBase> Series = new();
            public readonly List<Pending> Pending = new();
        }

        readonly object sync = new();
        readonly Dictionary<Guid, Owner> owners = new();

        public TimeSeriesTrackerManager() => TimeSeriesBase.DataChanged += OnDataChanged;

        /// <summary>The registered series of each owner.</summary>
        public IReadOnlyDictionary<Guid, ITimeSeriesBase[]> Registrations
        {
            get { lock (sync) return owners.ToDictionary(o => o.Key, o => o.Value.Series.Values.ToArray()); }
        }

        public void RegisterDependencies(Guid ownerId, IEnumerable<ITimeSeriesBase> series, bool flag = true)
        {
            lock (sync)
            {
                if (!owners.TryGetValue(ownerId, out var owner))
                    owners[ownerId] = owner = new Owner();
                foreach (var item in series.Where(s => s != null))
                    owner.Series[item.Id] = item;
            }
        }

        void OnDataChanged(ITimeSeriesBase series, DateTime start, DateTime end)
        {
            lock (sync)
            {
                foreach (var owner in owners.Values)
                    if (owner.Series.TryGetValue(series.Id, out var registered))
                        owner.Pending.Add(new Pending(registered, start, end));
            }
        }

        public TimeSeriesTrackerChangeSet GetChanges(Guid ownerId)
        {
            lock (sync)
            {
                var consumed = owners.TryGetValue(ownerId, out var owner) ? owner.Pending.ToList() : [];
                var changes = consumed.GroupBy(p => p.Series)
                    .Select(g => new TimeSeriesTrackerChange(g.Key, ToUtcSeconds(g.Min(p => p.Start), false), ToUtcSeconds(g.Max(p => p.End), true)))
                    .ToList();
                return new TimeSeriesTrackerChangeSet(ownerId, changes, consumed);
            }
        }

        public void CommitChangeSet(TimeSeriesTrackerChangeSet changeSet)
        {
            if (changeSet == null)
                return;
            lock (sync)
            {
                if (owners.TryGetValue(changeSet.OwnerId, out var owner))
                    owner.Pending.RemoveAll(p => changeSet.Consumed.Contains(p));
            }
        }

        static DateTime ToUtcSeconds(DateTime time, bool up)
        {
            var utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            var rest = utc.Ticks % TimeSpan.TicksPerSecond;
            if (rest == 0)
                return utc;
            var floor = utc.AddTicks(-rest);
            return up && floor <= DateTime.MaxValue.AddSeconds(-1) ? floor.AddSeconds(1) : floor;
        }
    }

    public class ExecutionApplicationModuleSetup
    {
        public List<(Type Service, Type Implementation)> EntityStoreServices { get; } = new();

        public void RegisterEntityStoreService<TService, TImpl>() where TService : class where TImpl : class, TService =>
            EntityStoreServices.Add((typeof(TService), typeof(TImpl)));
    }

    public interface IExecutionApplicationModuleStartingContext
    {
        IEntityStore EntityStore { get; }
        T GetService<T>();
    }

    public interface IExecutionApplicationModuleStartedContext
    {
        IEntityStore EntityStore { get; }
        T GetService<T>();
    }

    public class ModuleContext(IServiceProvider serviceProvider, EntityStore entityStore)
        : IExecutionApplicationModuleStartingContext, IExecutionApplicationModuleStartedContext
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
        public IEntityStore EntityStore { get; } = entityStore;
        public T GetService<T>() => (T)ServiceProvider.GetService(typeof(T));
    }
}

namespace FendaVia.Em2s.Configuration
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ConfigurationPersistableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PositiveValueAttribute(bool UseTimeSpan = false) : Attribute
    {
        public bool UseTimeSpan { get; } = UseTimeSpan;
    }

    public enum ObjectPropertyOperatorCriteria
    {
        Equal
    }

    public class ObjectPropertyCriteria
    {
        // Only Equal exists, so the operator is not kept.
        public ObjectPropertyCriteria(string property, ObjectPropertyOperatorCriteria @operator, object value)
        {
            Property = property;
            Value = value;
        }

        public string Property { get; }
        public object Value { get; }
    }

    public class ObjectCriteria
    {
        public ICollection<Type> Types { get; } = new List<Type>();
        public ICollection<ObjectPropertyCriteria> Properties { get; } = new List<ObjectPropertyCriteria>();
    }

    public interface IConfigurationRepository
    {
        IEnumerable Get(ObjectCriteria criteria);
    }

    /// <summary>Configuration view over an EntityStore: queries it, and saves entities into it.</summary>
    public class ConfigurationRepository(Execution.EntityStore store) : IConfigurationRepository
    {
        public Execution.EntityStore Store { get; } = store;

        public IEnumerable Get(ObjectCriteria criteria) =>
            Store.Where(e => criteria.Types.Count == 0 || criteria.Types.Any(t => t.IsInstanceOfType(e)))
                 .Where(e => criteria.Properties.All(p => Matches(e, p)))
                 .ToList();

        static bool Matches(object entity, ObjectPropertyCriteria criteria)
        {
            var property = entity.GetType().GetProperty(criteria.Property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null)
                return false;
            var value = property.GetValue(entity);
            if (value is EntityBase linked && criteria.Value is not EntityBase)
                value = linked.Id;
            return Equals(value, criteria.Value);
        }

        /// <summary>Adds the entity to the store if needed and runs its save logic; entities it adds are saved as well.</summary>
        public void Save(InfluxEntity entity) => Save(entity, new HashSet<EntityBase>());

        void Save(InfluxEntity entity, HashSet<EntityBase> saved)
        {
            if (!saved.Add(entity))
                return;
            if (!Store.Contains(entity))
                Store.Add(entity);
            var added = new List<EntityBase>();
            var context = new InfluxEntitySaveChangesContext(this,
                e =>
                {
                    if (!Store.Contains(e))
                        Store.Add(e);
                    added.Add(e);
                },
                e => Store.Remove(e));
            entity.SaveInfluxEntity(context);
            foreach (var child in added.OfType<InfluxEntity>())
                Save(child, saved);
        }
    }
}
