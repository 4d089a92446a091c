/*
 * Checks that a hydrology output whose KFactor is 0 gets a K factor derived from its geometry by
 * HydrologyComputeItem, and that each resource class resolves its strings.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Hydrology.Hydrologic;
using FendaVia.Influx.Hydrology.Menu;
using Xunit;

namespace FendaVia.Influx.Hydrology.Tests;

public class BuildTests
{
    [Theory]
    [InlineData(4.0, 0.8)]
    [InlineData(100.0, 0.7)]
    [InlineData(300.0, 1.0)]
    public void KFactorOfZeroIsDerivedFromTheOutputWithTheSurfaceRule(double surface, double scale)
    {
        // KFactor 0 is the case under test. The other factors are fixed, so only the surface and
        // its expected scale vary from row to row.
        var output = new HydrologyModelOutput { Surface = surface, ImperviousFactor = 0.5, SlopeFactor = 0.02, LengthFactor = 1.5, KFactor = 0 };

        var item = new HydrologyComputeItem(output, Array.Empty<DataSample<double>>());

        // The expected value uses 2.0 for the output's slope factor of 0.02, so the rule works on
        // the slope times 100. Each InlineData row pairs a surface with the scale factor the test
        // expects the surface rule to apply to it.
        var expected = 0.3175 * Math.Pow(surface, -0.0076) * Math.Pow(0.5, -0.512) * Math.Pow(2.0, -0.401) * Math.Pow(1.5, 0.608) * scale;
        // Compared to 10 decimal places, so the derived value has to follow this exact power law.
        Assert.Equal(expected, item.KFactor, 10);
    }

    [Fact]
    public void EachResourceClassResolvesItsStrings()
    {
        Assert.Equal("Accuracy", HydrologyResources.Accuracy);
        Assert.Equal("Forecast source", HydrologyResources.ForecastSource);
        Assert.NotNull(HydroMeteoResourcesUI.NoData);
        Assert.Equal("Rain events", MenuResources.RAINEVENTS);
    }
}
