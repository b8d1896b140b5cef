/*
 * Process-wide singleton that lists compatible USB devices through the native Dream RPC layer,
 * keeps one connected device, reads its flash ranges, starts flash writes on a USBThread and
 * exchanges protocol requests and replies. Callers run RefreshDevices first to fill
 * AvailableDevices, then ConnectToDevice with an index into it. That leaves the matching UsbDevice
 * held in _uDevice, which range reads, the Start methods and the protocol methods all require
 * through CheckUsbDeviceIsValid. Every refresh or connect first releases the programmer, device,
 * enumerator and RPC interface and builds a new interface and enumerator. One shared lock
 * serialises enumeration and device calls.
 */
using System.Linq;
using System.Runtime.InteropServices;
using USB.Core.Enums;
using USB.Core.Devices;
using USB.Core.Dream;
using USB.Core.Umanaged;

namespace USB.Core;

public sealed class USBDeviceManager : IDisposable
{
    /// <summary>
    /// Lazy uses its default thread-safe mode, so the private constructor runs once, on first
    /// access to Instance.
    /// </summary>
    private static readonly Lazy<USBDeviceManager> _instance = new(() => new USBDeviceManager());

    public static USBDeviceManager Instance => _instance.Value;

    /// <summary>
    /// Exposes the live dictionary, keyed by enumeration position from 0. RefreshDevices clears and
    /// refills it in place, so a reference held by a caller sees those changes.
    /// </summary>
    public Dictionary<int, UsbDeviceInfo> AvailableDevices => _devices;
    private Dictionary<int, UsbDeviceInfo> _devices = new();
    /// <summary>
    /// Raised only by DisconnectDevice, after the state has been cleared.
    /// </summary>
    public event Action? DeviceDisconnected;

    /// <summary>
    /// IsConnected and CurrentDevice are set together by ConnectToDevice and cleared together by
    /// CleanUpAllocations.
    /// </summary>
    public bool IsConnected;
    public UsbDeviceInfo? CurrentDevice;

    private USBThread _uThread;
    /// <summary>
    /// Cached by GetProgrammer for the held device and released by CleanUpAllocations.
    /// </summary>
    private DreamProgrammer? _programmer;
    /// <summary>
    /// Between a successful ConnectToDevice and the next cleanup, this holds the connected device.
    /// During RefreshDevices it briefly holds each listed device in turn.
    /// </summary>
    private UsbDevice? _uDevice;
    private readonly object _lock = new();
    /// <summary>
    /// Ranges from the last GetProgramRanges call; each one is released before the list is
    /// refilled.
    /// </summary>
    private List<RangeInfo> _rangeInfos = new();
    private Enumerator? _uEnum;
    private int _lastConnectedIndex = -1;

    private USBDeviceManager()
    {
        _uThread = new USBThread();
    }

    /// <summary>
    /// Releases all native objects first, so DeviceDisconnected subscribers already see IsConnected
    /// false and CurrentDevice null.
    /// </summary>
    public void DisconnectDevice()
    {
        CleanUpAllocations();
        CurrentDevice = null;
        IsConnected = false;
        DeviceDisconnected?.Invoke();
    }

    /// <summary>
    /// Rebuilds AvailableDevices from a fresh enumeration. Each device is copied into a
    /// UsbDeviceInfo and released straight away, so afterwards no device is held and any previous
    /// connection is gone.
    /// </summary>
    public void RefreshDevices()
    {

        CleanUpAllocations();
        // Get Dream RPC
        GetDreamRpcAPI(true);
        // Get Enumerator
        GetEnumerator();

        lock (_lock)
        {
            // Enumerate usb devices.
            bool moreDevices = true;
            int index = 0;
            _devices.Clear();
            do
            {
                // A null device ends the listing early and keeps the entries added so far.
                if ((_uDevice = _uEnum.GetDevice()) == null)
                {
                    return;
                }
                if (!_uDevice.IsValid())
                {
                    // An invalid device aborts the refresh with an exception; entries already
                    // added stay in the dictionary.
                    throw new UsbException($"UDevice: {_uDevice.PID} is not valid!");
                }

                // Add to list of available devices
                UsbDeviceInfo di = new()
                {
                    VID = _uDevice.VID,
                    PID = _uDevice.PID,
                    Name = _uDevice.ProductName,
                    SerialNumber = _uDevice.SerialNumber
                };

                // Keys follow enumeration order, e.g. the third device reported gets key 2, and
                // ConnectToDevice counts the same way to find it again.
                _devices.Add(index, di);
                _uDevice.Release();

                _uDevice = null;
                index++;

                moreDevices = _uEnum.Next();
            } while (moreDevices);
        }
    }

