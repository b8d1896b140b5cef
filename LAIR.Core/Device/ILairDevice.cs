/*
 * Contract for a connected device: saving and resetting settings, type-based feature lookup,
 * identity and version queries, firmware update and restart control.
 */
using System;

namespace LAIR.Core.Device;

public interface ILairDevice
{
    void SaveSettings();
    void AddFeature(ILairFeature feature);
    bool HasFeature<T>() where T : ILairFeature;
    T GetFeature<T>() where T : ILairFeature;
    LairDeviceType GetDeviceType();
    Version GetVersion();
    bool IsCodecAKM();
    IronHeartFoundryType GetIrfType();
    void StartFirmwareUpdate(string filePath, Action<LairUpdateProgressInfo> progressUpdate);
    void StopFirmwareUpdate();
    void SendRestart();
    void Disconnect();
    void ResetSettings();
}
