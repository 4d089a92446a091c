/*
 * Updates an existing OldRainfallModel's outputs from an uploaded XML catchment file. The bytes
 * are written to a temporary file and parsed into catchment items. Each item's trimmed name is
 * matched case-insensitively against an output's SubCatchment.Tag. A match copies the dry-weather
 * duration, dry-weather threshold and initial losses onto that output and saves it. Outputs left
 * without a match are reported.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Hierarchies;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace FendaVia.Influx.Hydrology.Rainfall;

internal class OldRainfallModelImportService : IConfigurationImport
{
    static readonly TraceSource TraceSource = Consts.CreateTraceSource();

    /// <summary>
    /// Creating a model from a file is rejected; only Update on an existing model is supported.
    /// </summary>
    public void Import(IConfigurationImportContext context, byte[] fileContent)
    {
        throw new NotSupportedException();
    }

    public void Update(IConfigurationImportContext context, Guid entityTargetId, byte[] fileContent)
    {
        // Single throws unless exactly one OldRainfallModel has the target id.
        var allOutputs = context.AllEntities.OfType<OldRainfallModel>().Single(m => m.Id == entityTargetId).GetOutputs(context.AllEntities).ToList();

        var temporaryFileName = InfluxEnvironment.GetTemporaryFilePath();
        TraceSource.TraceInformation(temporaryFileName);
        try
        {
            // The temporary file is removed in the finally block even if writing or parsing
            // throws.
            File.WriteAllBytes(temporaryFileName, fileContent);
            var catchmentItems = LoadFromFile(temporaryFileName);
            // The reported count covers only catchments that have a non-blank name.
            context.ReportMessage(StringHelper.FormatCurrentCulture(HydrologyResources.DetectedCatchmentsInFile, catchmentItems.Count));

            foreach (var item in catchmentItems)
            {
                var trimmedName = item.Name.Trim();
                var output = allOutputs.FirstOrDefault(o => o.SubCatchment.Tag.Equals(trimmedName, StringComparison.OrdinalIgnoreCase));
                if (output != null)
                {
                    // The file gives the duration in minutes, so 90 becomes a 1h30 window.
                    output.DetectionWindowDuration = TimeSpan.FromMinutes(item.DryWeatherDurationMinutes);
                    output.DryWeatherThreshold = item.DryWeatherThreshold;
                    output.InitialLooses = item.InitialLooses;
                    // Removing the matched output means a later catchment with the same name finds
                    // nothing, so the first one wins. Whatever stays in the list is reported below
                    // as not processed.
                    allOutputs.Remove(output);
                    context.UpdateEntity(output);
                }
            }

            foreach (var o in allOutputs)
            {
                context.ReportMessage(StringHelper.FormatCurrentCulture(HydrologyResources.CatchmentNotProcessed, o.Name));
                TraceSource.TraceVerbose(StringHelper.FormatCurrentCulture(HydrologyResources.CatchmentNotProcessed, o.Name));
            }
        }
        finally
        {
            if (File.Exists(temporaryFileName))
            {
                File.Delete(temporaryFileName);
            }
        }
    }

    /// <summary>
    /// The file is expected to have a Liste root with Bassin_versant children. Each child holds
    /// Informations/Information and Parametres/Parametre elements keyed by their Nom attribute.
    /// Unrecognised Nom values are ignored, and a repeated one keeps the last value.
    /// </summary>
    private static List<CatchmentItem> LoadFromFile(string fileName)
    {
        var catchmentItems = new List<CatchmentItem>();

        var doc = XDocument.Parse(File.ReadAllText(fileName));
        var catchments = doc.Element("Liste").Elements("Bassin_versant");

        foreach (var catchment in catchments)
        {
            // Each Bassin_versant is expected to contain both Informations and Parametres
            // elements.
            var informations = catchment.Element("Informations").Elements("Information");
            var parameters = catchment.Element("Parametres").Elements("Parametre");

            var catchmentItem = new CatchmentItem();

            foreach (var information in informations)
            {
                if ((string)information.Attribute("Nom") == "Nom_Long")
                {
                    catchmentItem.Name = information.Value;
                }
                else if ((string)information.Attribute("Nom") == "Surface")
                {
                    // Numbers are parsed with the invariant culture, so 12.5 must use a dot. A
                    // malformed value throws FormatException and stops the whole import.
                    catchmentItem.Surface = double.Parse(information.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)information.Attribute("Nom") == "Longueur")
                {
                    catchmentItem.Length = double.Parse(information.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)information.Attribute("Nom") == "Pente")
                {
                    catchmentItem.Slope = double.Parse(information.Value, CultureInfo.InvariantCulture);
                }
            }

            foreach (var parameter in parameters)
            {
                if ((string)parameter.Attribute("Nom") == "Seuil_tps_sec")
                {
                    catchmentItem.DryWeatherThreshold = double.Parse(parameter.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)parameter.Attribute("Nom") == "Duree_tps_sec")
                {
                    catchmentItem.DryWeatherDurationMinutes = double.Parse(parameter.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)parameter.Attribute("Nom") == "Pertes_initiales")
                {
                    catchmentItem.InitialLooses = double.Parse(parameter.Value, CultureInfo.InvariantCulture);
                }
            }

            // Catchments whose name is missing or blank are dropped here.
            if (!string.IsNullOrWhiteSpace(catchmentItem.Name))
            {
                catchmentItems.Add(catchmentItem);
            }

        }

        return catchmentItems;
    }

    /// <summary>
    /// Values read for one catchment, held before they are matched to outputs.
    /// </summary>
    private class CatchmentItem
    {
        // Informations
        public string Name { get; set; }
        public double Surface { get; set; }
        public double Length { get; set; }
        public double Slope { get; set; }

        // Paramètres
        public double InitialLooses { get; set; }
        /// <summary>
        /// Given in minutes; Update turns it into a TimeSpan.
        /// </summary>
        public double DryWeatherDurationMinutes { get; set; }
        public double DryWeatherThreshold { get; set; }
    }
}
