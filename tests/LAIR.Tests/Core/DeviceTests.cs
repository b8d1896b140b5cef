/*
 * Drives the shared LairManager singleton through discovery, connection, reading back what each
 * feature sets, save and reset, restart, firmware update and the demo device. The connected device
 * and the stored settings carry over from one test to the next, and parallel runs are turned off
 * in TestSetup. Each test therefore waits until all five devices are listed again before it
 * starts. Handlers added to the singleton's events are never removed, so each test counts events
 * only through its own local variables.
 */
using LAIR.Core;
using LAIR.Core.Device;
using LAIR.Core.EQ;
using LAIR.Core.Updater;
using USB.Core;
using Xunit;
using static LAIR.Tests.TestSetup;

namespace LAIR.Tests.Core;

/// <summary>
/// The device jobs through LairManager.Instance, over the devices of stubs/devices.umockdev.
/// </summary>
public class DeviceTests
{
    private readonly LairManager _manager = LairManager.Instance;

    /// <summary>
    /// Finds the device's index by product ID and asserts the type of the connected device, so a
    /// wrong index fails here and not later.
    /// </summary>
    private ILairDevice Connect(LairDeviceType type)
    {
        WaitFor(() => _manager.AvailableDevices.Count == 5);
        _manager.ConnectToDeviceAtIndex(_manager.AvailableDevices.ToList().FindIndex(d => d.ProductID == (ushort)type));
        Assert.Equal(type, _manager.CurrentDevice!.GetDeviceType());
        return _manager.CurrentDevice;
    }

    [Fact]
    public void DiscoveryListsEveryDevice()
    {
        WaitFor(() => _manager.AvailableDevices.Count == 5);

        // Names and IDs pair up by position, for example "Loudpedal LTQ" with 20833 and "LFR" with
        // 20832.
        Assert.Equal(["Loudpedal LTQ", "DB-EAST PRE", "IronHeart Foundry 120H", "LFR", "Loudpedal IMM AKM"], _manager.AvailableDevices.Select(d => d.Product));
        Assert.Equal([20833, 20836, 20840, 20832, 20834], _manager.AvailableDevices.Select(d => (int)d.ProductID));

        // A monitor disposed while it waits stops, and a later one still finds the devices
        var disposed = new UsbMonitor(Common.USB_VENDOR_ID, [(ushort)LairDeviceType.LTQ]);
        disposed.StartMonitor();
        disposed.Dispose();
        var monitor = new UsbMonitor(Common.USB_VENDOR_ID, [(ushort)LairDeviceType.LTQ]);
        monitor.StartMonitor();
        WaitFor(() => monitor.GetValidDevices().Count == 1);
        monitor.Dispose();
    }

    [Fact]
    public void ConnectBuildsEachTypeWithItsFeatures()
    {
        var changes = new List<bool>();
        int oldFirmware = 0;
        _manager.OnConnectionChange += changes.Add;
        _manager.OnOldFirmwareConnected += () => oldFirmware++;

        var ltq = Connect(LairDeviceType.LTQ);
        // The LTQ reports version 1.5 and no AKM codec, has IR, EQ and boost independence but no
        // post EQ, and offers two IR slots.
        Assert.Equal((new Version(1, 5), false), (ltq.GetVersion(), ltq.IsCodecAKM()));
        Assert.True(ltq.HasFeature<IRFeature>() && ltq.HasFeature<EQFeature>() && ltq.HasFeature<BoostIndependenceFeature>());
        Assert.False(ltq.HasFeature<PostEQFeature>());
        Assert.Equal(2, ltq.GetFeature<IRFeature>().IrCount);

        var pre = Connect(LairDeviceType.DBEASTPRE);
        // The pre has post EQ instead of boost independence.
        Assert.True(pre.HasFeature<PostEQFeature>());
        Assert.False(pre.HasFeature<BoostIndependenceFeature>());

        var lfr = Connect(LairDeviceType.LFR);
        Assert.Equal((4, 4), (lfr.GetFeature<IRFeature>().IrCount, lfr.GetFeature<EQFeature>().GetNumberOfPositions()));
        // Three successful connects give three true connection changes.
        Assert.Equal(3, changes.Count(c => c));

        var imm = Connect(LairDeviceType.IMM);
        // The IMM raises the old-firmware event once, and the count of true changes stays at 3, so
        // this connect reports no true change.
        Assert.Equal((1, true, true), (oldFirmware, _manager.IsOldFirmwareConnected, imm.IsCodecAKM()));
        Assert.Equal(3, changes.Count(c => c));

        // An index equal to Count is out of range and leaves the IMM connected.
        _manager.ConnectToDeviceAtIndex(_manager.AvailableDevices.Count);
        Assert.Same(imm, _manager.CurrentDevice);
    }

