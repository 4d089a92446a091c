/*
 * Holds one hydrologic unit's model output, its rain input and its computed flow, along with the
 * storage arrays that the compute engine advances step by step.
 */
using FendaVia.Influx.TimeSeries;
using FendaVia.Em2s.TimeSeries;
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;

namespace FendaVia.Influx.Hydrology.Hydrologic
{
	internal class HydrologyComputeItem
	{
		public HydrologyComputeItem(HydrologyModelOutput output, IEnumerable<DataSample<double>> rainData)
		{
			ValidationHelper.IsNotNull(output);
			ValidationHelper.IsNotNull(rainData);
			Output = output;
			InputData = rainData.ToArray();
			ComputedFlow = new List<DataSample<double>>();
			KFactor = output.KFactor;
			// Both arrays start as independent zero arrays, one entry per linear storage.
			var values = new List<double>();
			for (int i = 0; i < Output.NumberOfLinearStorage; i++)
			{
				values.Add(0);
			}

			HotstartValues = values.ToArray();
			LinearStorageValues = values.ToArray();
			if (KFactor == 0)
			{
				ComputeKFactor();
			}
		}

		public HydrologyModelOutput Output { get; private set; }

		public string Name => Output.Name;

		public double KFactor { get; private set; }

		public DataSample<double>[] InputData { get; private set; }

		public List<DataSample<double>> ComputedFlow { get; private set; }

		public double[] HotstartValues { get; set; }

		public double[] LinearStorageValues { get; set; }

		/// <summary>
		/// Builds KFactor from the surface, impervious, slope and length factors. It is then scaled
		/// by 0.8 below a surface of 6 and by 0.7 from 6 up to 250, and left unscaled at 250 and
		/// above. A zero surface leaves KFactor at zero.
		/// </summary>
		private void ComputeKFactor()
		{
			if (Output.Surface != 0)
			{
				KFactor = 0.3175 * Math.Pow(Output.Surface, -0.0076) * Math.Pow(Output.ImperviousFactor, -0.512) * Math.Pow(Output.SlopeFactor * 100, -0.401) * Math.Pow(Output.LengthFactor, 0.608);
				if (Output.Surface < 6d)
				{
					KFactor *= 0.8;
				}
				else if (Output.Surface < 250d)
				{
					KFactor *= 0.7;
				}
			}
		}
	}
}