    /// <summary>
    /// Re-enumerates and walks to the index-th device, relying on the order matching the last
    /// RefreshDevices. If that device has a non-empty product name, it stays held in _uDevice and
    /// the method returns with IsConnected true. Otherwise every visited device is released and the
    /// method ends with IsConnected false.
    /// </summary>
    public void ConnectToDevice(int index)
    {
        CleanUpAllocations();
        // Get Dream RPC
        GetDreamRpcAPI(true);
        // Get Enumerator
        GetEnumerator();

        int currentIndex = 0;
        CurrentDevice = null;
        IsConnected = false;
        // An empty AvailableDevices means no refresh found anything, so there is nothing to match.
        if (AvailableDevices.Count <= 0)
        {
            return;
        }

        lock (_lock)
        {
            // Enumerate usb devices.
            bool moreDevices = true;

            do
            {

                // Throws if the enumerator yields a null or invalid device, which ends the connect
                // attempt with nothing held as connected.
                GetUsbDevice();

                if (currentIndex == index)
                {
                    // When the target's product name is empty, control falls through to release it
                    // and move on. The counter then passes index, so no later device can match.
                    if (_uDevice.ProductName != "")
                    {
                        // The lookup uses the same index, so an index missing from
                        // AvailableDevices throws KeyNotFoundException here.
                        CurrentDevice = AvailableDevices[index];
                        IsConnected = true;

                        if (_lastConnectedIndex != index)
                        {
                            _lastConnectedIndex = index;
                        }
                        // Returns without releasing _uDevice, because the held device is what all
                        // later device calls use.
                        return;
                    }

                }

                _uDevice.Release();
                _uDevice = null;
                currentIndex++;
                moreDevices = _uEnum.Next();

            } while (moreDevices);
        }
    }

    private void GetUsbDevice()
    {
        if ((_uDevice = _uEnum.GetDevice()) == null)
        {
            throw new UsbException("UDevice pointer returned null!");
        }
        if (!_uDevice.IsValid())
        {
            throw new UsbException($"UDevice: {_uDevice.PID} is not valid!");
        }
    }

    /// <summary>
    /// With forceGetNew true, a new RPC interface with a frame size of 256 is always created and
    /// the thread's RangeInfo is cleared; otherwise this happens only when no interface exists.
    /// Both callers force it right after CleanUpAllocations has released the old one.
    /// </summary>
    private void GetDreamRpcAPI(bool forceGetNew = false)
    {
        if (_uThread.DreamRPC == null | forceGetNew)
        {
            _uThread.DreamRPC = new DreamRpc(DreamRpcC.GetDreamRpcInterface(frameSize: 256));
            _uThread.RangeInfo = null;
            if (_uThread.DreamRPC == null)
            {
                throw new UsbException("Unable to get Dream RPC API!");
            }
        }

    }

    /// <summary>
    /// Needs the RPC interface from GetDreamRpcAPI. It throws when no enumerator, or an invalid
    /// one, comes back, so the loops that follow use _uEnum without null checks.
    /// </summary>
    private void GetEnumerator()
    {
        // Check dreamRPC has been initalised
        if (_uThread.DreamRPC == null)
        {
            throw new UsbException("Cannot get Enumerator because dream RPC is null!");
        }

        // Get Enumerator
        if ((_uEnum = _uThread.DreamRPC.EnumerateCompatibleDevices(vendorID: ushort.MaxValue, productID: ushort.MaxValue)) == null)
        {
            throw new UsbException($"Unable to enumerate usb device. {_uThread.DreamRPC}");
        }
        if (!_uEnum.IsValid())
        {
            throw new UsbException($"Enumeration is invalid. {_uThread.DreamRPC} : _Enum {_uEnum}");
        }
    }

