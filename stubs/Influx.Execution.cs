// Stand-in for the host platform: FendaVia.Influx.Execution (task context, progress, dispatchers, model executions, task registration) and its TasksManagement namespace.
using System.Runtime.Serialization;
using System.Xml.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx.Execution.TasksManagement;

namespace FendaVia.Influx.Execution
{
    public interface IInfluxTaskExecutionContext
    {
        CancellationToken CancellationToken { get; }
        IComputeDispatcherFactory ComputeDispatcherFactory { get; }
        DateTime CurrentTime { get; }
        IExecutionEntityStore EntityStore { get; }
        bool IsStartupTask { get; }
        IModelExecutionRepository ModelExecutionRepository { get; }
        TaskUserParameters Parameters { get; }
        TaskProgress Progress { get; }
        IServiceProvider ServiceProvider { get; }
    }

    public class TaskExecutionContext : IInfluxTaskExecutionContext
    {
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
        public IComputeDispatcherFactory ComputeDispatcherFactory { get; set; }
        public DateTime CurrentTime { get; set; } = DateTimeHelper.UtcNowInSeconds;
        public IExecutionEntityStore EntityStore { get; set; }
        public bool IsStartupTask { get; set; }
        public IModelExecutionRepository ModelExecutionRepository { get; set; }
        public TaskUserParameters Parameters { get; set; }
        public TaskProgress Progress { get; set; } = new TaskProgress();
        public IServiceProvider ServiceProvider { get; set; }
    }

    public interface IExecutionEntityStore : IEntityStore
    {
    }

    public interface IInfluxEntitySaveChangesContext
    {
        IConfigurationRepository Repository { get; }
        void AddEntity(EntityBase entity);
        void RemoveEntity(EntityBase entity);
    }

    /// <summary>Save context whose add/remove calls are forwarded to the given actions.</summary>
    public class InfluxEntitySaveChangesContext(IConfigurationRepository repository, Action<EntityBase> add, Action<EntityBase> remove) : IInfluxEntitySaveChangesContext
    {
        public IConfigurationRepository Repository { get; } = repository;
        public void AddEntity(EntityBase entity) => add(entity);
        public void RemoveEntity(EntityBase entity) => remove(entity);
    }

    /// <summary>Records the progress messages; the percentages are not kept.</summary>
    public class TaskProgress
    {
        public List<string> Messages { get; } = new();
        public List<TaskProgress> SubTasks { get; } = new();

        public void ReportProgress(double percent) { }

        public void ReportProgress(double percent, string message) => Messages.Add(message);

        public void ReportProgress(int current, int total, string message) => Messages.Add(message);

        public void ReportOperation(string message) => Messages.Add(message);

        public void ReportEnd() { }

        public TaskProgress CreateSubTask(string name, double weight)
        {
            var child = new TaskProgress();
            SubTasks.Add(child);
            return child;
        }
    }

    public interface IComputeDispatcherFactory
    {
        IComputeDispatcher Create(string name);
    }

    public interface IComputeDispatcher : IDisposable
    {
        void AppendObservedAndForecastCompute(IEnumerable<DataSample<double>> samples, DateTime timeOfForecast, ScalarTimeSeries timeSeries);
        void AppendObservedCompute(IEnumerable<DataSample<double>> samples, ScalarTimeSeries timeSeries);
        void AppendObservedCompute(DateTime startTime, DateTime endTime, ScalarTimeSeries timeSeries);
        void AppendForecastCompute(IEnumerable<ForecastDataSample<double>> samples, DateTime forecastTime, ScalarTimeSeries timeSeries);
    }

    /// <summary>Queues nothing: this project has no computations depending on the series.</summary>
    public class ComputeDispatcher : IComputeDispatcher
    {
        public TimeSpan RealTimeSecurityLimitOffset { get; set; }

        public void AppendObservedAndForecastCompute(IEnumerable<DataSample<double>> samples, DateTime timeOfForecast, ScalarTimeSeries timeSeries) { }

        public void AppendObservedCompute(IEnumerable<DataSample<double>> samples, ScalarTimeSeries timeSeries) { }

        public void AppendObservedCompute(DateTime startTime, DateTime endTime, ScalarTimeSeries timeSeries) { }

        public void AppendForecastCompute(IEnumerable<ForecastDataSample<double>> samples, DateTime forecastTime, ScalarTimeSeries timeSeries) { }

