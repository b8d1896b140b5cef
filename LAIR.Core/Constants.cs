/*
 * Shared compile-time limits for sample rate, impulse response size, fixed-point format and EQ
 * bands.
 */
namespace LAIR.Core;

public static class Constants {
	public const int SAMPLE_RATE = 48000;
	public const int IR_MAXSAMPLES = 972;
	public const int IR_BITDEPTH = 24;
	public const int FP_FRATIONAL_BITS = 21;
	public const int FP_INTEGER_BITS = 2;
	public const int EQ_MAXBANDS = 8;
}
