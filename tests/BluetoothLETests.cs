/*
 * xUnit tests drive BluetoothLE against the simulated devices in range. Each test gets a fresh
 * BluetoothLE and three devices: an unnamed one, Other and BlueRobot, which holds the notify,
 * indicate, write and read characteristics. The helpers subscribe to an event, run an action and
 * wait on a TaskCompletionSource for the first raise, so any expected event or error code either
 * arrives within ten seconds or reads as null. Found scans until the target appears, and Connect
 * builds on Found. Dispose stops any scan a test left running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BluesWinFormLib;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// The stand-in's list of devices in range is shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BluetoothLETests : IDisposable {
    /// <summary>
    /// Milliseconds each helper waits for an event.
    /// </summary>
    private const int Timeout = 10000;
    /// <summary>
    /// The fields are kept so tests can set what the device holds and check what the library wrote.
    /// </summary>
    private readonly GattCharacteristic notify = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Notify);
    private readonly GattCharacteristic indicate = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Indicate);
    private readonly GattCharacteristic write = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Write);
    private readonly GattCharacteristic read = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Read);
    private readonly BluetoothLE ble = new BluetoothLE { TargetLocalName = "BlueRobot" };

    public BluetoothLETests() {
        // The list is static and some tests add devices, so it is cleared before each test.
        BluetoothLEDevice.InRange.Clear();
        // Order matters because the stub watcher reports devices in list order: unnamed, then
        // Other, then BlueRobot.
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(1, "", -90, new GattDeviceService(Guid.NewGuid())));
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(2, "Other", -70, new GattDeviceService(Guid.NewGuid())));
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(3, "BlueRobot", -52, new GattDeviceService(Guid.NewGuid(), notify, indicate, write, read)));
    }

    public void Dispose() {
        ble.StopScan();
    }

    /// <summary>Subscribes, acts, and returns the first event's arguments, or null when none came in time.</summary>
    private static T Raised<T>(Action<EventHandler<T>> subscribe, Action act, int timeout = Timeout) where T : class {
        // TrySetResult keeps only the first raise and ignores later ones; the handler stays
        // subscribed after the helper returns.
        var raised = new TaskCompletionSource<T>();
        subscribe((sender, e) => raised.TrySetResult(e));
        // Subscribing before acting means an event raised synchronously by the action is not
        // missed.
        act();
        // A timeout gives null instead of reading Result, which would block.
        return raised.Task.Wait(timeout) ? raised.Task.Result : null;
    }

    private BleErrors? Error(Action act) {
        var e = Raised<BluetoothLE.ErrorEventArgs>(h => ble.BleError += h, act);
        return e == null ? (BleErrors?)null : e.code;
    }

    /// <summary>Scans until the target (without one, BlueRobot, the last device in range) is found.</summary>
    private BluetoothLE.AdveriseEventArgs Found() {
        // With no target name the helper waits for BlueRobot, the last device, so every device has
        // been reported by the time it returns.
        string name = ble.TargetLocalName ?? "BlueRobot";
        var found = new TaskCompletionSource<BluetoothLE.AdveriseEventArgs>();
        // The name check is needed because without a target FoundDevice is also raised for other
        // devices.
        ble.FoundDevice += (s, e) => { if (e.deviceName == name) found.TrySetResult(e); };
        Assert.True(ble.StartScan());
        Assert.True(found.Task.Wait(Timeout), "FoundDevice not raised");
        return found.Task.Result;
    }

    private void Connect() {
        Found();
        Assert.NotNull(Raised<EventArgs>(h => ble.Connected += h, ble.Connect));
    }

    [Fact]
    public void Scan_FindsTargetByName_AndStops() {
        var found = Found();
        Assert.Equal("BlueRobot", found.deviceName);
        // -52 is BlueRobot's simulated RSSI, passed on as RawSignalStrengthInDBm.
        Assert.Equal(-52, found.rssi);
        // -1 means stopped: finding the named target ends the scan by itself.
        Assert.Equal(-1, ble.ScanStatus);
    }

    [Fact]
    public void Scan_WithoutTarget_ReportsNamedDevicesUntilStopped() {
        ble.TargetLocalName = null;
        var names = new List<string>();
        ble.FoundDevice += (s, e) => names.Add(e.deviceName);
        Found();
        // The unnamed device is not reported; only named devices raise FoundDevice when no target
        // is set.
        Assert.Equal(new[] { "Other", "BlueRobot" }, names);
        // Without a target the scan keeps running (1), so a second StartScan returns false and
        // raises ALREAY_SCANNING.
        Assert.Equal(1, ble.ScanStatus);
        Assert.Equal(BleErrors.ALREAY_SCANNING, Error(() => Assert.False(ble.StartScan())));
        Assert.True(ble.StopScan());
        Assert.Equal(-1, ble.ScanStatus);
    }

    [Fact]
    public async Task Scan_PrimaryServiceUUID_KeepsOnlyThatService() {
        var primary = new GattDeviceService(Guid.NewGuid(), read);
        // The first service holds only write and the primary only read. Because PrimaryServiceUUID
        // picks the primary, Write finds nothing writable while Read works.
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(4, "TwoServices", -60, new GattDeviceService(Guid.NewGuid(), write), primary));
        ble.TargetLocalName = "TwoServices";
        ble.PrimaryServiceUUID = primary.Uuid.ToString();
        Connect();
        Assert.Equal(BleErrors.NOT_WRITBLE, Error(() => ble.Write("x")));
        Assert.NotNull(await ble.Read());
    }

    [Fact]
    public void Scan_TimesOut_AndCanStartAgain() {
        ble.TargetLocalName = "Nobody";
        ble.AdvertiseWatchTimeout = 1;
        Assert.NotNull(Raised<EventArgs>(h => ble.ScanTimedout += h, () => ble.StartScan()));
        // After ScanTimedout the scan is stopped, so a new StartScan is accepted.
        Assert.Equal(-1, ble.ScanStatus);
        Assert.True(ble.StartScan());
    }

    [Fact]
    public void Scan_RefusedStart_LeavesNoTimerBehind() {
        ble.TargetLocalName = "Nobody";
        ble.AdvertiseWatchTimeout = 1;
        Assert.True(ble.StartScan());
        // The refused second start must not arm a timeout of its own.
        Assert.False(ble.StartScan());
        ble.StopScan();
        ble.AdvertiseWatchTimeout = 30;
        // After the restart with 30, no ScanTimedout may come within 3 seconds. A timeout left
        // over from the earlier starts would fire in that window.
        Assert.Null(Raised<EventArgs>(h => ble.ScanTimedout += h, () => ble.StartScan(), 3000));
        // Still scanning, since the 30 timeout has not run out.
        Assert.Equal(1, ble.ScanStatus);
    }

    [Fact]
    public void Connect_AutoConfig_RaisesConnected() {
        // A service that refuses its characteristics is passed over.
        var locked = new GattDeviceService(Guid.NewGuid()) { CharacteristicsStatus = GattCommunicationStatus.AccessDenied };
        // Auto configuration has to pass over the AccessDenied service and take the second one,
        // which holds write.
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(4, "Locked", -60, locked, new GattDeviceService(Guid.NewGuid(), write)));
        ble.TargetLocalName = "Locked";
        Connect();
        Assert.True(ble.IsConnected);
        // A second Connect on an open connection is refused with ALREDY_OPEN.
        Assert.Equal(BleErrors.ALREDY_OPEN, Error(ble.Connect));
    }

    [Fact]
    public void Connect_WithoutConnectedSubscriber_IsConnected() {
        // Connect works even with no Connected handler attached.
        Found();
        ble.Connect();
        Assert.True(ble.IsConnected);
        Assert.Equal(BleErrors.ALREDY_OPEN, Error(ble.Connect));
    }

    [Fact]
    public void Connect_Refused_WithoutDeviceOrCharacteristic() {
        // Before any scan no device is known, so Connect gives NO_SERVICE. Other's only service
        // has no characteristics, so its connect gives AUTO_CONFIG_FAIL.
        Assert.Equal(BleErrors.NO_SERVICE, Error(ble.Connect));
        ble.TargetLocalName = "Other";
        Found();
        Assert.Equal(BleErrors.AUTO_CONFIG_FAIL, Error(ble.Connect));
        Assert.False(ble.IsConnected);
    }

    [Fact]
    public async Task Connect_ManualConfig_PicksCharacteristicsByUUID() {
        // other is both writable and readable, so the properties alone do not settle the choice.
        // other.Value staying empty shows that WriteUUID chose the write characteristic.
        var other = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Write | GattCharacteristicProperties.Read);
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(4, "Manual", -60, new GattDeviceService(Guid.NewGuid(), notify, indicate, write, read, other)));
        ble.TargetLocalName = "Manual";
        ble.AutoConfig = false;
        ble.WriteUUID = write.Uuid.ToString();
        ble.ReadUUID = read.Uuid.ToString();
        ble.NotifyUUID = notify.Uuid.ToString();
        ble.IndicateUUID = indicate.Uuid.ToString();
        Connect();
        ble.Write(new byte[] { 1 });
        Assert.Equal(new byte[] { 1 }, write.Value);
        Assert.Empty(other.Value);
        read.Value = new byte[] { 2 };
        Assert.Equal(new byte[] { 2 }, await ble.Read());
        Assert.NotNull(Raised<BluetoothLE.NotifyEventArgs>(h => ble.NotifyReceived += h, () => notify.Send(new byte[] { 3 })));
        Assert.NotNull(Raised<BluetoothLE.IndicateEventArgs>(h => ble.IndicateReceived += h, () => indicate.Send(new byte[] { 4 })));
    }

    [Fact]
    public void Write_SendsAsciiOrBytes() {
        // Before Connect there is no write characteristic, so NOT_WRITBLE is raised.
        Assert.Equal(BleErrors.NOT_WRITBLE, Error(() => ble.Write("x")));
        Connect();
        ble.Write("héllo");
        // Encoding.ASCII turns é into '?' (0x3F), and the written bytes are expected to match
        // that.
        Assert.Equal(Encoding.ASCII.GetBytes("h?llo"), write.Value);
        ble.Write(new byte[] { 0, 0xFF });
        Assert.Equal(new byte[] { 0, 0xFF }, write.Value);
    }

    [Fact]
    public async Task Read_ReturnsBytesAsciiAndUnicode() {
        Task<byte[]> refused = null;
        // A refused Read raises NOT_READABLE and its task still completes, with null.
        Assert.Equal(BleErrors.NOT_READABLE, Error(() => refused = ble.Read()));
        Assert.Null(await refused);
        Connect();
        // The bytes 0x68 0 0x69 0 are "hi" in UTF-16 little-endian. ReadString maps one byte to
        // one character and keeps the zeros, while ReadUnicodeString decodes byte pairs.
        read.Value = new byte[] { 0x68, 0, 0x69, 0 };
        Assert.Equal(read.Value, await ble.Read());
        Assert.Equal("h\0i\0", await ble.ReadString());
        Assert.Equal("hi", await ble.ReadUnicodeString());
    }

    [Fact]
    public void Receive_NotifyAndIndicate_DropEmptyValues() {
        Connect();
        var received = new List<byte[]>();
        ble.NotifyReceived += (s, e) => received.Add(e.data);
        // An empty value raises no NotifyReceived; only the one-byte value is recorded.
        notify.Send(new byte[0]);
        notify.Send(new byte[] { 7 });
        Assert.Equal(new[] { new byte[] { 7 } }, received);
        var e2 = Raised<BluetoothLE.IndicateEventArgs>(h => ble.IndicateReceived += h, () => indicate.Send(new byte[] { 8 }));
        Assert.Equal(new byte[] { 8 }, e2.data);
    }

    [Fact]
    public void Disconnect_StopsScan_AndReleasesServiceUntilScannedAgain() {
        // Without a target the scan keeps running after Connect, which lets the test check that
        // Disconnect stops it.
        ble.TargetLocalName = null;
        Connect();
        ble.Disconnect();
        Assert.False(ble.IsConnected);
        Assert.Equal(-1, ble.ScanStatus);
        // After Disconnect, Connect gives NO_SERVICE until a new scan finds the device; the
        // following Connect then succeeds.
        Assert.Equal(BleErrors.NO_SERVICE, Error(ble.Connect));
        Connect();
    }

    [Fact]
    public void Log_WritesTimestampedShiftJisLines() {
        // A Japanese name checks the log encoding. The log is read back as Shift_JIS, split on
        // CRLF, and each line must start with date, comma and time; the found device's line ends
        // with NAME: and its name.
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(4, "ロボ", -60, new GattDeviceService(Guid.NewGuid())));
        ble.TargetLocalName = "ロボ";
        ble.LogPath = Path.GetTempFileName();
        Found();
        var lines = Encoding.GetEncoding("shift_jis").GetString(File.ReadAllBytes(ble.LogPath)).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        // The file is deleted before the asserts, so a failing assert leaves no temp file behind.
        File.Delete(ble.LogPath);
        Assert.All(lines, l => Assert.Matches(@"^\d{4}/\d{2}/\d{2},\d{2}:\d{2}:\d{2} ", l));
        Assert.Contains(lines, l => l.EndsWith(" NAME:ロボ"));
    }

    [Fact]
    public void Licence_IsRefusedWithoutLicenceFile() {
        // In the test run, validate returns false.
        Assert.False(LicenseUtils.validate());
    }
}