        public void Dispose() { }
    }

    public class ComputeDispatcherFactory : IComputeDispatcherFactory
    {
        public IComputeDispatcher Create(string name) => new ComputeDispatcher();
    }

    // A model with a fault series: the rainfall and hydrology model bases.
    internal interface IModelWithFaultTimeSeries
    {
        void SaveModelFaultTimeSeries(DateTime time, bool isFaulted = false, IComputeDispatcherFactory computeDispatcherFactory = null);
    }

    public abstract class ModelExecution
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public EntityBase Model { get; set; }
        public DateTime ForecastTime { get; set; }
        public TimeSpan Hindcast { get; set; }
        public TimeSpan Forecast { get; set; }
        public string Errors { get; set; }
        public bool? Success { get; set; }
        public DateTime? EndTime { get; set; }

        public virtual bool UseFileStorage => false;

        public virtual string RunDirectory =>
            Path.Combine(InfluxEnvironment.DataDirectory, GetType().Name, PathHelper.GetValidStringForFileName(Model?.Name ?? ""), $"{Id:00000000}");

        public virtual void SerializeExtraInformation(XElement element) { }

        public virtual void DeserializeExtraInformation(XElement element) { }

        public void ExecutionEnd(bool success)
        {
            Success = success;
            EndTime = DateTime.UtcNow;
        }
    }

    public abstract class ModelExecution<TModel> : ModelExecution where TModel : EntityBase
    {
        public new TModel Model
        {
            get => (TModel)base.Model;
            set => base.Model = value;
        }
    }

    /// <summary>The model's executions with a forecast time in [start, end]; successfulOnly leaves out failed or unfinished ones.</summary>
    public class ModelExecutionCriteria(EntityBase model, DateTime startTime, DateTime endTime, bool successfulOnly = false)
    {
        public EntityBase Model { get; } = model;
        public DateTime StartTime { get; } = startTime;
        public DateTime EndTime { get; } = endTime;
        public bool SuccessfulOnly { get; } = successfulOnly;
    }

    public interface IModelExecutionRepository
    {
        T[] GetModelExecution<T>(ModelExecutionCriteria criteria) where T : ModelExecution, new();
        T CreateNewModelExecution<T>(EntityBase model, string name, DateTime forecastTime) where T : ModelExecution, new();
        void Save(ModelExecution execution);
        void DeleteHistory<T>(DateTime olderThan, EntityBase model) where T : ModelExecution;
    }

    /// <summary>What ModelExecutionRepository stores for one execution.</summary>
    public record ModelExecutionRecord(Type Type, Guid ModelId, long Id, string Name, DateTime ForecastTime, TimeSpan Hindcast, TimeSpan Forecast,
        string Errors, bool? Success, DateTime? EndTime, XElement ExtraInformation);

    /// <summary>In-memory execution store; Records lists what was saved.</summary>
    public class ModelExecutionRepository : IModelExecutionRepository
    {
        readonly List<ModelExecutionRecord> records = new();
        long lastId;

        public IReadOnlyList<ModelExecutionRecord> Records
        {
            get { lock (records) return records.ToList(); }
        }

        public T CreateNewModelExecution<T>(EntityBase model, string name, DateTime forecastTime) where T : ModelExecution, new() =>
            new T { Id = Interlocked.Increment(ref lastId), Model = model, Name = name, ForecastTime = forecastTime };

        public void Save(ModelExecution execution)
        {
            var extra = new XElement("ExtraInformation");
            execution.SerializeExtraInformation(extra);
            var record = new ModelExecutionRecord(execution.GetType(), execution.Model?.Id ?? Guid.Empty, execution.Id, execution.Name, execution.ForecastTime,
                execution.Hindcast, execution.Forecast, execution.Errors, execution.Success, execution.EndTime, extra);
            lock (records)
            {
                int index = records.FindIndex(r => r.Id == execution.Id);
                if (index >= 0)
                    records[index] = record;
                else
                    records.Add(record);
            }
        }

        public T[] GetModelExecution<T>(ModelExecutionCriteria criteria) where T : ModelExecution, new()
        {
            List<ModelExecutionRecord> found;
            lock (records)
                found = records.Where(r => typeof(T).IsAssignableFrom(r.Type) && r.ModelId == criteria.Model.Id &&
                                           r.ForecastTime >= criteria.StartTime && r.ForecastTime <= criteria.EndTime && (!criteria.SuccessfulOnly || r.Success == true)).ToList();
            return found.Select(r =>
            {
                var execution = new T
                {
                    Id = r.Id, Name = r.Name, Model = criteria.Model, ForecastTime = r.ForecastTime, Hindcast = r.Hindcast,
                    Forecast = r.Forecast, Errors = r.Errors, Success = r.Success, EndTime = r.EndTime
                };
                execution.DeserializeExtraInformation(new XElement(r.ExtraInformation));
                return execution;
            }).ToArray();
        }

        public void DeleteHistory<T>(DateTime olderThan, EntityBase model) where T : ModelExecution
        {
            lock (records)
                records.RemoveAll(r => typeof(T).IsAssignableFrom(r.Type) && r.ModelId == model.Id && r.ForecastTime < olderThan);
        }
    }

    public class TaskConfiguration(PeriodSpan period)
    {
        public PeriodSpan Period { get; set; } = period;
        public bool IsHidden { get; set; }
        public bool DisplayTraceOfStartAndEnd { get; set; } = true;
        public bool AllowConcurrentExecution { get; set; }
        public bool IsUserSchedulable { get; set; }
        public bool RunImmediatelyAfterStartup { get; set; } = true;
    }

    public interface ITaskRegistrationService
    {
        void RegisterTask(string name, IScheduledTask task, TaskConfiguration configuration);
    }

    public record TaskRegistration(string Name, IScheduledTask Task, TaskConfiguration Configuration);

    public class TaskRegistrationService : ITaskRegistrationService
    {
        public List<TaskRegistration> Registrations { get; } = new();

        public void RegisterTask(string name, IScheduledTask task, TaskConfiguration configuration) =>
            Registrations.Add(new TaskRegistration(name, task, configuration));
    }

    public static class PathHelper
    {
        static readonly char[] InvalidChars = Path.GetInvalidFileNameChars().Union("<>:\"/\\|?*").ToArray();

        public static string GetValidStringForFileName(string name) =>
            new((name ?? "").Select(c => InvalidChars.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());

        public static void CreateDirectoriesIfNotExists(string path) => Directory.CreateDirectory(path);
    }

    public static class ExecutionTimeoutHandlerHelper
    {
        /// <summary>Runs body with a token cancelled after timeout (a zero or negative timeout means none) or by the context's token.</summary>
        public static void Execute(IInfluxTaskExecutionContext context, TimeSpan timeout, Action<IInfluxTaskExecutionContext, CancellationToken> body)
        {
            using var source = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            if (timeout > TimeSpan.Zero)
                source.CancelAfter(timeout);
            body(context, source.Token);
        }
    }

    public class InfluxPeriodInterval(DateTime startTime, DateTime endTime)
    {
        public DateTime StartTime { get; set; } = startTime;
        public DateTime EndTime { get; set; } = endTime;
    }
}

