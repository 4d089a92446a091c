using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.TimeSeries;
using FendaVia.Em2s;
using System.Threading;
using FendaVia.Em2s.TimeSeries;
using ReturnPeriod = FendaVia.Influx.Entities.ReturnPeriod;
using RepositoriesReturnPeriod = FendaVia.Influx.SpecializedRepositories.ReturnPeriod;

namespace FendaVia.Influx.Hydrology.RainDetection;

public class RainDetectionEngine
{
    private readonly IRainEventManager rainEventManager;
    private readonly IInfluxTaskExecutionContext context;

    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

    public RainDetectionEngine(IInfluxTaskExecutionContext context, IRainEventManager rainEventManager)
    {
        this.context = context;
        this.rainEventManager = rainEventManager;
    }

    /// <summary>
    /// Calcul des événement à partir des données pluviométriques
    /// </summary>
    /// <param name="startTime">Timestamp de début de transformation (UTC).</param>
    /// <param name="endTime">Timestamp de fin de la transformation (UTC).</param>
    /// <param name="forceComputation">Si <c>True</c>, on force le recalcul du métier de détection de pluie même si on n'a pas trouvé d'événement</param>
    public void Compute(ScalarTimeSeries serie, RainArea area, DateTime startTime, DateTime endTime, bool forceComputation)
    {
        ValidationHelper.IsUtcDateTime(startTime);
        ValidationHelper.IsUtcDateTime(endTime);
        ValidationHelper.HasNoMillisecond(startTime);
        ValidationHelper.HasNoMillisecond(endTime);

        var setting = area.GetAttachedProperty<RainSetting>();
        var detectionCriteria = setting.Classification.RainDetection.MainCriteria;

        // Recherche des évenements existants compris entre les dates de début et fin sélectionnées
        // Si aucun événement n'a été trouvé, on ajoute l'évenement précèdent pour forcer la consolidation si pluie en cours
        var existingRainEvents = GetRainEventsWithLastEventIfNoneFound(area, setting, startTime, endTime);

        // Periode génération des évènements ajustée aux dates des événements existants pour prendre en compte d'éventuelles modifications
        var retentionInterval = GetAdjustedToEventsPeriod(existingRainEvents, startTime, endTime);

        // Calcul des événement à partir des données pluviométriques présentes dans la CL
        // Read one adjustment duration past the end, where the end of an event ending there is found.
        var samplesStartTime = retentionInterval.StartTime.Add(-detectionCriteria.Duration);
        var rainSamples = serie.GetDataSamples(samplesStartTime, retentionInterval.EndTime.Add(setting.Classification.RainDetection.AdjustmentCriteria.Duration));

        // Detection starts at the adjusted start, so existing events that overlap the requested
        // range are rebuilt whole before the delete below.
        var rainEvents = ComputeEvents(rainSamples, area, retentionInterval.StartTime);

        // Non-short-circuit "|" is used; both operands are plain values, so the result is the same
        // as "||".
        if (rainEvents.Count > 0 | forceComputation)
        {
            context.Progress.ReportOperation(StringHelper.FormatCurrentCulture(HydrologyResources.RainEventsFound, rainEvents.Count, retentionInterval.StartTime, retentionInterval.EndTime));

            // Suppression des événements existants sur la période pour les recréer si nécessaire
            rainEventManager.Delete(existingRainEvents.Select(repoEvent => repoEvent.Id));

            // Mise à jour des propriétés des événements identifiés
            var weatherSamples = new List<DataSample<double>>();
            var weatherSerie = area.GetWeatherTimeSeries();

            // Weather samples already stored in the window are removed first; the state series is
            // then rebuilt from the new events.
            PrepareWeatherSerie(weatherSerie, samplesStartTime, retentionInterval.EndTime);

            foreach (var rainEvent in rainEvents)
            {
                // Calcul des indicateurs de l'événement
                UpdateAndCreateWeatherSamples(weatherSamples, area, rainEvent, setting, weatherSerie);

                // An event still open at the end of the data gets no indicators; it is saved with
                // its start only.
                if (rainEvent.EndTime is { } end)
                {
                    var rainSamplesInEvent = rainSamples.Where(e => e.Time >= rainEvent.StartTime && e.Time <= end).ToArray();
                    ComputeIndicators(rainEvent, rainSamplesInEvent, setting);
                }

                // Ajout de l'événement à la liste des événements à enregistrer
                rainEventManager.Save(rainEvent);
            }

            // Enregistrement et propagation du calcul des échantillons de la CL météo créés ou modifiés
            SaveWeatherSamples(weatherSerie, weatherSamples, area, setting);
        }
    }
    private void UpdateAndCreateWeatherSamples(List<DataSample<double>> weatherSamples, RainArea area, RainEvent rainEvent, RainSetting rainSetting, ScalarTimeSeries weatherSerie)
    {
        if (weatherSerie is null)
        {
            return;
        }

        var serieSampleAtEventStart = weatherSerie.GetDataSample(rainEvent.StartTime);
        // The in-memory list is searched for the latest state written before this event, because
        // those samples are not yet saved to the series.
        var lastWeatherSampleBeforeEventStart = weatherSamples.OrderBy(sample => sample.Time, SortOrder.Descending).FirstOrDefault(sample => sample.Time < rainEvent.StartTime);
        // Whichever is later wins, the series sample or the pending one. When either is null the
        // comparison is false and the pending sample is used.
        var firstWeatherSample = serieSampleAtEventStart?.Time > lastWeatherSampleBeforeEventStart?.Time ? serieSampleAtEventStart : lastWeatherSampleBeforeEventStart;
        // Si le dernier échantillon météo enregistré est à 1 => Rien à faire, l'événement est déjà enregistré
        // Sinon, enregistrement de l'échantillon à 1
        if (firstWeatherSample is null || firstWeatherSample.Value == 0)
        {
            weatherSamples.Add(InfluxDataSampleHelper.CreateRaw(rainEvent.StartTime, 1, true, DataSampleQuality.Unchecked));
        }

        // Creation des échantillons à Event_EndTime + Settle et à SettleTime s'ils n'existent pas
        if (rainEvent.EndTime.HasValue)
        {
            HandleMergedEventsWeatherSamples(weatherSamples, area, rainEvent, rainSetting, weatherSerie);
        }
    }

