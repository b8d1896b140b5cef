/*
 * Builds second-order IIR coefficients for one EqBand and evaluates the filter's magnitude
 * response. The constructor picks a design routine by band type, and each routine writes all six
 * fields of Coeffs with a0 equal to 1, so the other five are already normalised.
 * GetMagnitudeForFrequency relies on that a0 of 1 to give the linear gain at a frequency. ToArray
 * hands the coefficients out numerator first. Frequencies are in Hz against the 48 kHz sample
 * rate.
 */
using System;

namespace LAIR.Core.EQ
{
    public struct BiQuadCoefficiants
    {
        public double a0, a1, a2, b0, b1, b2;

        public override string ToString()
        {
            return $"a0={a0}, a1={a1}, a2={a2}, b0={b0}, b1={b1}, b2={b2}";
        }

        /// <summary>
        /// Puts the numerator first (b0, b1, b2, a0, a1, a2), which is a different order from
        /// ToString.
        /// </summary>
        public double[] ToArray()
        {
            return [b0, b1, b2, a0, a1, a2];
        }
    }
    
    public class Biquad
    {
        /// <summary>
        /// About 0.7071, so q = 1 / INVERSE_ROOTTWO below is √2, the 1/Q of a Butterworth section
        /// with Q = 0.7071.
        /// </summary>
        public static float INVERSE_ROOTTWO = 1 / MathF.Sqrt(2);
        public static int SAMPLE_RATE = Common.SAMPLE_RATE;
        public static int BIQUAD_ORDER = 2;
        public BiQuadCoefficiants Coeffs;

        public Biquad(EqBand band)
        {
            // A Type with no case leaves Coeffs at the struct default of all zeros, for which
            // GetMagnitudeForFrequency returns 0.
            switch (band.Type)
            {
                case EqType.Flat:
                    MakeFlat();
                    break;
                case EqType.Peak:
                    MakePeak(band.Frequency, band.Q, band.Gain);
                    break;
                case EqType.HighShelf:
                    MakeHighShelf(band.Frequency, band.Q, band.Gain);
                    break;
                case EqType.LowShelf:
                    MakeLowShelf(band.Frequency, band.Q, band.Gain);
                    break;
                case EqType.HighPass:
                    MakeHighPass(band.Frequency);
                    break;
                case EqType.LowPass:
                    MakeLowPass(band.Frequency);
                    break;
                case EqType.BandPass:
                    MakeBandPass(band.Frequency, band.Q);
                    break;
                case EqType.Notch:
                    MakeNotch(band.Frequency, band.Q);
                    break;
                case EqType.AllPass:
                    MakeAllPass(band.Frequency);
                    break;
            }
        }

        private void MakeFlat()
        {
            Coeffs.b0 = 1;
            Coeffs.b1 = 0;
            Coeffs.b2 = 0;
            Coeffs.a0 = 1;
            Coeffs.a1 = 0;
            Coeffs.a2 = 0;
        }

        private void MakeAllPass(float frequency)
        {
            double wd = 1 / Math.Tan(Math.PI * frequency / SAMPLE_RATE);
            double wd_sq = Math.Pow(wd, 2);
            float q = 1 / INVERSE_ROOTTWO;

            // wd has an inverse in the eqn and the normalising factor
            double wd_n_den = 1 / (1 + q * wd + wd_sq);

            double b0 = wd_n_den * (1 - wd * q + wd_sq);
            double b1 = wd_n_den * (2 * (1 - wd_sq));
            double b2 = 1;
            double a0 = 1;
            double a1 = wd_n_den * (2 * (1 - wd_sq));
            double a2 = b0;

            Coeffs.b0 = b0;
            Coeffs.b1 = b1;
            Coeffs.b2 = b2;
            Coeffs.a0 = a0;
            Coeffs.a1 = a1;
            Coeffs.a2 = a2;
        }

        private void MakeLowPass(float frequency)
        {
            // wd is cot(π·f/fs), the prewarped bilinear-transform term, and it is finite and
            // positive only for f strictly between 0 and fs/2.
            double wd = 1 / Math.Tan(Math.PI * frequency / SAMPLE_RATE);
            double wd_sq = Math.Pow(wd, 2);
            // Fixed at √2 (1/Q for Q = 0.7071), so the band's own Q does not affect the low pass.
            float q = 1 / INVERSE_ROOTTWO;

            // wd has an inverse in the eqn and the normalising factor
            double wd_n_den = 1 / (1 + q * wd + wd_sq);

            // Example at 12 kHz: tan(π/4) = 1, so wd = 1 and wd_n_den = 1/3.414 = 0.2929, giving b
            // = 0.2929, 0.5858, 0.2929 with a1 = 0 and a2 = 0.1716; the DC gain
            // (b0+b1+b2)/(1+a1+a2) = 1.1716/1.1716 = 1.
            double b0 = wd_n_den;
            double b1 = wd_n_den * 2;
            double b2 = wd_n_den;
            double a0 = 1;
            double a1 = wd_n_den * (2 * (1 - wd_sq));
            double a2 = wd_n_den * (1 - q * wd + wd_sq);

            Coeffs.b0 = b0;
            Coeffs.b1 = b1;
            Coeffs.b2 = b2;
            Coeffs.a0 = a0;
            Coeffs.a1 = a1;
            Coeffs.a2 = a2;
        }

