/*
 * Reads a JSON scenario into entities in a fixed order: named series, gauges, optional radar,
 * optional catchment with sub-catchments, rain areas, models and, last, rain settings. Every
 * entity goes into the EntityStore and into a name map. Later sections look earlier ones up by
 * name, so a reference must point at a name defined earlier, and an unknown name throws
 * KeyNotFoundException. Series, scalar or spatial, are kept only in the Series dictionary under
 * their JSON key, and gauges, areas and models take them from there.
 */
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Hydrology;
using FendaVia.Influx.Rainfall.Entities;
using FendaVia.Influx.Spatial;
using FendaVia.Em2s.Execution;
using OldRainfallModel = FendaVia.Influx.Hydrology.OldRainfallModel;
using HydrologyModel = FendaVia.Influx.Hydrology.HydrologyModel;

namespace Example;

/// <summary>
/// Reads the example's own scenario format (see README) into host entities: series, gauges, radar, catchment,
/// rain areas with their rain settings, and the three kinds of model.
/// </summary>
public class Scenario
{
    /// <summary>
    /// The string enum converter lets model settings give enum values by name.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };
    public readonly Dictionary<string, TimeSeriesBase> Series = new();
    public readonly List<InfluxEntity> Models = new();
    /// <summary>
    /// Maps entity name to entity; a repeated name replaces the map entry, while both entities stay
    /// in the store.
    /// </summary>
    readonly Dictionary<string, InfluxEntity> named = new();

    public static Scenario Load(string path, EntityStore store)
    {
        var scenario = new Scenario();
        var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        foreach (var series in Items(root, "series"))
            scenario.Series[series.Name] = ReadSeries(series.Value);
        foreach (var gauge in Items(root, "gauges"))
            scenario.Add(store, new RainGauge
            {
                Name = gauge.Name,
                Location = ReadLocation(gauge.Value.GetProperty("location")),
                PrecipitationTimeSeries = scenario.Scalar(gauge.Value, "precipitation"),
                FaultTimeSeries = scenario.Scalar(gauge.Value, "fault"),
                CommunicationFailureTimeSeries = scenario.Scalar(gauge.Value, "communicationFailure")
            });
        if (root.TryGetProperty("radar", out var radar))
            scenario.Series[radar.GetProperty("name").GetString()] = ReadRadar(radar);
        if (root.TryGetProperty("catchment", out var catchment))
        {
            // The basin and each sub-catchment are built as Catchment areas, and each
            // sub-catchment points back to the basin as Parent.
            var basin = scenario.ReadArea<Catchment>(store, catchment);
            foreach (var sub in catchment.GetProperty("subCatchments").EnumerateArray())
            {
                var subCatchment = scenario.ReadArea<Catchment>(store, sub);
                subCatchment.Parent = basin;
                basin.SubCatchments.Add(subCatchment);
            }
        }

        foreach (var area in root.TryGetProperty("rainAreas", out var areas) ? areas.EnumerateArray() : default)
            scenario.ReadArea<RainArea>(store, area);
        // "models" is required; GetProperty throws KeyNotFoundException when it is missing.
        foreach (var model in root.GetProperty("models").EnumerateArray())
            scenario.Models.Add(scenario.ReadModel(store, model));
        // This runs after models are read, since settings name rainfall models as well as gauges.
        scenario.LinkRainSettings(root, store);
        return scenario;
    }

    void Add(EntityStore store, InfluxEntity entity)
    {
        store.Add(entity);
        named[entity.Name] = entity;
    }

    /// <summary>
    /// Returns an object's properties as name and value pairs, or nothing when the property is
    /// absent.
    /// </summary>
    static IEnumerable<(string Name, JsonElement Value)> Items(JsonElement root, string name) =>
        root.TryGetProperty(name, out var items) ? items.EnumerateObject().Select(p => (p.Name, p.Value)) : [];

    /// <summary>
    /// The two array elements go to the Location constructor in order.
    /// </summary>
    static Location ReadLocation(JsonElement point) => new(point[0].GetDouble(), point[1].GetDouble());