    /// <summary>
    /// Détermine la borne inférieure de temps et la borne supérieure de temps de la zone à supprimer/recalculer pour les échantillons météo,
    /// puis supprime les échantillons dans la zone.
    /// Si des échantillons ont été supprimés, recalcule les dépendances pour cette zone.
    /// </summary>
    private void HandleMergedEventsWeatherSamples(List<DataSample<double>> weatherSamples, RainArea area, RainEvent rainEvent, RainSetting rainSetting,
        ScalarTimeSeries weatherSerie)
    {
        // On liste les évènements qui lui succèdent dans le temps, s'il y en a, la borne supérieure de temps
        // est la date de fin du dernier évènement de la liste
        var allOtherRainEventsFollowingThisOne = rainEventManager
            .Read(new RainEventQuery(area.Id, rainEvent.StartTime - rainSetting.SettleTime, rainEvent.EndTime!.Value + rainSetting.SettleTime))
            .Where(y => y.EndTime != null).OrderBy(x => x.StartTime);

        var mergedEventStartTime = rainEvent.StartTime;
        var mergedEventAdjustedEndTime = rainEvent.EndTime.Value;
        if (allOtherRainEventsFollowingThisOne.Any())
        {
            // On recupère la plus petite date de début d'évènement dans les évènements à fusionner
            var oldestEventStartTime = allOtherRainEventsFollowingThisOne.First().StartTime;
            // On recupère la plus grande date de fin d'évènement dans les évènements à fusionner
            var mostRecentEventEndTime = allOtherRainEventsFollowingThisOne.Max(x => x.EndTime);
            mergedEventStartTime = oldestEventStartTime < mergedEventStartTime ? oldestEventStartTime : mergedEventStartTime;
            // Max over nullable end times is non-null here because of the EndTime filter above.
            mergedEventAdjustedEndTime = mostRecentEventEndTime > mergedEventAdjustedEndTime ? mostRecentEventEndTime.Value : mergedEventAdjustedEndTime;
        }

        // The state returns to 0 only SettleTime after the last merged event ends.
        mergedEventAdjustedEndTime = mergedEventAdjustedEndTime.Add(rainSetting.SettleTime);

        // Si il existe des échantillons pour la période de calcul
        // On supprime les échantillons de la CLM sur la plage de temps de l'évènement de l'ancien évènement modifié + settle et on recalcule les dépendances
        var samplesInMergedEvents = weatherSerie.GetDataSamples(mergedEventStartTime, mergedEventAdjustedEndTime);
        if (samplesInMergedEvents is not null && samplesInMergedEvents.Any())
        {
            weatherSerie.DeleteDataSamples(new DataSamplesDeletionCriteria(mergedEventStartTime, mergedEventAdjustedEndTime));
            // Dependents are recomputed over the deleted range, because those samples were already
            // saved and may have been consumed.
            ComputeDependencies(weatherSerie, mergedEventStartTime, mergedEventAdjustedEndTime, rainSetting.SettleTime);
        }

        // On supprime les échantillons de la collection fournie sur la plage de temps de l'évènement de l'ancien évènement modifié + settle
        weatherSamples.RemoveAll(sample => sample.Time >= mergedEventStartTime && sample.Time <= mergedEventAdjustedEndTime);

        var lastWeatherSampleBeforeMergedEventStart = weatherSamples.OrderBy(sample => sample.Time, SortOrder.Descending).FirstOrDefault(sample => sample.Time < mergedEventStartTime);
        // This reads at the event's own start, not at the merged start, and so may differ from the
        // merged start used below.
        var newestSerieSampleForEventStartTime = weatherSerie.GetDataSample(rainEvent.StartTime);
        var firstWeatherSampleAfterProcessingMergedEvent = newestSerieSampleForEventStartTime?.Time > lastWeatherSampleBeforeMergedEventStart?.Time
            ? newestSerieSampleForEventStartTime
            : lastWeatherSampleBeforeMergedEventStart;

        if (firstWeatherSampleAfterProcessingMergedEvent is null || firstWeatherSampleAfterProcessingMergedEvent.Value == 0)
        {
            weatherSamples.Add(InfluxDataSampleHelper.CreateRaw(mergedEventStartTime, 1, true, DataSampleQuality.Unchecked));
        }

        // Enregistrement de l'échantillon à 0 à la date de fin ajustée
        weatherSamples.Add(InfluxDataSampleHelper.CreateRaw(mergedEventAdjustedEndTime, 0, true, DataSampleQuality.Unchecked));
    }

