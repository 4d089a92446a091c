/*
 * Describes one output of the rainfall model. It carries a dry-weather threshold, initial losses,
 * a detection window duration, and a pluviometer rain series and a radar rain series, each held
 * through a ScalarTimeSeriesReference that a public property wraps. On its own save it creates
 * either series if it does not exist yet and names it from the resource strings. The owning
 * model's save separately creates or deletes the embedded series according to its
 * SavePluviometerRain and SaveRadarRain flags.
 */
#region Using directives

using System;
using System.Runtime.Serialization;

using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.StandardQuantities;
using FendaVia.Em2s.TimeSeries;

using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hydrology;

#endregion

namespace FendaVia.Influx.Hydrology
{

    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(HydrologyResources), "RainfallModelOutput")]
    public class OldRainfallModelOutput : OldRainfallCoreModelOutput
    {
        #region Constructor

        /// <summary>
        /// Both references are created in the constructor so the wrapper properties and
        /// OnSaveInfluxEntity can use them without a null check.
        /// </summary>
        public OldRainfallModelOutput()
        {
            this.PluviometerRainTimeSeriesReference = new ScalarTimeSeriesReference(true);
            this.RadarRainTimeSeriesReference = new ScalarTimeSeriesReference(true);

            // The defaults are 0.6 for the dry-weather threshold, 0.6 for the initial losses and a
            // 6-hour detection window.
            this.DryWeatherThreshold = 0.6;
            this.InitialLooses = 0.6;
            this.DetectionWindowDuration = TimeSpan.FromHours(6);
        }

        #endregion
        #region public Properties

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "DryWeatherThreshold")]
        public double DryWeatherThreshold { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "InitialLooses")]
        public double InitialLooses { get; set; }

        /// <summary>
        /// The PositiveValue(true) attribute checks this TimeSpan, so a zero or negative window
        /// fails validation.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "DetectionWindowDuration")]
        [PositiveValue(true)]
        public TimeSpan DetectionWindowDuration { get; set; }

        /// <summary>
        /// The getter and setter go through RadarRainTimeSeriesReference.Instance. Only the
        /// internal reference is serialized, under the same name as this property.
        /// </summary>
        public ScalarTimeSeries RadarRainTimeSeries
        {
            get
            {
                return this.RadarRainTimeSeriesReference.Instance;
            }

            set
            {
                this.RadarRainTimeSeriesReference.Instance = value;
            }
        }

        public ScalarTimeSeries PluviometerRainTimeSeries
        {
            get
            {
                return this.PluviometerRainTimeSeriesReference.Instance;
            }

            set
            {
                this.PluviometerRainTimeSeriesReference.Instance = value;
            }
        }

        #endregion
        #region Internal properties

        /// <summary>
        /// The serialized member name is the public property's name. The Length quantity attribute
        /// tags the referenced series with that standard quantity.
        /// </summary>
        [DataMember(Name = "PluviometerRainTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "PluviometerRainTimeSeries")]
        [StandardInfluxQuantityAttribute(StandardQuantities.Length)]
        internal ScalarTimeSeriesReference PluviometerRainTimeSeriesReference { get; set; }


        [DataMember(Name = "RadarRainTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), "RadarRainTimeSeries")]
        [StandardInfluxQuantityAttribute(StandardQuantities.Length)]
        internal ScalarTimeSeriesReference RadarRainTimeSeriesReference { get; set; }

        #endregion
        #region Override methods

        /// <summary>
        /// The base save runs first. Each lambda only sets the Name of a series that
        /// CreateTimeSeriesIfNotExists creates.
        /// </summary>
        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            base.OnSaveInfluxEntity(context);

            // Time series creation
            this.PluviometerRainTimeSeriesReference.CreateTimeSeriesIfNotExists(ts => ts.Name = HydrologyResources.PluviometerRainTimeSeries);
            this.RadarRainTimeSeriesReference.CreateTimeSeriesIfNotExists(ts => ts.Name = HydrologyResources.RadarRainTimeSeries);
        }

        #endregion
    }
}
