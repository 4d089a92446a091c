/*
 * Describes a stored hydrology run. Its files live under the data directory in Hydrology, then the
 * model name made file-safe, then the Id padded to eight digits (Id 42 gives 00000042).
 * HotStartupTime is saved and restored as an XML attribute.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using System;
using System.IO;
using System.Xml.Linq;

namespace FendaVia.Influx.Hydrology.Hydrologic
{
	internal class HydrologyModelExecution : ModelExecution<HydrologyModel>
	{
		public DateTime HotStartupTime { get; set; }

		public override bool UseFileStorage => true;

		public override string RunDirectory => Path.Combine(InfluxEnvironment.DataDirectory, "Hydrology", PathHelper.GetValidStringForFileName(Model.Name), $"{Id:00000000}");

		public override void SerializeExtraInformation(XElement element)
		{
			base.SerializeExtraInformation(element);
			element.AddAttribute("HotStartupTime", HotStartupTime);
		}

		public override void DeserializeExtraInformation(XElement element)
		{
			base.DeserializeExtraInformation(element);
			HotStartupTime = (DateTime)element.Attribute("HotStartupTime");
		}
	}
}