    /// <summary>
    /// Calcule les périodes de retour pour les différentes périodes (<see cref="ReturnPeriod.EventPeriodIndicator" />)
    /// </summary>
    /// <param name="rainEvent">Evenement pluviométrique concerné.</param>
    /// <param name="returnPeriodConfiguration">Configuration du calcul des périodes de retour.</param>
    /// <param name="samples">Liste des valeurs pluivis.</param>
    internal static void ComputeReturnPeriods(RainEvent rainEvent, ReturnPeriod returnPeriodConfiguration, DataSample<double>[] samples)
    {
        // A zero PeriodReference means the event's return period is taken from the highest-ranked
        // accumulation instead of a fixed duration.
        var considerReturnPeriodReference = returnPeriodConfiguration.PeriodReference != TimeSpan.Zero;
        var currentReturnAccumulationRank = 0;
        foreach (var time in returnPeriodConfiguration.EventPeriodIndicator)
        {
            var indicator = new RepositoriesReturnPeriod { AccumulationPeriod = time };
            // Only durations shorter than the event are evaluated; the others are still added,
            // with no accumulation or label.
            if (rainEvent.Duration > time)
            {
                var accumulation = ComputeAccumulation(samples, time);
                if (accumulation.HasValue)
                {
                    var rank = returnPeriodConfiguration.ComputeReturnPeriodRank(accumulation.Value, time);

                    indicator.Accumulation = accumulation.Value;
                    indicator.Label = rank.Label;

                    // If ReturnPeriod is fixed => Get ReturnPeriodReference
                    if (considerReturnPeriodReference && time == returnPeriodConfiguration.PeriodReference)
                    {
                        rainEvent.ReturnPeriod = indicator;
                    }
                    else if (!considerReturnPeriodReference && rank.Rank >= currentReturnAccumulationRank)
                    {
                        rainEvent.ReturnPeriod = indicator;
                        currentReturnAccumulationRank = rank.Rank;
                    }
                }
            }

            // One entry is added per configured duration, in configuration order, whether or not
            // it was computed.
            rainEvent.Accumulations.Add(indicator);
        }
    }

