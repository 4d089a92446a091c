/*
 * Reads and writes a binary snapshot of the items' storage values so a run can resume from saved
 * state. The layout is the item count, then the total count of sub-catchment points, then the sum
 * of all their latitudes and longitudes. Then, for each item, comes its storage count followed by
 * that many doubles. The header works as a fingerprint of the item set: a file is accepted only
 * when all three header values and each item's storage count match. Items must therefore be in the
 * same order as when the file was saved.
 */
using FendaVia.Em2s;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FendaVia.Influx.Hydrology.Hydrologic
{
	internal class HydrologyComputeHotStartFile
	{
		public HydrologyComputeHotStartFile(IEnumerable<HydrologyComputeItem> items)
		{
			this.items = items.ToList();
		}

		/// <summary>
		/// Checks the same conditions as Load but returns false instead of throwing; the stored
		/// values are read only to reach the next item's count.
		/// </summary>
		public bool IsFileValid(string fileName)
		{
			var allLocations = items
				.SelectMany(i => i.Output.SubCatchment.Points).ToList();

			double allLocationsProjection = allLocations.Sum(p => p.Latitude + p.Longitude);

			using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
			{
				using (var reader = new BinaryReader(stream))
				{
					var itemsCount = reader.ReadInt32();
					var locationsCount = reader.ReadInt32();
					var locationsProjection = reader.ReadDouble();
					if (itemsCount == items.Count && locationsCount == allLocations.Count && locationsProjection == allLocationsProjection)
					{
						foreach (var item in items)
						{
							var linearStorageCount = reader.ReadInt32();
							if (item.Output.NumberOfLinearStorage != linearStorageCount)
							{
								return false;
							}

							for (int i = 0; i < item.Output.NumberOfLinearStorage; i++)
							{
								reader.ReadDouble();
							}
						}

						return true;
					}
					else
					{
						return false;
					}
				}
			}
		}

		public void Load(string fileName)
		{
			var allLocations = items
				.SelectMany(i => i.Output.SubCatchment.Points).ToList();

			double allLocationsProjection = allLocations.Sum(p => p.Latitude + p.Longitude);

			using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
			{
				using (var reader = new BinaryReader(stream))
				{
					var itemsCount = reader.ReadInt32();
					var locationsCount = reader.ReadInt32();
					var locationsProjection = reader.ReadDouble();
					if (itemsCount != items.Count || locationsCount != allLocations.Count || locationsProjection != allLocationsProjection)
					{
						throw new System.NotSupportedException(StringHelper.FormatCurrentCulture(HydrologyResources.InvalidHotstartFile, fileName));
					}

					foreach (var item in items)
					{
						var linearStorageCount = reader.ReadInt32();
						if (item.Output.NumberOfLinearStorage != linearStorageCount)
						{
							throw new System.NotSupportedException(StringHelper.FormatCurrentCulture(HydrologyResources.InvalidHotstartFile, fileName));
						}

						var values = new List<double>();
						for (int i = 0; i < item.Output.NumberOfLinearStorage; i++)
						{
							values.Add(reader.ReadDouble());
						}

						// Each item gets two separate arrays, so stepping LinearStorageValues
						// later leaves HotstartValues unchanged.
						item.HotstartValues = values.ToArray();
						item.LinearStorageValues = values.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Writes HotstartValues rather than LinearStorageValues, so the saved state is the copy
		/// Execute took at the hot-start time.
		/// </summary>
		public void Save(string fileName)
		{
			var allLocations = items
				.SelectMany(i => i.Output.SubCatchment.Points).ToList();

			double allLocationsProjection = allLocations.Sum(p => p.Latitude + p.Longitude);

			using (var stream = new MemoryStream())
			{
				using (var writer = new BinaryWriter(stream))
				{
					writer.Write(items.Count);
					writer.Write(allLocations.Count);
					writer.Write(allLocationsProjection);
					foreach (var item in items)
					{
						writer.Write(item.HotstartValues.Length);
						foreach (var hotstartValue in item.HotstartValues)
						{
							writer.Write(hotstartValue);
						}
					}
				}

				File.WriteAllBytes(fileName, stream.GetBuffer());
			}
		}

		private readonly List<HydrologyComputeItem> items;
	}
}
