/*
 * Per-position EQ state: enabled and linked flags, a band list and a GUID ID.
 */
using System;
using System.Collections.Generic;

namespace LAIR.Core.EQ;

public class EqInfo
{
    public string ID;
    public bool IsEnabled;

    public bool IsLinked;

    public List<EqBand> Bands = [];

    public EqInfo()
    {
        ID = Guid.NewGuid().ToString();
    }
}