    [Fact]
    public void DisconnectDropsTheDeviceAndFindsItAgain()
    {
        var changes = new List<bool>();
        int listChanges = 0;
        Connect(LairDeviceType.LTQ);
        _manager.OnConnectionChange += changes.Add;
        _manager.OnAvailableDevicesChanged += () => listChanges++;

        // Disconnecting raises only false connection changes and empties CurrentDevice; the device
        // list then drops and refills, giving at least two list changes.
        _manager.TryDeviceDisconnect();

        Assert.Equal((null, false), (_manager.CurrentDevice, _manager.IsConnected));
        Assert.DoesNotContain(true, changes);
        Assert.NotEmpty(changes);
        WaitFor(() => _manager.AvailableDevices.Count == 5);
        Assert.True(listChanges >= 2);

        // A connected device that vanishes from the list is dropped
        Connect(LairDeviceType.LTQ);
        // The list is replaced by one holding only the LFR entry, so the connected LTQ is no
        // longer in it and the manager drops it.
        _manager.AvailableDevicesChanged([["LAIR", "LFR", "20832"]]);
        Assert.Equal((null, false), (_manager.CurrentDevice, _manager.IsConnected));

        // Connecting and disconnecting again lets discovery restore all five devices for the tests
        // that follow.
        _manager.ConnectToDeviceAtIndex(0);
        _manager.TryDeviceDisconnect();
        WaitFor(() => _manager.AvailableDevices.Count == 5);
    }

    [Fact]
    public void EqInfoAndBandsAreSetAndReadBack()
    {
        var eq = Connect(LairDeviceType.LTQ).GetFeature<EQFeature>();
        var band = new EqBand { Enabled = true, Type = EqType.LowShelf, Gain = 3.5f, Frequency = 120, Q = 0.7f };

        // Values are set and read back through the device, not through any cache in the test.
        eq.SetEqInfo(1, new EqInfo { IsEnabled = true, IsLinked = true });
        eq.SetEqBand(1, 7, band);

        var info = eq.GetEqInfo(1);
        var read = eq.GetEqBand(1, 7);
        Assert.Equal((true, true), (info.IsEnabled, info.IsLinked));
        Assert.Equal((true, EqType.LowShelf, 3.5f, 120f, 0.7f), (read.Enabled, read.Type, read.Gain, read.Frequency, read.Q));
        // The EQ info at 0 was never set and reads as disabled.
        Assert.False(eq.GetEqInfo(0).IsEnabled);
        // Out-of-range arguments give null rather than throwing.
        Assert.Null(eq.GetEqInfo(2));
        Assert.Null(eq.GetEqBand(0, 8));
    }

    [Fact]
    public void IrDescriptorDataAndGain()
    {
        var ir = Connect(LairDeviceType.LTQ).GetFeature<IRFeature>();
        string id = Guid.NewGuid().ToString();

        Assert.Equal(["IR 1", "IR 2"], ir.DeviceIRs.Select(d => d.FlashRange.Description));
        // The descriptor is written with gain -3.5, and the later SetGainAtPosition replaces only
        // the gain, so the ID stays.
        ir.SetIrInfoAtPosition(1, new IrDescriptor(id, -3.5f));
        ir.SetGainAtPosition(1, 2.25f);
        // 972 * 3 = 2916 bytes, which shows up in the log as "Bytes Programmed 2916".
        ir.SetIRDataAtPosition(1, new byte[972 * 3]);

        var read = ir.GetIrInfoAtPosition(1);
        Assert.Equal((id, 2.25f), (read.ID, IrDescriptor.GainShortToFloat(read.gain_short)));
        Assert.Equal(2.25f, ir.GetGainAtPosition(1));
        Assert.Contains(Messages.ToList(), m => m.Contains("Bytes Programmed 2916"));
        // Slot 2 is past the LTQ's two slots, so it gives null and a NaN gain.
        Assert.Null(ir.GetIrInfoAtPosition(2));
        Assert.True(float.IsNaN(ir.GetGainAtPosition(2)));

        // An empty slot takes no gain
        ir.SetGainAtPosition(0, 1f);
        Assert.True(float.IsNaN(ir.GetGainAtPosition(0)));
    }

