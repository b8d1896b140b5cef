/*
 * Runs the app as a console host. It sets up logging, loads the config and the IR files, and hooks
 * device events so that the first device found is connected and described. It then starts the
 * firmware, IR and software update checks, each of which logs its outcome through a callback. Main
 * blocks until Ctrl+C and flushes the log before it exits.
 */
using LAIR.Config;
using LAIR.Core;
using LAIR.Core.Device;
using LAIR.Updater;
using Serilog;

namespace LAIR;

public static class Program
{
    public static void Main()
    {
        // The logger is set first so that the version line and every later call are written to the
        // console.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
        Log.Information("[LAIR] Starting LAIR {Version}", SoftwareManager.GetCurrentVersion());

        ConfigManager.Initialise();
        IRFileManager.LoadIRFiles();
        Log.Information("[LAIR] {User} user IRs and {Factory} factory IRs loaded", IRFileManager.UserIRs.Count, IRFileManager.FactoryIRs.Count);

        LairManager lair = LairManager.Instance;
        // When the device list changes and nothing is connected, the device at index 0 is chosen.
        lair.OnAvailableDevicesChanged += () =>
        {
            Log.Information("[LAIR] Devices found: {Devices}", lair.AvailableDevices.Select(d => d.Product));
            if (!lair.IsConnected) lair.ConnectToDeviceAtIndex(0);
        };
        lair.OnConnectionChange += connected =>
        {
            // A connect event is logged only while a current device is set.
            if (connected && lair.CurrentDevice != null) LogDevice("Connected", lair.CurrentDevice);
        };
        lair.OnOldFirmwareConnected += () => LogDevice("Connected with old firmware", lair.CurrentDevice!);

        // The callback turns a true result into "done" and a false one into "failed", then asks
        // the manager whether an update is available.
        FirmwareManager.CheckForUpdates(result => Log.Information("[LAIR] Firmware check {Result}: update available {Available}",
            result ? "done" : "failed", FirmwareManager.IsRemoteUpdateAvailable()));
        IROnlineManager.CheckForUpdates(result => Log.Information("[LAIR] IR check {Result}: update available {Available}",
            result ? "done" : "failed", IROnlineManager.IsRemoteUpdateAvailable()));
        SoftwareManager.CheckForUpdates(result => Log.Information("[LAIR] Software check {Result}: latest {Latest}, update available {Available}",
            result ? "done" : "failed", SoftwareManager.LatestAvailableVersion, SoftwareManager.IsRemoteUpdateAvailable()));

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default action keeps the process alive, so Main can go on to log
            // "Stopping" and flush.
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        Log.Information("[LAIR] Stopping");
        Log.CloseAndFlush();
    }

    private static void LogDevice(string state, ILairDevice device)
    {
        // Only the features the device reports are logged, so a device with IR and EQ alone logs
        // ["IR", "EQ"]. GetIrfType is called even when the IronHeart Foundry feature is absent.
        var features = new (bool Has, string Name)[]
        {
            (device.HasFeature<IRFeature>(), "IR"),
            (device.HasFeature<EQFeature>(), "EQ"),
            (device.HasFeature<BoostIndependenceFeature>(), "Boost independence"),
            (device.HasFeature<PostEQFeature>(), "Post EQ"),
            (device.HasFeature<IronHeartFoundryFeature>(), "IronHeart Foundry " + device.GetIrfType()),
        };
        Log.Information("[LAIR] {State}: {Type} version {Version}, features: {Features}", state,
            LairDevice.GetDeviceString(device.GetDeviceType()), device.GetVersion(), features.Where(f => f.Has).Select(f => f.Name));
    }
}
