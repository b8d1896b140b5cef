/*
 * Checks EqBand: the magnitude of its biquad coefficients at a probe frequency for each filter
 * type, and the round trip through the short data format, including reset. Every band in the
 * theory uses Gain 6 and Q 1.414.
 */
using LAIR.Core.EQ;
using Xunit;

namespace LAIR.Tests.Core;

public class EqTests
{
    [Theory]
    [InlineData(EqType.Flat, 1000, 5000, 1.0)]
    [InlineData(EqType.Peak, 1000, 1000, 1.995)]
    [InlineData(EqType.Peak, 1000, 20, 1.0)]
    [InlineData(EqType.LowShelf, 200, 20, 1.995)]
    [InlineData(EqType.LowShelf, 200, 10000, 1.0)]
    [InlineData(EqType.HighShelf, 2000, 20000, 1.995)]
    [InlineData(EqType.HighShelf, 2000, 50, 1.0)]
    [InlineData(EqType.HighPass, 1000, 1000, 0.707)]
    [InlineData(EqType.HighPass, 1000, 20, 0.0)]
    [InlineData(EqType.LowPass, 1000, 1000, 0.707)]
    [InlineData(EqType.LowPass, 1000, 20000, 0.0)]
    [InlineData(EqType.BandPass, 1000, 1000, 1.0)]
    [InlineData(EqType.BandPass, 1000, 20, 0.0)]
    [InlineData(EqType.Notch, 1000, 1000, 0.0)]
    [InlineData(EqType.Notch, 1000, 20, 1.0)]
    [InlineData(EqType.AllPass, 1000, 300, 1.0)]
    public void BiquadMagnitudeFollowsTheFilterType(EqType type, float frequency, float probe, double expected)
    {
        // A gain of 6 dB is a linear factor of 10^(6/20) ≈ 1.995, the value expected where a peak
        // or shelf acts in full; far away from the band the factor is 1.0.
        var band = new EqBand { Type = type, Frequency = frequency, Gain = 6, Q = 1.414f };

        double magnitude = EqBand.GetCoefficientsFromBand(band).GetMagnitudeForFrequency(probe);

        // 0.02 is the allowed absolute difference; pass and notch types expect 0.707 at the corner
        // and 0 deep in the stop band.
        Assert.Equal(expected, magnitude, 0.02);
    }

    [Fact]
    public void EqBandDataRoundTripsAndResets()
    {
        var band = new EqBand { Enabled = true, Type = EqType.HighShelf, Gain = -4.5f, Frequency = 3150.5f, Q = 0.9f };

        var parsed = EqBand.ParseFromData(EqBand.ParseToData(band));

        Assert.Equal((true, EqType.HighShelf, -4.5f, 3150.5f, 0.9f), (parsed.Enabled, parsed.Type, parsed.Gain, parsed.Frequency, parsed.Q));
        // Seven zero shorts parse to null, not to a band.
        Assert.Null(EqBand.ParseFromData(new short[7]));

        band.Type = EqType.Flat;
        var flat = EqBand.ParseFromData(EqBand.ParseToData(band));
        // A Flat band comes back as a disabled Peak.
        Assert.Equal((false, EqType.Peak), (flat.Enabled, flat.Type));

        EqBand.ResetEqBand(band);
        // Reset gives disabled Peak, gain 0, 20 Hz and Q 1.414.
        Assert.Equal((false, EqType.Peak, 0f, 20f, 1.414f), (band.Enabled, band.Type, band.Gain, band.Frequency, band.Q));
    }
}
