/*
 * Carries the start and end times given to a rain detection task, both serialized as data members.
 */
using FendaVia.Influx.Execution.TasksManagement;
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Hydrology.RainDetection
{
	public class RainDetectionTaskUserParameters : TaskUserParameters
	{
		[DataMember]
		public DateTime StartTime { get; set; }

		[DataMember]
		public DateTime EndTime { get; set; }
	}
}
