/*
 * Turns each item's rain samples into a flow series on a fixed time grid from StartTime to EndTime
 * in TimeStep increments. Execute may first restore storage state from a hot-start file. It then
 * scales each item's rain, pushes it through that item's chain of linear storages and appends the
 * result plus dry weather flow to ComputedFlow. The items' storage arrays are the shared state:
 * they carry over between steps and between runs, and a copy taken at HotStartOutputTime is
 * written to a new hot-start file.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using FendaVia.Influx.TimeSeries;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace FendaVia.Influx.Hydrology.Hydrologic
{
	internal class HydrologyComputeEngine
	{
		/// <summary>
		/// Items are copied into a private list, so later changes to the caller's sequence do not
		/// affect the run.
		/// </summary>
		public HydrologyComputeEngine(DateTime startTime, DateTime endTime, TimeSpan timeStep, string executionDirectory, IEnumerable<HydrologyComputeItem> items)
		{
			ValidationHelper.IsNotNull(items);

			StartTime = startTime;
			EndTime = endTime;
			TimeStep = timeStep;
			this.executionDirectory = executionDirectory;
			this.items = items.ToList();
			if (!Directory.Exists(executionDirectory))
			{
				Directory.CreateDirectory(executionDirectory);
			}
		}

		public string InputHotstartupFile
		{
			get => inputHotstartupFile;
			// A null or missing path fails File.Exists and throws FileNotFoundException, so only
			// an existing file is stored for Execute to read.
			set
			{
				if (!File.Exists(value))
				{
					throw new FileNotFoundException(value);
				}

				inputHotstartupFile = value;
			}
		}

		public DateTime StartTime { get; set; }

		public DateTime EndTime { get; private set; }

		public TimeSpan TimeStep { get; private set; }

		public DateTime? HotStartOutputTime { get; set; }

		public string HotStartOutputFileName { get; private set; }

		public void Execute(CancellationToken cancellationToken, TaskProgress taskProgress)
		{
			// Loading overwrites every item's LinearStorageValues. Without a file, storage
			// continues from whatever the items hold, such as zeros or the state left by a
			// previous Execute.
			if (!string.IsNullOrWhiteSpace(inputHotstartupFile))
			{
				var hotstartup = new HydrologyComputeHotStartFile(items);
				hotstartup.Load(inputHotstartupFile);
			}

			int count = items.Count;
			int i = 0;
			foreach (var item in items)
			{
				// Progress spans 40 to 70 percent: with 4 items the reports are 40, 47.5, 55 and
				// 62.5.
				taskProgress.ReportProgress(i++ * 30.0 / count + 40.0, StringHelper.FormatCurrentCulture(HydrologyResources.ComputingFlowItem, item.Name));
				cancellationToken.ThrowIfCancellationRequested();
				TraceSource.TraceVerbose(StringHelper.FormatCurrentCulture(HydrologyResources.ComputingFlowItem, item.Name));
				// This also stops an item built with a zero KFactor whose surface is zero, since
				// ComputeKFactor then leaves it at zero.
				if (item.KFactor <= 0)
				{
					throw new InvalidOperationException(StringHelper.FormatCurrentCulture(HydrologyResources.InvalidKFactor, item.Name, item.KFactor));
				}

				// Each rain value is multiplied by Surface * 10 / 3600; a surface of 36 gives a
				// factor of 0.1.
				var rainIntensity = RainHelper.RainIntensity(StartTime, EndTime, TimeStep, item.InputData).Select(ds => new {
						ds.Time,
						Value = ds.Value * (item.Output.Surface * 10.0 / 3600.0)}).ToList();

				item.ComputedFlow.Clear();
				// Only grid times that have a rain row produce a flow sample and advance the
				// storages.
				for (var time = StartTime; time <= EndTime; time = time + TimeStep)
				{
					var rainIntensityRow = rainIntensity.FirstOrDefault(t => t.Time == time);
					if (rainIntensityRow != null)
					{
						var value = ComputeItemTimeStep(item, rainIntensityRow.Value);
						value += item.Output.DryWeatherFlow;
						item.ComputedFlow.Add(InfluxDataSampleHelper.CreateRaw(time, value, isValid: true, DataSampleQuality.Good));
					}

					// duplication d'état
					if (HotStartOutputTime.HasValue && HotStartOutputTime.Value == time)
                    {
						// The copy is taken after this step's update, so a reload resumes from the
						// state at the end of HotStartOutputTime.
						item.HotstartValues = item.LinearStorageValues.ToArray();
                    }
				}
			}

			// sauvegarde de l'état de l'hydrologie
			if (HotStartOutputTime.HasValue)
			{
				var fileName = Path.Combine(executionDirectory, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd-HH-mm-ss}.hydrology", HotStartOutputTime.Value));
				HotStartOutputFileName = fileName;
				var hotstartup = new HydrologyComputeHotStartFile(items);
				hotstartup.Save(fileName);
			}
		}

		/// <summary>
		/// The first storage takes the rain value as input, and each later one takes the previous
		/// storage's value already updated in this step. With a TimeStep of 5 minutes, a KFactor of
		/// 30 and 3 storages, the exponent is -0.5, so each new value is about 0.607 * stored +
		/// 0.393 * input.
		/// </summary>
		private double ComputeItemTimeStep(HydrologyComputeItem item, double rainValue)
		{
			var deltaTime = -TimeStep.TotalMinutes;
			var storageTimeConstant = (item.KFactor / item.Output.NumberOfLinearStorage);
			var decayExponent = deltaTime / storageTimeConstant;
			double previousStorageResult = 0;
			for (var i = 0; i < item.LinearStorageValues.Length; i++)
			{
				var storedValue = item.LinearStorageValues[i];
				var inputOutputValue = i > 0 ? item.LinearStorageValues[i - 1] : rainValue;
				previousStorageResult = Math.Exp(decayExponent) * storedValue + (1 - Math.Exp(decayExponent)) * inputOutputValue;
				// Results below 0.0005, including negative ones, become zero.
				if (previousStorageResult < 0.0005)
				{
					previousStorageResult = 0;
				}

				item.LinearStorageValues[i] = previousStorageResult;
			}

			// With no storages the loop does not run, so the step returns 0 and only dry weather
			// flow remains.
			return previousStorageResult;
		}

		private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

		private readonly string executionDirectory;
		private readonly List<HydrologyComputeItem> items;
		private string inputHotstartupFile;
    }
}
