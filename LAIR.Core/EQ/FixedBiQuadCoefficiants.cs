/*
 * Five integer biquad coefficients, a1–a2 and b0–b2, held as plain fields.
 */
namespace LAIR.Core.EQ;

public struct FixedBiQuadCoefficiants
{
    public int a2;
    public int a1;
    public int b2;
    public int b1;
    public int b0;
}
