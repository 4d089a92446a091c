/*
 * Carries the start and end time of a user-triggered rainfall run as serializable task parameters.
 * The class sets no defaults and does not check that StartTime comes before EndTime.
 */
#region Using directives

using System;
using System.Runtime.Serialization;

using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.ExportImport;
using FendaVia.Em2s.TimeSeries;

using FendaVia.Influx;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.Hydrology;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Hydrology.Rainfall;


#endregion

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    public class RainfallUserRunUserParameters : TaskUserParameters
    {
        #region Constructor

        /// <summary>
        /// Both times stay at DateTime.MinValue until a caller or the deserializer sets them.
        /// </summary>
        public RainfallUserRunUserParameters()
        {
        }

        #endregion
        #region Public Properties

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        #endregion
    }
}
