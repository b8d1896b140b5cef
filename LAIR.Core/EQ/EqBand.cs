/*
 * Models one EQ band and converts it to and from the device's eight-word layout. The layout is the
 * enabled flag, the type code, then gain, frequency and Q, each split across two words by Common's
 * float helpers. A new band is a disabled peak at frequency 20 with Q 1.414, zero gain and a fresh
 * GUID ID.
 */
using System;

using LAIR.Helpers;

namespace LAIR.Core.EQ;

public class EqBand
{
    public string ID;
    public bool Enabled;
    public float Gain;
    public EqType Type = EqType.Peak;
    public float Frequency = 20.0f;
    public float Q = 1.414f;

    public EqBand()
    {
        ID = Guid.NewGuid().ToString();
    }

    public static EqBand ParseFromData(short[] dataArray)
    {
        // Any other length returns null, which EQFeature passes on as a failed read.
        int numWords = 8;

        if (dataArray.Length != numWords)
        {
            return null;
        }

        EqBand band = new()
        {
            Enabled = dataArray[0] != 0,
            Type = (EqType)dataArray[1]
        };

        // A Flat code is read back as a disabled Peak, so Flat never appears in a parsed band.
        if (band.Type == EqType.Flat)
        {
            band.Type = EqType.Peak;
            band.Enabled = false;
        }

        band.Gain = Common.ConvertDwordFloatToFloat(dataArray[2], dataArray[3]);
        band.Frequency = Common.ConvertDwordFloatToFloat(dataArray[4], dataArray[5]);
        band.Q = Common.ConvertDwordFloatToFloat(dataArray[6], dataArray[7]);

        return band;
    }

    public static short[] ParseToData(EqBand band)
    {
        short[] data = new short[8];

        data[0] = (short)(band.Enabled ? 1 : 0);
        data[1] = (short)band.Type;

        short[] temp = Common.ConvertFloatToDwordFloat(band.Gain);
        data[2] = temp[0];
        data[3] = temp[1];

        temp = Common.ConvertFloatToDwordFloat(band.Frequency);
        data[4] = temp[0];
        data[5] = temp[1];

        temp = Common.ConvertFloatToDwordFloat(band.Q);
        data[6] = temp[0];
        data[7] = temp[1];

        return data;
    }

    /// <summary>
    /// Restores the same values as the field defaults but keeps the existing ID.
    /// </summary>
    public static void ResetEqBand(EqBand band)
    {
        band.Enabled = false;
        band.Type = EqType.Peak;
        band.Gain = 0.0f;
        band.Frequency = 20.0f;
        band.Q = 1.414f;
    }

    public static Biquad GetCoefficientsFromBand(EqBand band)
    {
        return new Biquad(band);
    }
}