    /// <summary>
    /// Parses times the same way as Program.Utc, so both give UTC times.
    /// </summary>
    static DateTime ReadTime(JsonElement time) => DateTime.Parse(time.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>{"observed": [[time, value], ...], "forecasts": [{"issued": time, "samples": [[time, value], ...]}]}</summary>
    static ScalarTimeSeries ReadSeries(JsonElement json)
    {
        var series = new ScalarTimeSeries();
        // All observed samples are saved in one call before any forecast.
        series.SaveDataSamples(Samples(json, "observed").ToList());
        foreach (var forecast in json.TryGetProperty("forecasts", out var forecasts) ? forecasts.EnumerateArray() : default)
        {
            var issue = new Forecast(ReadTime(forecast.GetProperty("issued")));
            // Every sample of a forecast is tagged with that forecast's issue time.
            series.SaveForecastDataSamples(new ForecastDataSamples<double>(issue, Samples(forecast, "samples").Select(s => new ForecastDataSample<double>(issue, s)).ToList()));
        }

        return series;
    }

    static IEnumerable<DataSample<double>> Samples(JsonElement json, string name) =>
        json.TryGetProperty(name, out var samples)
            ? samples.EnumerateArray().Select(s => new DataSample<double>(ReadTime(s[0]), s[1].GetDouble()))
            : [];

    /// <summary>{"cells": [{"column", "row", "vertices": [[lat, lon], ...]}], "fields": [{"time", "issued"?, "values": [[row 0 by column], ...]}]}</summary>
    static SpatialTimeSeries ReadRadar(JsonElement json)
    {
        var grid = new SpatialGridInflux();
        foreach (var cell in json.GetProperty("cells").EnumerateArray())
            grid.Cells.Add(new SpatialGridInfluxCell
            {
                Column = cell.GetProperty("column").GetInt32(),
                Row = cell.GetProperty("row").GetInt32(),
                Vertices = cell.GetProperty("vertices").EnumerateArray().Select(ReadLocation).ToList()
            });
        var series = new SpatialTimeSeries { Name = json.GetProperty("name").GetString(), SpatialGrid = grid };
        foreach (var field in json.GetProperty("fields").EnumerateArray())
        {
            // Rows are the outer arrays and columns the inner ones; JSON null becomes a missing
            // value.
            var rows = field.GetProperty("values").EnumerateArray().Select(r => r.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Null ? (double?)null : v.GetDouble()).ToArray()).ToArray();
            // The width comes from the first row: [[1,2,3],[4,5,6]] gives 3 columns by 2 rows, and
            // values[2,1] is 6.
            var values = new SpatialField<double?>(rows[0].Length, rows.Length);
            for (var row = 0; row < rows.Length; row++)
                for (var column = 0; column < rows[row].Length; column++)
                    values[column, row] = rows[row][column];
            var sample = new DataSample<SpatialField>(ReadTime(field.GetProperty("time")), values);
            // A field with "issued" is saved with that issue time; without it, with null.
            series.Save([sample], field.TryGetProperty("issued", out var issued) ? ReadTime(issued) : null);
        }

        return series;
    }

    ScalarTimeSeries Scalar(JsonElement json, string property) =>
        json.TryGetProperty(property, out var name) ? (ScalarTimeSeries)Series[name.GetString()] : null;

    /// <summary>A rain area (or catchment) with its raw rain, weather and attached series; every area gets a rain setting.</summary>
    T ReadArea<T>(EntityStore store, JsonElement json) where T : RainArea, new()
    {
        var area = new T { Name = json.GetProperty("name").GetString() };
        // Missing raw rain or weather series are replaced by fresh empty series named after the
        // area.
        area.RawRainTimeSeries = Scalar(json, "rawRain") ?? new ScalarTimeSeries { Name = area.Name + " raw rain" };
        area.WeatherTimeSeries = Scalar(json, "weather") ?? new ScalarTimeSeries { Name = area.Name + " weather" };
        area.SetAttachedScalarTimeSeries("NetRain", new ScalarTimeSeries { Name = area.Name + " net rain" });
        // Every area gets a default RainSetting here, so LinkRainSettings can fetch and fill it;
        // areas without "rainSetting" keep the defaults.
        area.SetAttachedProperty(new RainSetting());
        if (area is Catchment catchment)
        {
            catchment.Tag = json.TryGetProperty("tag", out var tag) ? tag.GetString() : null;
            catchment.Points = json.TryGetProperty("points", out var points) ? points.EnumerateArray().Select(ReadLocation).ToList() : [];
            // Net rain stays disabled unless "netRain" is true.
            catchment.SetAttachedProperty(new NetRainSetting { Enable = json.TryGetProperty("netRain", out var netRain) && netRain.GetBoolean() });
        }

        Add(store, area);
        return area;
    }

