namespace LAIR.Core.Device;

/// <summary>
/// A feature that a LairDevice has (EQ, IR, boost independence...), found through HasFeature and GetFeature.
/// </summary>
public interface ILairFeature
{
}
