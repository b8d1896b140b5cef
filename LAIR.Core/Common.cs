/*
 * Shared device constants and float conversions for two device word formats: signed fixed point
 * with 21 fractional bits, and IEEE single floats split into two 16-bit halves.
 */
using System;

namespace LAIR.Core
{
    public static class Common
    {
        public const int SAMPLE_RATE = 48000;
        public const int IR_MAXSAMPLES = 972;
        public const int IR_BITDEPTH = 24;
        public const int FP_FRATIONAL_BITS = 21;
        public const int FP_INTEGER_BITS = 2;
        public const int EQ_MAXBANDS = 8;
        public const int USB_VENDOR_ID = 9349;

        public static int ConvertFloatToFixedPointDword(float value)
        {
            // Scales by 2^21 and rounds, so 1.0 becomes 2097152 and 0.5 becomes 1048576.
            return (int)Math.Round(value * (1 << FP_FRATIONAL_BITS));
        }
        
        public static float ConvertFixedPointToFloat(int value)
        {
            return value / (float)(1 << FP_FRATIONAL_BITS);
        }
        
        public static float ConvertDwordFloatToFloat(short msb, short lsb)
        {
            // The bytes are laid out low word first and lowest byte first, which BitConverter
            // reads back as the float on a little-endian host.
            byte[] bytes = new byte[] { (byte)(lsb & 0xFF), (byte)(lsb >> 8), (byte)(msb & 0xFF), (byte)(msb >> 8) };
            return BitConverter.ToSingle(bytes, 0);
        }

        public static short[] ConvertFloatToDwordFloat(float input)
        {
            short[] f = new short[2];
            byte[] d = BitConverter.GetBytes(input);

            // Element 0 gets the high word and element 1 the low word, matching the msb, lsb order
            // of ConvertDwordFloatToFloat.
            f[0] = (short)(d[2] + (d[3] << 8));
            f[1] = (short)(d[0] + (d[1] << 8));

            return f;
        }
    }
}
