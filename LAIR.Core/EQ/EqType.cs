/*
 * Filter type codes, written and read by EqBand as one word.
 */
namespace LAIR.Core.EQ;

public enum EqType
{
    Flat = 0,
    Peak = 1,
    HighShelf = 2,
    LowShelf = 3,
    HighPass = 4,
    LowPass = 5,
    BandPass = 6,
    Notch = 7,
    AllPass = 8
}