    /// <summary>
    /// Calcul des événements pluviométriques avec ses indicateurs non encore calculés.
    /// </summary>
    /// <param name="samples">Dictionnaire de samples allant au de la du seuil minimal de détection</param>
    /// <param name="area">Objet Source CL pluvio</param>
    /// <param name="startTime">Date de début de détection</param>
    /// <returns>Liste des états de pluie injectés dans Influx.</returns>
    internal List<RainEvent> ComputeEvents(DataSample<double>[] samples, RainArea area, DateTime startTime)
    {
        var rainEvents = new List<RainEvent>();
        var rainSetting = area.GetAttachedProperty<RainSetting>();
        var mainCriteria = rainSetting.Classification.RainDetection.MainCriteria;
        var adjustmentCriteria = rainSetting.Classification.RainDetection.AdjustmentCriteria;
        var inactivityPeriod = rainSetting.Classification.RainDetection.DryPeriod;
        // Throws if two samples share the same timestamp, since Single() expects exactly one
        // sample per time; the input series must be deduplicated by time.
        var samplesByDate = samples.GroupBy(e => e.Time).ToDictionary(e => e.Key, a => a.Single());

        var dates = samplesByDate.Keys.Where(e => e >= startTime).OrderBy(e => e);
        var lastDate = dates.LastOrDefault();

        DateTime? eventEndDateAdjustmentPeriod = null;
        var computeAdjustment = false;

        foreach (var date in dates)
        {
            context.CancellationToken.ThrowIfCancellationRequested();

            // With a 20 min main criteria duration, a date of 10:20 gives a candidate event start
            // of 10:00, the beginning of the window whose sum triggered detection.
            var eventStartDate = date.Add(-mainCriteria.Duration);

            // Si la date semble être dans une période d'ajustement alors qu'on ne l'attendait pas
            // Cas possible : D+2 = 1 ; D+1 = 0, D = null, donc date = D => eventEndDateAdjustmentPeriod = D-20min => 
            // Dans ce cas, on évite d'ajuster, car la valeur est nulle donc elle n'aurait jamais du sauter à 1.
            if (eventEndDateAdjustmentPeriod.HasValue && eventStartDate < eventEndDateAdjustmentPeriod)
            {
                context.Progress.ReportOperation(HydrologyResources.EventNotEnded);
                continue;
            }

            // Detection uses the main criteria until rain is found, then the adjustment criteria
            // until rain stops; computeAdjustment is the only state that switches between the two.
            var currentCriteria = computeAdjustment ? adjustmentCriteria : mainCriteria;

            var samplesInCriteriaPeriod = samplesByDate.Where(e => e.Value.IsMissing == false
                                                                && e.Key >= date.Add(-currentCriteria.Duration)
                                                                && e.Key <= date);

            // Missing samples are excluded, so a window made only of missing values sums to 0 and
            // counts as no rain unless the threshold is 0 or less.
            var hasRain = samplesInCriteriaPeriod.Sum(e => e.Value.Value) >= currentCriteria.Threshold;

            if (!computeAdjustment && hasRain)
            {
                var lastEvent = rainEvents.LastOrDefault(e => e.EndTime != null);
                var currentEvent = rainEvents.LastOrDefault(e => e.EndTime == null);
                if (currentEvent == null)
                {
                    // Si l'événement précédent s'est terminé depuis moins de DryPeriod, on le prolonge
                    if (lastEvent != null && (eventStartDate - lastEvent.EndTime!.Value) < inactivityPeriod)
                    {
                        lastEvent.EndTime = null;
                        eventEndDateAdjustmentPeriod = null;
                    }
                    else
                    {
                        // On ne commence un événement que s'il y a une valeur et que l'événement n'est pas censé se rattacher à l'événement précédent.
                        // Sauf sur le dernier échantillon, où on considère simplement qu'on est en train de démarer l'événement
                        var isLastDate = Equals(date, lastDate);
                        // On the last date the start is taken as the earliest sample above 0 in
                        // the window rather than the window start, because no later window will
                        // refine it.
                        var possibleStartOfEvent = !isLastDate ? eventStartDate : FindEventStartDate(samplesInCriteriaPeriod);
                        // An event never starts on a missing or zero sample, or on a time absent
                        // from the series; such a window is skipped and retried on the next date.
                        if (!samplesByDate.ContainsKey(possibleStartOfEvent) || samplesByDate[possibleStartOfEvent].IsMissing || samplesByDate[possibleStartOfEvent].Value == 0)
                        {
                            continue;
                        }

                        context.Progress.ReportOperation(StringHelper.FormatCurrentCulture(HydrologyResources.RainDetected, area.Name));

                        rainEvents.Add(
                            new RainEvent
                            {
                                EntityId = area.Id,
                                StartTime = possibleStartOfEvent
                            });
                    }
                }
                else if (lastEvent != null)
                {
                    // A strict comparison is used here while the branch above uses a strict "less
                    // than", so a gap exactly equal to DryPeriod keeps the events apart in both
                    // places.
                    if (currentEvent.StartTime - lastEvent.EndTime!.Value > inactivityPeriod)
                    {
                        currentEvent.EndTime = null;
                    }
                    else
                    {
                        lastEvent.EndTime = null;
                        eventEndDateAdjustmentPeriod = null;
                        // When the gap is within DryPeriod the open event is dropped and its rain
                        // is absorbed into the reopened previous event.
                        rainEvents.Remove(currentEvent);
                    }
                }

                computeAdjustment = true;
            }
            else if (computeAdjustment && !hasRain)
            {
                computeAdjustment = false;
                // The end is placed one adjustment duration before the first dry date. For
                // example, a dry window found at 11:00 with a 10 min duration ends the event at
                // 10:50.
                eventEndDateAdjustmentPeriod = date.Add(-adjustmentCriteria.Duration);

                // LastOrDefault here takes the most recent event, which is the one left open by
                // the branch above.
                var lastEvent = rainEvents.LastOrDefault();
                if (lastEvent != null)
                {
                    lastEvent.EndTime = eventEndDateAdjustmentPeriod;
                    context.Progress.ReportOperation(StringHelper.FormatCurrentCulture(HydrologyResources.RainEventEnd, eventEndDateAdjustmentPeriod, area.Name));
                }
            }
        }

        return rainEvents;
    }