        private void MakeHighPass(float frequency)
        {
            // wd is tan rather than its reciprocal here, and b1 is negative, so the zeros sit at
            // DC instead of Nyquist.
            double wd = Math.Tan(Math.PI * frequency / SAMPLE_RATE);
            double wd_sq = Math.Pow(wd, 2);
            float q = 1 / INVERSE_ROOTTWO;

            double wd_n_den = 1 / (1 + q * wd + wd_sq);

            // At 12 kHz this gives the low-pass example with b1 negated, so the Nyquist gain
            // (b0−b1+b2)/(1−a1+a2) = 1.1716/1.1716 = 1.
            double b0 = wd_n_den;
            double b1 = wd_n_den * -2;
            double b2 = wd_n_den;
            double a0 = 1;
            double a1 = wd_n_den * (2 * (wd_sq - 1));
            double a2 = wd_n_den * (1 - q * wd + wd_sq);

            Coeffs.b0 = b0;
            Coeffs.b1 = b1;
            Coeffs.b2 = b2;
            Coeffs.a0 = a0;
            Coeffs.a1 = a1;
            Coeffs.a2 = a2;
        }

        private void MakeBandPass(float frequency, float q)
        {
            double wd = 1 / Math.Tan(Math.PI * frequency / SAMPLE_RATE);
            double wd_sq = Math.Pow(wd, 2);
            float qinv = 1 / q;

            // wd has an inverse in the eqn and the normalising factor
            double wd_n_den = 1 / (1 + qinv * wd + wd_sq);

            // With b1 = 0 and b2 = −b0, the zeros sit at DC and Nyquist, and the band's Q sets the
            // width through qinv.
            double b0 = wd_n_den * wd * qinv;
            double b1 = 0;
            double b2 = (-wd_n_den) * wd * qinv;
            double a0 = 1;
            double a1 = wd_n_den * (2 * (1 - wd_sq));
            double a2 = wd_n_den * (1 - qinv * wd + wd_sq);

            Coeffs.b0 = b0;
            Coeffs.b1 = b1;
            Coeffs.b2 = b2;
            Coeffs.a0 = a0;
            Coeffs.a1 = a1;
            Coeffs.a2 = a2;
        }

        private void MakeNotch(float frequency, float q)
        {
            double wd = 1 / Math.Tan(Math.PI * frequency / SAMPLE_RATE);
            double wd_sq = Math.Pow(wd, 2);
            float qinv = 1 / q;

            // wd has an inverse in the eqn and the normalising factor
            double wd_n_den = 1 / (1 + qinv * wd + wd_sq);

            // b0 = b2 and a1 = b1 put the zeros on the unit circle at the band frequency, and the
            // DC and Nyquist gains each work out to exactly 1.
            double wd_n_sqdif = wd_n_den * (1 + wd_sq);
            double b0 = wd_n_sqdif;
            double b1 = 2 * wd_n_den * (1 - wd_sq);
            double b2 = wd_n_sqdif;
            double a0 = 1;
            double a1 = b1;
            double a2 = wd_n_den * (1 - qinv * wd + wd_sq);

            Coeffs.b0 = b0;
            Coeffs.b1 = b1;
            Coeffs.b2 = b2;
            Coeffs.a0 = a0;
            Coeffs.a1 = a1;
            Coeffs.a2 = a2;
        }

        private void MakeLowShelf(float frequency, float q, float gain)
        {
            // The q argument is overwritten with 0.707 in both shelves, so the band's Q has no
            // effect.
            q = 0.707f;
            
            // A is the square root of the linear gain; for example, 6 dB gives 10^0.15 ≈ 1.413.
            double A = Math.Pow(10, gain / 40);
            double Ain = A - 1;
            double Aplus = A + 1;
            double omega = 2 * Math.PI * frequency / SAMPLE_RATE;
            double cos = Math.Cos(omega);
            // q here is S value from web audio spec
            double alpha = Math.Sin(omega) * Math.Sqrt(A) / q;
            double AinCos = Ain * cos;

            // With 0 dB, A = 1, Ain = 0 and Aplus = 2, so b0 = a0 = 2 + alpha, b1 = a1 = −4·cos
            // and b2 = a2 = 2 − alpha, and the shelf is flat.
            double b0 = A * (Aplus - AinCos + alpha);
            double b1 = A * 2 * (Ain - Aplus * cos);
            double b2 = A * (Aplus - AinCos - alpha);
            double a0 = Aplus + AinCos + alpha;
            double a1 = -2 * (Ain + Aplus * cos);
            double a2 = Aplus + AinCos - alpha;

            // Every term is divided by a0 so that Coeffs.a0 can be stored as 1.
            Coeffs.b0 = b0 / a0;
            Coeffs.b1 = b1 / a0;
            Coeffs.b2 = b2 / a0;
            Coeffs.a0 = 1f;
            Coeffs.a1 = a1 / a0;
            Coeffs.a2 = a2 / a0;
        }