    /// <summary>Rain settings are read last, since they name models and gauges.</summary>
    void LinkRainSettings(JsonElement root, EntityStore store)
    {
        var areas = new List<JsonElement>();
        if (root.TryGetProperty("catchment", out var catchment))
            areas.AddRange([catchment, .. catchment.GetProperty("subCatchments").EnumerateArray()]);
        if (root.TryGetProperty("rainAreas", out var rainAreas))
            areas.AddRange(rainAreas.EnumerateArray());
        foreach (var json in areas.Where(a => a.TryGetProperty("rainSetting", out _)))
        {
            var area = (RainArea)named[json.GetProperty("name").GetString()];
            var s = json.GetProperty("rainSetting");
            var setting = area.GetAttachedProperty<RainSetting>();
            // Missing flags read as false, and a missing settleTime as zero; "00:30:00" parses as
            // thirty minutes.
            setting.Enable = s.TryGetProperty("enable", out var enable) && enable.GetBoolean();
            setting.SaveIntermediateResults = s.TryGetProperty("saveIntermediateResults", out var save) && save.GetBoolean();
            setting.SettleTime = s.TryGetProperty("settleTime", out var settle) ? TimeSpan.Parse(settle.GetString(), CultureInfo.InvariantCulture) : TimeSpan.Zero;
            setting.RainfallModel = s.TryGetProperty("rainfallModel", out var model) ? (InfluxRainfallModel)named[model.GetString()] : null;
            setting.Pluviometers = s.TryGetProperty("gauges", out var gauges) ? gauges.EnumerateArray().Select(g => (RainGauge)named[g.GetString()]).ToList() : [];
            if (s.TryGetProperty("classification", out var classification))
                setting.Classification = ReadClassification(classification);
            if (setting.RainfallModel != null)
                foreach (var input in ((RainfallModel)setting.RainfallModel).Inputs)
                {
                    // "intermediate": {input name: series name} fills an input's stored intermediate series.
                    var stored = s.TryGetProperty("intermediate", out var intermediate) && intermediate.TryGetProperty(input.Name, out var name) ? (ScalarTimeSeries)Series[name.GetString()] : new ScalarTimeSeries();
                    // The stored series is renamed after the input, including a series taken from
                    // the scenario.
                    stored.Name = input.Name;
                    // The key joins area id, model id and input name with underscores; Invariant
                    // keeps its formatting culture-independent.
                    area.SetAttachedScalarTimeSeries(FormattableString.Invariant($"{area.Id}_{setting.RainfallModel.Id}_{input.Name}"), stored);
                }
        }
    }

    RainClassification ReadClassification(JsonElement json)
    {
        static TimeSpan Span(JsonElement e, string name) => TimeSpan.Parse(e.GetProperty(name).GetString(), CultureInfo.InvariantCulture);
        var classification = new RainClassification();
        var detection = classification.RainDetection;
        // Main and adjustment criteria, each with duration and threshold, are required, as is
        // dryPeriod.
        detection.MainCriteria = new RainDetectionCriteria { Duration = Span(json.GetProperty("main"), "duration"), Threshold = json.GetProperty("main").GetProperty("threshold").GetDouble() };
        detection.AdjustmentCriteria = new RainDetectionCriteria { Duration = Span(json.GetProperty("adjustment"), "duration"), Threshold = json.GetProperty("adjustment").GetProperty("threshold").GetDouble() };
        detection.DryPeriod = Span(json, "dryPeriod");
        var table = classification.ReturnPeriod;
        // A missing periodReference becomes zero.
        table.PeriodReference = json.TryGetProperty("periodReference", out _) ? Span(json, "periodReference") : TimeSpan.Zero;
        table.EventPeriodIndicator = json.GetProperty("periods").EnumerateArray().Select(p => TimeSpan.Parse(p.GetString(), CultureInfo.InvariantCulture)).ToList();
        table.Inputs = json.GetProperty("returnPeriods").EnumerateArray().Select(r => new ReturnPeriodInput
        {
            Label = r.GetProperty("label").GetString(),
            Color = ColorTranslator.FromHtml(r.GetProperty("color").GetString()),
            Thresholds = r.GetProperty("thresholds").EnumerateObject().ToDictionary(t => TimeSpan.Parse(t.Name, CultureInfo.InvariantCulture), t => t.Value.GetDouble())
        }).ToList();
        // "pca": {"weatherTypes": series, "groups": [{"type", "name"}]} gives the event types.
        if (json.TryGetProperty("pca", out var pca))
            classification.PCAModel = new PCAModel
            {
                WeatherTypeTimeSeries = Scalar(pca, "weatherTypes"),
                Groups = pca.GetProperty("groups").EnumerateArray().Select(g => new PCAGroup { GroupType = (PCAGroupType)g.GetProperty("type").GetInt32(), Name = g.GetProperty("name").GetString() }).ToList()
            };
        return classification;
    }

