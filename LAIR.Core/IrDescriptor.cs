/*
 * Packs an IR reference (a GUID plus a gain) into nine 16-bit words and unpacks it again.
 */
using System;

namespace LAIR.Core
{
    public class IrDescriptor
    {
        const float GainScale = 256;
        const float GainOffset = 116;
        
        public static readonly int IdSize = 16;
        
        public string ID;
        public byte[] id_bytes = new byte[IdSize];
        public short gain_short;

        public static int GetSize()
		{
			// Eight words hold the 16-byte GUID and one holds the gain: (16 + 2) >> 1 = 9.
			return (IdSize + 2) >> 1;
		}

		public IrDescriptor(string id, float gain)
		{
            ID = id;
            gain_short = GainFloatToShort(gain);
            id_bytes = StringIdToByteArray(id);
		}

		public IrDescriptor(short[] data)
		{
            // The GUID is taken from the first eight shorts and the gain from the last element,
            // whatever the array length.
            Buffer.BlockCopy(data, 0, id_bytes, 0, IdSize);
            gain_short = data[data.Length - 1];
            
            ID = new Guid(id_bytes).ToString();
        }

        /// <summary>
        /// Gain 0 maps to 116 × 256 = 29696; the short range covers gains from −116 up to about
        /// 11.996 (32767/256 − 116).
        /// </summary>
        public static short GainFloatToShort(float value) => (short)((value + GainOffset) * GainScale);
        public static float GainShortToFloat(short value) => (value / GainScale) - GainOffset;

        public static byte[] StringIdToByteArray(string id) => Guid.Parse(id).ToByteArray();
    }
}