    /// <summary>
    /// Calcul des indicateurs pour l'événement pluviométrique en parametre
    /// </summary>
    internal void ComputeIndicators(RainEvent rainEvent, DataSample<double>[] samples, RainSetting setting)
    {
        // Start and end are forced to UTC and rounded to seconds, so Duration is a whole number of
        // seconds.
        var startTime = DateTime.SpecifyKind(rainEvent.StartTime, DateTimeKind.Utc).RoundToSeconds();
        var endTime = DateTime.SpecifyKind(rainEvent.EndTime!.Value, DateTimeKind.Utc).RoundToSeconds();

        // Calcul de la durée de l'événement
        rainEvent.Duration = endTime - startTime;

        // Calcul des indicateurs
        var rainAccumulationPerTimeStep = RainHelper.RainAccumulation(startTime, endTime.AddSeconds(1), TimeSpan.FromMinutes(5), samples);
        var rainIntensityPerTimeStep = RainHelper.RainIntensity(startTime, endTime.AddSeconds(1), TimeSpan.FromMinutes(5), samples);

        // Affectation des valeurs calculées
        rainEvent.Accumulation = rainAccumulationPerTimeStep.Sum(e => e.Value);
        // Max throws on an empty sequence, so this relies on the 5 min intensity series having at
        // least one step.
        rainEvent.Intensity = rainIntensityPerTimeStep.Max(e => e.Value);

        // Calcul de la période sèche depuis la fin de l'événement pluvio précédent
        var rainEventQuery = new RainEventQuery(rainEvent.EntityId) { EndTime = startTime };
        var existingEvents = rainEventManager.Read(rainEventQuery);
        if (existingEvents.Length > 0)
        {
            // Read can return events with no end time; these are filtered out, but First throws if
            // every returned event is still open.
            var previousRainEvent = existingEvents.Where(e => e.EndTime.HasValue).OrderByDescending(e => e.EndTime).First();
            rainEvent.DryPeriod = rainEvent.StartTime - previousRainEvent.EndTime!;
        }

        // On regarde si un modèle en pca a été affecté
        if (setting.Classification.PCAModel is not null)
        {
            // Récupération des valeurs pour le weather de lié à la serie
            var weatherSamples = setting.Classification.PCAModel.WeatherTypeTimeSeries.GetDataSamples(startTime, endTime);

            ComputeRainEventTypes(rainEvent, setting.Classification.PCAModel, weatherSamples);
        }

        // Calcul des périodes de retour de l'événement
        ComputeReturnPeriods(rainEvent, setting.Classification.ReturnPeriod, samples);
    }