    /// <summary>{"type", "name", "catchment"?, "rainfallModel"?, "gauges"?, "radar"?, "inputs"?, "settings": {property: value}}</summary>
    InfluxEntity ReadModel(EntityStore store, JsonElement json)
    {
        // Only three type names are known; any other throws ArgumentException, which Main prints
        // as a failure.
        InfluxEntity model = json.GetProperty("type").GetString() switch
        {
            "RainfallModel" => new RainfallModel(),
            "OldRainfallModel" => new OldRainfallModel(),
            "HydrologyModel" => new HydrologyModel(),
            var other => throw new ArgumentException($"Unknown model type {other}")
        };
        model.Name = json.GetProperty("name").GetString();
        // The catchment is looked up for every type, so an unknown name throws even for a
        // RainfallModel, which then ignores it.
        var catchment = json.TryGetProperty("catchment", out var c) ? (Catchment)named[c.GetString()] : null;
        switch (model)
        {
            case RainfallModel rainfall:
                // "inputs" is required for a RainfallModel.
                foreach (var input in json.GetProperty("inputs").EnumerateArray())
                    rainfall.Inputs.Add(ReadInput(input));
                break;
            case OldRainfallModel old:
                old.Catchment = catchment;
                foreach (var gauge in json.TryGetProperty("gauges", out var gauges) ? gauges.EnumerateArray() : default)
                    old.Pluviometers.Add((RainGauge)named[gauge.GetString()]);
                // The radar name must refer to a spatial series, else the cast throws.
                old.RadarTimeSeries = json.TryGetProperty("radar", out var radar) ? (SpatialTimeSeries)Series[radar.GetString()] : null;
                break;
            case HydrologyModel hydrology:
                hydrology.Catchment = catchment;
                // The rainfall model must appear earlier in the "models" array, since lookup goes
                // through named.
                hydrology.RainfallModel = json.TryGetProperty("rainfallModel", out var rm) ? (InfluxRainfallModel)named[rm.GetString()] : null;
                break;
        }

        foreach (var setting in json.TryGetProperty("settings", out var settings) ? settings.EnumerateObject() : default)
        {
            // {"SchedulerEnabled": true} sets Enable on the model's InfluxScheduler object through
            // reflection; it throws if the model has no such property.
            if (setting.Name == "SchedulerEnabled")
            {
                var scheduler = model.GetType().GetProperty("InfluxScheduler")!.GetValue(model);
                scheduler.GetType().GetProperty("Enable")!.SetValue(scheduler, setting.Value.GetBoolean());
                continue;
            }

            var property = model.GetType().GetProperty(setting.Name, BindingFlags.Public | BindingFlags.Instance)
                           ?? throw new ArgumentException($"{model.Name} has no setting {setting.Name}");
            // Any other setting must name a public instance property, and its JSON value is
            // deserialized to that property's type.
            property.SetValue(model, setting.Value.Deserialize(property.PropertyType, Options));
        }

        // The model joins the store and the name map only after its settings are applied.
        Add(store, model);
        return model;
    }

    RainfallInput ReadInput(JsonElement json)
    {
        var name = json.GetProperty("name").GetString();
        RainfallInput input = json.GetProperty("type").GetString() switch
        {
            "Pluviometer" => new PluviometerRainfallInput(),
            "MeteoModel" => new MeteoModelRainfallInput { ScalarTimeSeries = Scalar(json, "series") },
            "Spatial" => new SpatialRainfallInput { SpatialTimeSeries = (SpatialTimeSeries)Series[json.GetProperty("series").GetString()] },
            var other => throw new ArgumentException($"Unknown input type {other}")
        };
        input.Name = name;
        // Recompute stays enabled unless "enableRecompute" is given as false.
        input.EnableRecompute = !json.TryGetProperty("enableRecompute", out var recompute) || recompute.GetBoolean();
        return input;
    }
}
