/*
 * Updates the catchment parameters of an existing hydrology model from an uploaded XML file.
 * Update writes the bytes to a temporary file, LoadFromFile parses that file into CatchmentItem
 * records, and each record is matched by name to one of the model's outputs. Matched outputs have
 * their factors overwritten and are passed back through the import context, while unmatched
 * outputs are reported. Import of a new entity is refused, so Update is the only working entry
 * point. The temporary file is deleted even when parsing or updating fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;
using FendaVia.Em2s;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Hydrology.Hydrologic;

internal class HydrologyModelImportService : IConfigurationImport
{
    public HydrologyModelImportService()
    {
    }

    public void Import(IConfigurationImportContext context, byte[] fileContent)
    {
        // Creating a model from a file is not supported, so callers must use Update with the id of
        // an existing model.
        throw new NotSupportedException();
    }

    public void Update(IConfigurationImportContext context, Guid entityTargetId, byte[] fileContent)
    {
        // Single throws if no hydrology model, or more than one, has the target id.
        var model = context.AllEntities.OfType<HydrologyModel>().Single(m => m.Id == entityTargetId);
        // This is materialized as a list so that matched outputs can be removed; whatever remains
        // afterwards is the set of unprocessed catchments.
        var outputs = model.GetOutputs(context.AllEntities).ToList();
        
        var tempGrpFile = InfluxEnvironment.GetTemporaryFilePath();
        TraceSource.TraceInformation(tempGrpFile);
        try
        {
            // LoadFromFile reads from a path, so the bytes must be on disk before parsing.
            File.WriteAllBytes(tempGrpFile, fileContent);

            // Load data from GRP file
            var items = LoadFromFile(tempGrpFile);
            context.ReportMessage(HydrologyResources.DetectedCatchmentsInFile.FormatCurrentCulture(items.Count));
            
            foreach (var item in items)
            {
                var trimmedName = item.Name.Trim();
                // Names are trimmed and compared with each sub-catchment tag ignoring case, so "
                // A1 " in the file matches the tag "a1". If a name appears twice in the file, only
                // the first entry is applied, because the output is removed once it is matched.
                var catchment = outputs.FirstOrDefault(o => o.SubCatchment.Tag.Equals(trimmedName, StringComparison.OrdinalIgnoreCase));
                if (catchment != null)
                {
                    // Every field is overwritten, so a parameter absent from the file sets the
                    // catchment's value to 0.
                    catchment.SlopeFactor = item.Slope;
                    catchment.LengthFactor = item.Length;
                    catchment.NumberOfLinearStorage = item.NumberOfLinearStorage;
                    catchment.Surface = item.Surface;
                    catchment.DryWeatherFlow = item.DryWeatherFlow;
                    catchment.KFactor = item.KFactor;
                    catchment.ImperviousFactor = item.ImperviousFactor;
                    catchment.ReductionFactor = item.ReductionFactor;
                    
                    outputs.Remove(catchment);
                    context.UpdateEntity(catchment);
                }
            }

            // Each output with no matching name in the file is reported to the user and also
            // written to the trace.
            foreach (var output in outputs)
            {
                context.ReportMessage(HydrologyResources.CatchmentNotProcessed.FormatCurrentCulture(output.Name));
                TraceSource.TraceVerbose(HydrologyResources.CatchmentNotProcessed.FormatCurrentCulture(output.Name));
            }
        }
        finally
        {
            if (File.Exists(tempGrpFile))
            {
                File.Delete(tempGrpFile);
            }
        }
    }

    private static List<CatchmentItem> LoadFromFile(string fileName)
    {
        var items = new List<CatchmentItem>();
        
        // If the Liste root or an Informations or Parametres element is missing, Element returns
        // null and the following call throws.
        var doc = XDocument.Parse(File.ReadAllText(fileName));
        foreach (var catchment in doc.Element("Liste").Elements("Bassin_versant"))
        {
            var infos = catchment.Element("Informations").Elements("Information");
            var parameters = catchment.Element("Parametres").Elements("Parametre");
            
            var catchmentItem = new CatchmentItem();
            foreach (var info in infos)
            {
                // Information entries are chosen by their Nom attribute, and unknown names are
                // skipped. Values are parsed with the invariant culture, so a decimal point is
                // expected whatever the server locale.
                if ((string) info.Attribute("Nom") == "Nom_Long")
                {
                    catchmentItem.Name = info.Value;
                }
                else if ((string)info.Attribute("Nom") == "Surface")
                {
                    catchmentItem.Surface = double.Parse(info.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)info.Attribute("Nom") == "Longueur")
                {
                    catchmentItem.Length = double.Parse(info.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)info.Attribute("Nom") == "Pente")
                {
                    catchmentItem.Slope = double.Parse(info.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)info.Attribute("Nom") == "Coef_impermeabilisation")
                {
                    catchmentItem.ImperviousFactor = double.Parse(info.Value, CultureInfo.InvariantCulture);
                }
            }
            foreach (var parameter in parameters)
            {
                if ((string) parameter.Attribute("Nom") == "Debit_tps_sec")
                {
                    catchmentItem.DryWeatherFlow = double.Parse(parameter.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)parameter.Attribute("Nom") == "Nb_reservoirs")
                {
                    // The number of linear storages is parsed as an int, so a value such as "3.0"
                    // throws a FormatException.
                    catchmentItem.NumberOfLinearStorage = int.Parse(parameter.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)parameter.Attribute("Nom") == "Tps_reponse")
                {
                    catchmentItem.KFactor = double.Parse(parameter.Value, CultureInfo.InvariantCulture);
                }
                else if ((string)parameter.Attribute("Nom") == "Coef_reduction")
                {
                    catchmentItem.ReductionFactor = double.Parse(parameter.Value, CultureInfo.InvariantCulture);
                }
            }
            
            // Entries without a name are dropped, because the name is the only key used to match a
            // catchment.
            if (!string.IsNullOrWhiteSpace(catchmentItem.Name))
            {
                items.Add(catchmentItem);
            }
        }
        return items;
    }

    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

    /// <summary>
    /// Holds the values read for one catchment; any field not found in the file keeps its default
    /// of 0.
    /// </summary>
    private class CatchmentItem
    {
        public string Name { get; set; }
        public double Surface { get; set; }
        public double Length { get; set; }
        public double Slope { get; set; }
        public double ImperviousFactor { get; set; }
        public double ReductionFactor { get; set; }
        public double DryWeatherFlow { get; set; }
        public double DryWeatherDurationMinutes { get; set; }
        public double KFactor { get; set; }
        public int NumberOfLinearStorage { get; set; }
    }
}