    [Fact]
    public void BoostIndependencePostEqAndFoundryType()
    {
        var boost = Connect(LairDeviceType.LTQ).GetFeature<BoostIndependenceFeature>();
        boost.SetBoostIndependence(true);
        Assert.True(boost.GetBoostIndependence());
        boost.SetBoostIndependence(false);
        Assert.False(boost.GetBoostIndependence());

        var postEq = Connect(LairDeviceType.DBEASTPRE).GetFeature<PostEQFeature>();
        postEq.SetPostEQ(true);
        Assert.True(postEq.GetPostEQ());

        Assert.Equal(IronHeartFoundryType.IRF120H, Connect(LairDeviceType.IRF).GetIrfType());
        // A device that is not an IronHeart Foundry gives UNKNOWN.
        Assert.Equal(IronHeartFoundryType.UNKNOWN, Connect(LairDeviceType.LTQ).GetIrfType());
    }

    [Fact]
    public void SaveResetAndRestart()
    {
        int factoryResets = 0;
        _manager.OnFactoryReset += () => factoryResets++;
        var device = Connect(LairDeviceType.LTQ);
        device.GetFeature<BoostIndependenceFeature>().SetBoostIndependence(true);
        // Only true is saved; the false set afterwards is lost at the restart.
        device.SaveSettings();
        device.GetFeature<BoostIndependenceFeature>().SetBoostIndependence(false);

        device.SendRestart();

        // A restart disconnects, and the reconnect reads the saved true.
        Assert.False(_manager.IsConnected);
        device = Connect(LairDeviceType.LTQ);
        Assert.True(device.GetFeature<BoostIndependenceFeature>().GetBoostIndependence());

        device.ResetSettings();
        // ResetSettings brings back false, and DeviceSettingsReset raises OnFactoryReset exactly
        // once.
        _manager.DeviceSettingsReset();
        Assert.False(device.GetFeature<BoostIndependenceFeature>().GetBoostIndependence());
        Assert.Equal(1, factoryResets);
    }

    [Fact]
    public void FirmwareUpdateRebootsAndReconnects()
    {
        Connect(LairDeviceType.LTQ);
        string firmware = Path.GetTempFileName();
        // A 5000-byte file of zeros serves as the firmware image.
        File.WriteAllBytes(firmware, new byte[5000]);
        var states = new List<UpdateState>();

        new UsbFirmwareUpdater(_manager).BeginUpdate(firmware, p => { lock (states) states.Add(p.State); });

        WaitFor(() => states.Contains(UpdateState.UpdateComplete) || states.Contains(UpdateState.UpdateFailed), 60);
        // Distinct keeps the order of first appearance, so this checks the sequence in which the
        // states first occurred.
        Assert.Equal([UpdateState.NotStarted, UpdateState.FirmwareSetup, UpdateState.BackingUp, UpdateState.UpdateStart, UpdateState.Updating,
            UpdateState.AutoReboot, UpdateState.RebootComplete, UpdateState.UpdateComplete], states.Distinct());
        // After the automatic reboot the updater is connected to the LTQ again.
        Assert.True(_manager.IsConnected);
        Assert.Equal(LairDeviceType.LTQ, _manager.CurrentDevice!.GetDeviceType());

        states.Clear();
        new UsbFirmwareUpdater(_manager).BeginUpdate("/no/such/firmware.bin", p => { lock (states) states.Add(p.State); });
        WaitFor(() => states.Contains(UpdateState.UpdateFailed));
        // A missing file fails before any Updating state is reported.
        Assert.DoesNotContain(UpdateState.Updating, states);

        // With no device the update fails instead of waiting for a transfer
        _manager.TryDeviceDisconnect();
        states.Clear();
        new UsbFirmwareUpdater(_manager).BeginUpdate(firmware, p => { lock (states) states.Add(p.State); });
        WaitFor(() => states.Contains(UpdateState.UpdateFailed));
    }

    [Fact]
    public void DemoDeviceConnectsAndKeepsWhatIsSet()
    {
        var changes = new List<bool>();
        _manager.OnConnectionChange += changes.Add;

        _manager.ConnectDemoDevice();

        var demo = _manager.CurrentDevice!;
        // The last connection change for the demo device is true.
        Assert.Equal((LairDeviceType.TEST, true, true), (demo.GetDeviceType(), _manager.IsConnected, changes.Last()));
        var band = new EqBand { Enabled = true, Type = EqType.Notch, Gain = 0, Frequency = 440, Q = 4 };
        demo.GetFeature<EQFeature>().SetEqBand(1, 5, band);
        string id = Guid.NewGuid().ToString();
        demo.GetFeature<IRFeature>().SetIrInfoAtPosition(0, new IrDescriptor(id, 1.5f));

        // The band and the descriptor read back because the demo's communication stores whatever
        // is set.
        var read = demo.GetFeature<EQFeature>().GetEqBand(1, 5);
        Assert.Equal((EqType.Notch, 440f, 4f), (read.Type, read.Frequency, read.Q));
        Assert.Equal(id, demo.GetFeature<IRFeature>().GetIrInfoAtPosition(0).ID);
    }
}
