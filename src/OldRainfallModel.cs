/*
 * Holds the settings of a scheduled rainfall computation: the radar series, the rain gauges, the
 * scheduler period and the hindcast, forecast and save options the user can edit. Execute passes
 * this configuration and the run context to a new OldRainfallTask, which does all the work.
 * GetOutputs finds the outputs of this model by asking the repository for OldRainfallModelOutput
 * objects whose Parent equals this model's Id. On save, each output returned by
 * CompleteEntityConfiguration has its pluviometer and radar embedded rain series created or
 * deleted to follow SavePluviometerRain and SaveRadarRain. The public radar and gauge properties
 * wrap private reference and collection objects, and those objects are what gets serialized.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;

using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.Hydrology;
using FendaVia.Influx.Hydrology.Rainfall;

#endregion

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(HydrologyResources), "OldRainfallModel")]
    public class OldRainfallModel : OldRainfallModel<OldRainfallModelOutput>, IScheduledTask, ITaskWithUserOptions
    {
        #region Constructor

        /// <summary>
        /// The reference and the collection are created empty here so that RadarTimeSeries and
        /// Pluviometers can be read right away; both wrappers dereference these objects without a
        /// null check.
        /// </summary>
        public OldRainfallModel()
        {
            this.RadarTimeSeriesReference = new EntityReference<SpatialTimeSeries>();
            this.PluviometersCollection = new EntityCollection<RainGauge>();
            // The 5-minute scheduler period matches the 5-minute TimeStep set below.
            // GetUserRunDefaultOptions also rounds the proposed forecast time to TimeStep.
            this.InfluxScheduler = new InfluxSchedulerConfiguration
            {
                Period = new PeriodSpan(5, PeriodSpanUnit.Minutes),
            };
            this.TimeStep = TimeSpan.FromMinutes(5); // 5

            this.SpinupDuration = TimeSpan.FromHours(24);
            // With these defaults a manual run proposes HindcastMinutes = 10, because
            // GetUserRunDefaultOptions converts this offset to whole minutes.
            this.HindcastOffset = TimeSpan.FromMinutes(10);
            this.RunHistoryToKeep = TimeSpan.FromDays(1);
            this.HindCastOrigin = HindcastSource.Pluviometer;
            this.ForeCastOrigin = ForecastSource.Radar;
            this.RadarMaximumForecastAgeing = TimeSpan.FromMinutes(15);
            this.SavePluviometerRain = false;
            this.SaveRadarRain = false;

            // Net rain computation is on by default, while both rain-saving flags above start off.
            this.ComputeNetRain = true;

            // The default equals a 5-minute step expressed as a fraction of an hour: 5 / 60 ≈
            // 0.0833. It falls inside the 0 to 100 range declared on the property.
            this.RadarScaleFactor = 5D / 60D;
            // The default of 5 km lies inside the 0 to 100 range that the Range attribute allows.
            this.PluviometerDistanceLimitKms = 5D;
        }

        #endregion
        #region public Properties

        /// <summary>
        /// The scheduler configuration is required, so an entity without one fails validation.
        /// </summary>
        [DataMember]
        [Required]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "Scheduler")]
        public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "SpinupDuration")]
        [PositiveValue(UseTimeSpan: true)]
        public TimeSpan SpinupDuration { get; set; }


        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "HindcastOffset")]
        [PositiveValue(UseTimeSpan: true)]
        public TimeSpan HindcastOffset { get; set; }

        [LocalizableDisplayName(typeof(HydrologyResources), "RunHistoryToKeep")]
        [DataMember]
        [ConfigurationPersistable]
        [PositiveValue(UseTimeSpan: false)]
        public TimeSpan RunHistoryToKeep { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "HindcastOrigin")]
        public HindcastSource HindCastOrigin { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "ForecastOrigin")]
        public ForecastSource ForeCastOrigin { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "SavePluviometerRain")]
        public bool SavePluviometerRain { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "SaveRadarRain")]
        public bool SaveRadarRain { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "ExportResults")]
        public bool ExportResults { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "PluviometerDistanceLimitKms")]
        [Range(0D, 100D)]
        public double PluviometerDistanceLimitKms { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "RadarMaximumForecastAgeing")]
        [PositiveValue(true)]
        public TimeSpan RadarMaximumForecastAgeing { get; set; }

        /// <summary>
        /// Both attributes apply, so a valid value must be positive and no greater than 100.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "RadarScaleFactor")]
        [Range(0D, 100D)]
        [PositiveValue]
        public double RadarScaleFactor { get; set; }

        /// <summary>
        /// Reads and writes go straight to RadarTimeSeriesReference.Instance. This property carries
        /// no DataMember, so the persisted value is the private reference.
        /// </summary>
        public SpatialTimeSeries RadarTimeSeries
        {
            get
            {
                return this.RadarTimeSeriesReference.Instance;
            }

            set
            {
                this.RadarTimeSeriesReference.Instance = value;
            }
        }

        /// <summary>
        /// This property has no setter. The list it returns comes from
        /// PluviometersCollection.Collection, and that collection is the object that is serialized
        /// as "Pluviometers".
        /// </summary>
        public IList<RainGauge> Pluviometers => this.PluviometersCollection.Collection;

        #endregion
        #region Override methods

        /// <summary>
        /// Each call returns a new empty list, so the model itself reports no output time series.
        /// </summary>
        public override IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore)
        {
            return new List<ITimeSeriesBase>();
        }

        #endregion
        #region private

        /// <summary>
        /// The data member is named "RadarTimeSeries", so the persisted name matches the public
        /// wrapper property and not this private one.
        /// </summary>
        [DataMember(Name = "RadarTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "RadarTimeSeries")]
        private EntityReference<SpatialTimeSeries> RadarTimeSeriesReference { get; set; }

        [DataMember(Name = "Pluviometers")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "Pluviometers")]
        private EntityCollection<RainGauge> PluviometersCollection { get; set; }

        #endregion

        #region Internal properties
        internal OldRainfallTaskRadarAssignationCache RainfallTaskRadarAssignationCache { get; set; }

        /// <summary>
        /// Set by the rainfall task and used to associate rain accumulation timeseries to SA links
        /// </summary>
        internal OldRainfallTaskPluviometerAssignationCache RainfallTaskPluviometerCache { get; set; }
        #endregion

        #region ITaskWithUserOptions

        /// <summary>
        /// Convert.ToInt32 rounds the total minutes to the nearest integer, with halves going to
        /// the even value. For example, 10 minutes gives 10 and 7.5 minutes gives 8. The forecast
        /// time is the current UTC time passed through RoundDate with TimeStep.
        /// </summary>
        public TaskUserParameters GetUserRunDefaultOptions()
        {
            return new OldRainfallRunUserParameters
            {
                HindcastMinutes = Convert.ToInt32(this.HindcastOffset.TotalMinutes),
                TimeOfForecast = DateTime.UtcNow.RoundDate(this.TimeStep)
            };
        }

        /// <summary>
        /// A new OldRainfallTask is created for each call, so this method carries no task state
        /// from one run to the next.
        /// </summary>
        public void Execute(IInfluxTaskExecutionContext context)
        {
            var task = new OldRainfallTask(this, context);
            task.Execute();
        }

        #endregion

        #region Internal methods
        /// <summary>
        /// The criteria match on two things, the type and Parent equal to this Id, so outputs of
        /// other models are excluded. If nothing matches, the result is an empty array. Cast throws
        /// if the repository returns an object of another type.
        /// </summary>
        internal OldRainfallModelOutput[] GetOutputs(IConfigurationRepository repository)
        {
            var criteria = new ObjectCriteria();
            criteria.Types.Add(typeof(OldRainfallModelOutput));
            criteria.Properties.Add(new ObjectPropertyCriteria(nameof(OldRainfallModelOutput.Parent), ObjectPropertyOperatorCriteria.Equal, this.Id));

            return repository.Get(criteria).Cast<OldRainfallModelOutput>().ToArray();
        }
        #endregion
        #region Override methods

        /// <summary>
        /// The base save handling runs before the embedded series of the outputs are adjusted.
        /// </summary>
        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            base.OnSaveInfluxEntity(context);

            // cleanning
            var outputs = this.CompleteEntityConfiguration(context);
            // With the constructor defaults, both flags are false for every output returned by
            // CompleteEntityConfiguration.
            foreach (var output in outputs)
            {
                // Embedded series are created or deleted according to the user's save options.
                output.PluviometerRainTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(HydrologyResources.PluviometerRainTimeSeries, this.SavePluviometerRain);
                output.RadarRainTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(HydrologyResources.RadarRainTimeSeries, this.SaveRadarRain);
            }
        }
        #endregion
    }
}