namespace FendaVia.Influx.Execution.TasksManagement
{
    [DataContract]
    public class TaskUserParameters
    {
    }

    public class InfluxSchedulerConfiguration
    {
        public PeriodSpan Period { get; set; }
        public bool Enable { get; set; } = true;
    }

    public interface IScheduledTask
    {
        void Execute(IInfluxTaskExecutionContext context);
    }

    public interface ITaskWithUserOptions : IScheduledTask
    {
        TaskUserParameters GetUserRunDefaultOptions();
    }

    public static class TaskExecutionHelper
    {
        /// <summary>Runs body, then saves the model's fault series at the context's time: 0 when body returns, 1 when it throws (then rethrows).</summary>
        public static void ExecuteModelAndSaveExecutionAndFaultTimeSeries(EntityBase model, IInfluxTaskExecutionContext context, Action<IInfluxTaskExecutionContext> body)
        {
            var faultModel = model as IModelWithFaultTimeSeries;
            try
            {
                body(context);
            }
            catch
            {
                faultModel?.SaveModelFaultTimeSeries(context.CurrentTime, true, context.ComputeDispatcherFactory);
                throw;
            }

            faultModel?.SaveModelFaultTimeSeries(context.CurrentTime, false, context.ComputeDispatcherFactory);
        }
    }
}