    /// <summary>
    /// Calcul le pourcentage pour chacun des types compris dans l'événement.
    /// </summary>
    /// <param name="rainEvent">Evenement pluvio en cours de traitement.</param>
    /// <param name="model">Clf actuellement attribué à la CL pluvio.</param>
    /// <param name="samples">Valeurs du weather de la CL et comprise dans la date an début et date de fin de l'événement.</param>
    private static void ComputeRainEventTypes(RainEvent rainEvent, PCAModel model, DataSample<double>[] samples)
    {
        if (samples.Length > 0)
        {
            // On enlève les valeurs douteuses et on groupe en fonction de la valeur (Ex: 1)
            // puis on compte le nombre d'occurences par valeur et on le divise par le nombre total de 
            // valeurs, pour obtenir pour chaque valeur le pourcentage.
            var overallSummaryPercentage = samples.Where(e => DataSampleHelper.IsValidAndNotMissing(e))
                                                  .Select(e => e.Value)
                                                  .GroupBy(e => e)
                                                  .Select(e => new { Key = e.Key, Ratio = e.Count() / (double)samples.Length });

            foreach (var group in overallSummaryPercentage)
            {
                // The value is truncated to int before parsing; groups missing from the model are
                // dropped.
                var pcaGroup = PCAGroupTypeParser.ParseInt((int)group.Key);
                var pcaGroupDetail = model.Groups.SingleOrDefault(e => e.GroupType == pcaGroup);
                if (pcaGroupDetail != null)
                {
                    rainEvent.Types.Add(new RainType(pcaGroupDetail.Name, group.Ratio, pcaGroup));
                }
            }
        }
    }

    private static double? ComputeAccumulation(DataSample<double>[] samples, TimeSpan step)
    {
        // Returns null when the samples span less than one step, so no full window can be
        // measured.
        if (samples.Length == 0 || samples.Max(e => e.Time) < samples.Min(e => e.Time).Add(step))
        {
            return null;
        }

        var result = 0d;

        for (var i = 0; i < samples.Length; i++)
        {
            var startTime = samples[i].Time;
            var endTime = startTime.Add(step);

            // A sliding-window sum anchored on each sample, covering [t, t + step); the largest sum
            // is kept.
            var windowSum = samples.Where(e => e.Time >= startTime && e.Time < endTime).Sum(e => e.Value);

            if (windowSum > result)
            {
                result = windowSum;
            }
        }

        return result;
    }

    private static void PrepareWeatherSerie(ScalarTimeSeries weatherSerie, DateTime start, DateTime end)
    {
        if (weatherSerie is not null)
        {
            var samples = weatherSerie.GetDataSamples(start, end);

            if(samples.Length > 0)
            {
                // Only the range actually holding samples is deleted, not the whole requested
                // window.
                var samplesDeletionCriteria = new DataSamplesDeletionCriteria(samples.Min(s => s.Time), samples.Max(s => s.Time));
                weatherSerie.DeleteDataSamples(samplesDeletionCriteria);   
            }
       }
    }

    private static InfluxPeriodInterval GetAdjustedToEventsPeriod(List<RainEvent> rainEvents, DateTime startTime, DateTime endTime)
    {
        var newStartTime = startTime;
        var newEndTime = endTime;
        if (rainEvents.Count > 0)
        {
            var minRainEventStartDate = rainEvents.Min(e => e.StartTime);
            // Open events are ignored for the end bound, so the end is extended only by completed
            // events.
            var rainEventsOnly = rainEvents.Where(e => e.EndTime.HasValue);

            if (minRainEventStartDate < newStartTime)
            {
                newStartTime = minRainEventStartDate;
            }

            if (rainEventsOnly.Any())
            {
                var maxRainEndTime = rainEventsOnly.Max(e => e.EndTime);
                if (maxRainEndTime > newEndTime)
                {
                    newEndTime = (DateTime)maxRainEndTime;
                }
            }
        }

        return new InfluxPeriodInterval(newStartTime, newEndTime);
    }