    /// <summary>
    /// Guards every call that needs a connected device: the RPC interface, enumerator and held
    /// device must all exist and be valid, otherwise a UsbException is thrown. After a
    /// RefreshDevices that runs to completion, _uDevice is null, so this throws until
    /// ConnectToDevice succeeds.
    /// </summary>
    private void CheckUsbDeviceIsValid()
    {
        if (_uThread.DreamRPC == null)
        {
            throw new UsbException("Dream API is null!");
        }
        if (!_uEnum.IsValid())
        {
            throw new UsbException($"Enumeration is invalid. {_uThread.DreamRPC} : _Enum {_uEnum}");
        }
        if (_uDevice == null)
        {
            throw new UsbException("USB Device is null!");
        }
        if (!_uDevice.IsValid())
        {
            throw new UsbException($"USB Device is not valid! {_uDevice._handle}");
        }
    }

    /// <summary>
    /// Reuses the cached programmer while one exists. A new one is obtained from the held device
    /// only after cleanup has cleared the field.
    /// </summary>
    private void GetProgrammer()
    {
        // Check enumerator is valid
        CheckUsbDeviceIsValid();

        // Get programmer from usb device
        if (_programmer == null)
        {
            _programmer = _uThread.DreamRPC.GetProgrammer(_uDevice);
            if (_programmer == null)
            {
                throw new UsbException($"Unable to programmer api from usb device. {_uDevice}");
            }
        }

    }

    /// <summary>
    /// Re-reads every range from the programmer on each call, releasing the previous RangeInfo
    /// objects first. Null ranges are skipped, so the list can be shorter than GetNumRanges, and a
    /// count of -1 leaves it empty.
    /// </summary>
    private void GetProgramRanges()
    {
        lock (_lock)
        {
            GetProgrammer();

            // Enumerate ranges and add to list.
            int numRanges = _programmer.GetNumRanges();
            _rangeInfos.ForEach(ri => ri.Release());
            _rangeInfos.Clear();
            for (int i = 0; i < numRanges; i++)
            {
                RangeInfo? ri = _programmer.GetRange(i);

                if (ri != null)
                {
                    _rangeInfos.Add(ri);
                }
            }
        }
    }

    /// <summary>
    /// Formats each range as start and end in lowercase hex without a prefix, then description and
    /// type. For example, start 0x8000 and end 0x1FFFF give "8000 - 1ffff - description - type".
    /// Returns null when the device reports no ranges.
    /// </summary>
    public List<string>? GetRangeStrings()
    {
        GetProgramRanges();

        if (_rangeInfos.Count == 0)
        {
            return null;
        }

        List<string>? ret = new();
        foreach (RangeInfo? ri in _rangeInfos)
        {
            string s = ri.RangeStart.ToString("x");
            s += " - ";
            s += ri.RangeEnd.ToString("x");
            s += " - ";
            s += ri.Description;
            s += " - ";
            s += ri.Type.ToString();

            ret.Add(s);
        }

        return ret;
    }

    /// <summary>
    /// Returns copies as DeviceFlashRange, so callers hold no native RangeInfo; null when there are
    /// no ranges.
    /// </summary>
    public List<DeviceFlashRange>? GetRanges()
    {
        GetProgramRanges();

        if (_rangeInfos.Count == 0)
        {
            return null;
        }

        List<DeviceFlashRange>? ret = new();
        foreach (RangeInfo? ri in _rangeInfos)
        {
            ret.Add(new(ri));
        }

        return ret;
    }


    /// <summary>
    /// Releases in dependency order: programmer, device, enumerator, then the RPC interface they
    /// came from. Each field is nulled, so a second call skips what was already released.
    /// </summary>
    private void CleanUpAllocations()
    {
        if (_programmer != null)
        {
            _programmer.Release();
            _programmer = null;
        }

        if (_uDevice != null)
        {
            _uDevice.Release();
            _uDevice = null;
        }

        if (_uEnum != null)
        {
            _uEnum.Release();
            _uEnum = null;
        }

        if (_uThread.DreamRPC != null)
        {
            _uThread.DreamRPC.Release();
            _uThread.DreamRPC = null;
        }

        IsConnected = false;
        CurrentDevice = null;
    }