        private void MakeHighShelf(float frequency, float q, float gain)
        {
            q = 0.707f;

            double A = Math.Pow(10, gain / 40);
            double Ain = A - 1;
            double Aplus = A + 1;
            double omega = 2 * Math.PI * frequency / SAMPLE_RATE;
            double cos = Math.Cos(omega);
            // q here is S value from web audio spec
            double alpha = Math.Sin(omega) * Math.Sqrt(A) / q;
            double AinCos = Ain * cos;

            // Here the signs are swapped from the low shelf, so the DC gain works out to 1 and the
            // Nyquist gain to A², the full dB gain.
            double b0 = A * (Aplus + AinCos + alpha);
            double b1 = A * -2 * (Ain + Aplus * cos);
            double b2 = A * (Aplus + AinCos - alpha);
            double a0 = Aplus - AinCos + alpha;
            double a1 = 2 * (Ain - Aplus * cos);
            double a2 = Aplus - AinCos - alpha;

            Coeffs.b0 = b0 / a0;
            Coeffs.b1 = b1 / a0;
            Coeffs.b2 = b2 / a0;
            Coeffs.a0 = 1f;
            Coeffs.a1 = a1 / a0;
            Coeffs.a2 = a2 / a0;
        }

        /*
        Biquad RBJ Peaking (Bell) Eq - There's actually lots of slightly different eqns for this around

        A = 10^(dB_gain / 40)        (for peaking and shelving EQ filters only)
        omega = 2 * pi * f0 / Fs
        alpha = sin(omega) / (2 * Q)
        */
        private void MakePeak(float frequency, float q, float gain)
        {
            // alpha is multiplied by A in the numerator and divided by A in the denominator,
            // giving A² at the centre frequency; at 0 dB the numerator and denominator are
            // identical.
            double peakGain = Math.Pow(10, gain / 40f);
            double w0 = 2 * Math.PI * frequency / SAMPLE_RATE;
            double sinw0 = Math.Sin(w0);
            double cosw0 = -2 * Math.Cos(w0); // not sure where the -ve came from here, but it fixed the issue

            double alphaGain = sinw0 / (2 * q) * peakGain;
            double alphaDiv = sinw0 / (2 * q) / peakGain;

            double b0 = 1 + alphaGain;
            double b1 = cosw0;
            double b2 = 1 - alphaGain;
            double a0 = 1 + alphaDiv;
            double a1 = cosw0;
            double a2 = 1 - alphaDiv;

            Coeffs.b0 = b0 / a0;
            Coeffs.b1 = b1 / a0;
            Coeffs.b2 = b2 / a0;
            Coeffs.a0 = 1f;
            Coeffs.a1 = a1 / a0;
            Coeffs.a2 = a2 / a0;
        }

        /// <summary>
        /// Returns the magnitude response of the filter at the given frequency
        /// </summary>
        public double GetMagnitudeForFrequency(float frequency)
        {
            // wdiv is sin²(π·f/fs), which is 0 at DC and 1 at Nyquist.
            double wdiv = Math.Pow(Math.Sin(Math.PI * frequency * 2 / (2 * SAMPLE_RATE)), 2);

            // w1 and w2 are the squared numerator and denominator magnitudes written as
            // polynomials in wdiv. w2 uses 1 in place of a0, so only coefficients normalised to a0
            // = 1 give correct results. At DC the ratio reduces to (b0+b1+b2)²/(1+a1+a2)².
            double w1 = Math.Pow(Coeffs.b0 + Coeffs.b1 + Coeffs.b2, 2) -
                        4 * (Coeffs.b0 * Coeffs.b1 + 4 * Coeffs.b0 * Coeffs.b2 + Coeffs.b1 * Coeffs.b2) * wdiv +
                        16 * Coeffs.b0 * Coeffs.b2 * wdiv * wdiv;

            double w2 = Math.Pow(1 + Coeffs.a1 + Coeffs.a2, 2) -
                        4 * (Coeffs.a1 + 4 * Coeffs.a2 + Coeffs.a1 * Coeffs.a2) * wdiv + 16 * Coeffs.a2 * wdiv * wdiv;

            double neg = w1 / w2;

            // Both terms are squared magnitudes, so a negative ratio can only come from rounding;
            // clamping it keeps Math.Sqrt from returning NaN.
            if (neg < 0) neg = 0;
            return Math.Sqrt(neg);
        }
    }
}
