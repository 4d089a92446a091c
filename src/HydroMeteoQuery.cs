/*
 * Describes one comparison request: a time window, a threshold and a forecast mode, plus either
 * source and target series or a rain area. Only the names, area id, times, threshold, mode and
 * color model name are data members. After deserialization the series and the area stay empty
 * until Process resolves them through the hierarchy service. Process also converts both times to
 * UTC.
 */
using System;
using System.Runtime.Serialization;

using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Hierarchies;

using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Hydrology
{
    [DataContract]
    public class HydroMeteoQuery
    {
        #region Constructors

        public HydroMeteoQuery() { }

        /// <summary>
        /// Rejects a start later than the end. This form sets the series directly but leaves Area
        /// null, while forecast mode in the manager reads the area's rain setting.
        /// </summary>
        public HydroMeteoQuery(DateTime startTime, DateTime endTime, ScalarTimeSeries source, ScalarTimeSeries target)
        {
            ValidationHelper.IsLessOrEqualThan(startTime, endTime);

            this.StartTime = startTime;
            this.EndTime = endTime;
            this.SourceSerie = source;
            this.TargetSerie = target;
        }

        /// <summary>
        /// Rejects a start later than the end and leaves both series null; Process can fill them
        /// from SourceName and TargetName when AreaId is set.
        /// </summary>
        public HydroMeteoQuery(DateTime startTime, DateTime endTime, RainArea area)
        {
            ValidationHelper.IsLessOrEqualThan(startTime, endTime);

            this.StartTime = startTime;
            this.EndTime = endTime;
            this.Area = area;
        }

        #endregion Constructors

        public ScalarTimeSeries SourceSerie { get; set; }

        public ScalarTimeSeries TargetSerie { get; set; }

        [DataMember]
        public string SourceName { get; set; }

        [DataMember]
        public string TargetName { get; set; }

        public RainArea Area { get; set; }

        [DataMember]
        public Guid AreaId { get; set; }

        #region Properties

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public double Threshold { get; set; }

        [DataMember]
        public bool UseForecastForTarget { get; set; }

        [DataMember]
        public string ColorModelName { get; set; }

        #endregion Properties

        /// <summary>
        /// Resolution runs only when AreaId is set; a node that is missing or not a RainArea keeps
        /// any Area already assigned. Each series is looked up under the key "{AreaId}_{model
        /// id}_{name}", and only when its name is set, so an unset name keeps the current series.
        /// </summary>
        internal void Process(IHierarchyService hierarchyService)
        {
            if (AreaId != Guid.Empty)
            {
                HierarchyNodeView node = hierarchyService.GetNode(StandardHierarchies.Default, AreaId);
                if (node != null)
                {
                    if (node.Entity is RainArea)
                    {
                        this.Area= node.Entity as RainArea;
                    }
                }

                if (this.Area != null)
                {
                    RainSetting rainSetting = Area.GetAttachedProperty<RainSetting>();
                    if (rainSetting != null)
                    {
                        if (this.SourceName != null)
                        {
                            var key = StringHelper.FormatInvariantCulture("{0}_{1}_{2}", AreaId, rainSetting.RainfallModel.Id, SourceName);
                            this.SourceSerie = Area.GetAttachedScalarTimeSeries(key);
                        }
                        if (this.TargetName != null)
                        {
                            var key = StringHelper.FormatInvariantCulture("{0}_{1}_{2}", AreaId, rainSetting.RainfallModel.Id, TargetName);
                            this.TargetSerie = Area.GetAttachedScalarTimeSeries(key);
                        }
                    }
                }
            }

            // Both times are converted and passed through RoundToSeconds on every call, even
            // without an AreaId; ToUniversalTime treats a Local or Unspecified kind as local time.
            this.StartTime = StartTime.ToUniversalTime().RoundToSeconds();
            this.EndTime = EndTime.ToUniversalTime().RoundToSeconds();
        }
    }
}