    public void Dispose()
    {
        CleanUpAllocations();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Refuses to start while the worker thread is running, and returns silently when the connected
    /// device reports no ranges. Otherwise it hands the file path and the first range in the list
    /// to the thread.
    /// </summary>
    public void StartFirmwareUpdate(string filePath, Action<IProgramUpdateInfo>? callback = null)
    {
        // Ensure thread is not running.
        if (_uThread.IsRunning)
        {
            throw new UsbException("Usb thread is currently running. Cannot start firmware update.");
        }

        lock (_lock)
        {
            // Get Program Ranges.
            GetProgramRanges();

            // Connect a device first.
            if (_rangeInfos.Count < 1)
            {
                return;
            }

            // Start update
            _uThread.FilePath = filePath;
            _uThread.RangeInfo = _rangeInfos[0];
            _uThread.StartProgramming(callback);
        }
    }

    /// <summary>
    /// Picks the target range by Description only, taking the first match. A null flashRange
    /// compares against null, which no shown code stores in a RangeInfo Description, so that case
    /// ends in the not-found exception.
    /// </summary>
    public void StartWriteFlash(DeviceFlashRange? flashRange, byte[] data, Action<IProgramUpdateInfo>? callback = null)
    {
        if (_uThread.IsRunning)
        {
            throw new UsbException("Usb thread is currently running. Cannot start firmware update.");
        }

        lock (_lock)
        {
            // Get Program Ranges.
            GetProgramRanges();

            // Connect a device first.
            if (_rangeInfos.Count < 1)
            {
                return;
            }

            RangeInfo? flashToWriteTo = _rangeInfos.Where(x => x.Description == flashRange?.Description).FirstOrDefault();
            if (flashToWriteTo == null)
            {
                throw new UsbException($"Cannot find flash range with description {flashRange?.Description}.");
            }

            // Start update
            _uThread.RangeInfo = flashToWriteTo;
            _uThread.StartProgramming(data, callback);
        }
    }

    /// <summary>
    /// Sends a request code with no parameter or data block. The int is truncated to ushort, e.g.
    /// 0x10005 goes out as 0x0005.
    /// </summary>
    public bool SendProtocol(int ProtocolRpc)
    {
        lock (_lock)
        {
            CheckUsbDeviceIsValid();
            return _uDevice.UsbTransact((ushort)ProtocolRpc, 0, 0, 0, 0, 0);
        }
    }

    public bool SendProtocol(int ProtocolRpc, short[] param)
    {
        lock (_lock)
        {
            CheckUsbDeviceIsValid();
            // The array is pinned so the GC cannot move it while the native layer reads it. The
            // size is given in bytes, e.g. 3 shorts give 6.
            GCHandle pinnedArray = GCHandle.Alloc(param, GCHandleType.Pinned);
            IntPtr pointer = pinnedArray.AddrOfPinnedObject();
            bool ret = _uDevice.UsbTransact((ushort)ProtocolRpc, pointer, (uint)(param.Length * sizeof(short)), 0, 0, 0);
            // The array is unpinned only after the transaction has returned.
            pinnedArray.Free();

            return ret;
        }

    }

    /// <summary>
    /// Casts the device's raw reply status to Status without checking that it is a defined value.
    /// </summary>
    public Enums.Status GetReplyStatus()
    {
        lock (_lock)
        {
            CheckUsbDeviceIsValid();
            return (Enums.Status)_uDevice.GetReplyStatus();
        }
    }

    /// <summary>
    /// reply must have exactly the reply word count, e.g. a 4-word reply needs a 4-element array. A
    /// size mismatch or a zero reply pointer returns false and leaves reply untouched; otherwise
    /// Marshal.Copy copies that many 16-bit words.
    /// </summary>
    public bool GetReply(short[] reply)
    {
        lock (_lock)
        {
            CheckUsbDeviceIsValid();

            int paramNumber = _uDevice.GetReplyWordCount();

            if (paramNumber != reply.Length)
            {
                return false;
            }

            IntPtr ReplyPointer = _uDevice.GetReply();

            if (ReplyPointer == IntPtr.Zero)
            {
                return false;
            }

            Marshal.Copy(ReplyPointer, reply, 0, paramNumber);

            return true;
        }
    }
}