    /// <summary>
    /// Retourne la date la plus éloignée possible de la date passée en parametre
    /// qui continue a être superieur à 0.
    /// </summary>
    /// <param name="samplesByDate">Liste de samples triés par date</param>
    /// <returns></returns>
    private static DateTime FindEventStartDate(IEnumerable<KeyValuePair<DateTime, DataSample<double>>> samplesByDate)
    {
        foreach (var sample in samplesByDate.OrderBy(s => s.Key))
        {
            if (sample.Value.IsNotMissing() && sample.Value.Value > 0)
            {
                return sample.Key;
            }
        }

        // Returns default(DateTime) when no positive sample exists; the caller then fails the
        // ContainsKey check and skips the date.
        return default;
    }

    /// <summary>
    /// Enregistre les échantillons state is Rain
    /// </summary>
    /// <param name="weatherSerie">Série temporelle de la dépendance</param>
    /// <param name="weatherSamples">Liste des échantillons à injecter</param>
    /// <param name="area">Objet Source CL pluvio.</param>
    /// <param name="rainSetting">Setting actif défini sur la CL pluvio.</param>
    private void SaveWeatherSamples(ScalarTimeSeries weatherSerie, List<DataSample<double>> weatherSamples, RainArea area, RainSetting rainSetting)
    {
        if (weatherSerie?.Source is null)
        {
            TraceSource.TraceWarning($@"Weather serie or its source is null for area " + area.GetFullName());
            return;
        }

        // Enregistrement des échantillons
        weatherSerie.Source.SaveDataSamples(weatherSamples, DateTimeHelper.UtcMaxValueInSeconds);

        // Si il y a des échantillons modifiés
        // Identification de la période de temps des échantillons et propagation du calcul de la dépendance 
        if (weatherSamples.Any())
        {
            // The recompute spans the earliest to the latest new sample.
            ComputeDependencies(weatherSerie, weatherSamples.Min(d => d.Time), weatherSamples.Max(d => d.Time), rainSetting.SettleTime);
        }
    }

    /// <summary>
    /// Propagation du calcul d'un changement de la dépendance sur la période de validité du calcul de la dépendance
    /// </summary>
    /// <param name="series">Serie météo dépendant de la CL pluvio</param>
    /// <param name="startTime">Borne de temps inférieure du changement</param>
    /// <param name="endTime">Borne de temps supérieure du changement</param>
    /// <param name="allowedOffset">Temps en avance autorisé</param>
    private void ComputeDependencies(ScalarTimeSeries series, DateTime startTime, DateTime endTime, TimeSpan allowedOffset)
    {
        // Propagation du calcul d'un changement sur la période de validité du calcul de la dépendance
        using var computeDispatcher = context.ComputeDispatcherFactory.Create("Rain events");

        // On s'assure que la date est pré-calculée au max à cette date
        if (computeDispatcher is ComputeDispatcher cd && allowedOffset > cd.RealTimeSecurityLimitOffset)
        {
            cd.RealTimeSecurityLimitOffset = allowedOffset;
        }

        computeDispatcher.AppendObservedCompute(startTime, endTime, series);
    }

    private List<RainEvent> GetRainEventsWithLastEventIfNoneFound(RainArea area, RainSetting rainSetting, DateTime startTime, DateTime endTime)
    {
        var query = new RainEventQuery(area.Id, startTime, endTime);

        var existingRainEvents = rainEventManager.Read(query)
                                .OrderBy(e => e.StartTime)
                                .ToList();

        // S'il n'est pas trouvé un évenement pluvio commençant avant la date de début
        if (existingRainEvents.Any(e => e.StartTime <= startTime) == false)
        {
            // Récupération du dernier événement terminé avant la date de début
            var queryBefore = new RainEventQuery(area.Id) { EndTime = startTime };

            var existingEventBefore = rainEventManager.Read(queryBefore)
                                                        .OrderByDescending(e => e.EndTime)
                                                        .FirstOrDefault();

            // Si un événement a été trouvé et qu'il est terminé depuis moins de DryPeriod
            // On le rajoute, pour permettre de relier la pluie s'il reste des ticks à prendre en compte
            if (existingEventBefore is not null
                && existingEventBefore.EndTime > startTime.Add(-rainSetting.Classification.RainDetection.DryPeriod))
            {
                existingRainEvents.Add(existingEventBefore);
            }
        }

        return existingRainEvents;
    }
}
