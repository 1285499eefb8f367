// A caller's part: scan for a device, connect, write, receive, read back and disconnect. The device
// "BlueRobot" is simulated by the stand-in for the Windows Runtime Bluetooth LE API in stubs/.
// Usage: mono Example.exe [local name] [text]
using System;
using System.IO;
using System.Threading;
using BluesWinFormLib;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

class Program {
    static int Main(string[] args) {
        var notify = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Notify);
        var write = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Write);
        var read = new GattCharacteristic(Guid.NewGuid(), GattCharacteristicProperties.Read);
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(0x0A, "", -80, new GattDeviceService(Guid.NewGuid())));
        BluetoothLEDevice.InRange.Add(new BluetoothLEDevice(0x0B, "BlueRobot", -52, new GattDeviceService(Guid.NewGuid(), notify, write, read)));

        var done = new ManualResetEvent(false);
        var ble = new BluetoothLE();
        ble.TargetLocalName = args.Length > 0 ? args[0] : "BlueRobot";
        ble.AdvertiseWatchTimeout = 2;
        ble.LogPath = Path.Combine(Path.GetTempPath(), "BluesWinFormLib-example.log");
        ble.FoundDevice += (s, e) => {
            Console.WriteLine("FoundDevice {0} rssi={1}", e.deviceName, e.rssi);
            ble.Connect();
        };
        ble.Connected += async (s, e) => {
            Console.WriteLine("Connected");
            ble.Write(args.Length > 1 ? args[1] : "hello");
            // Playing the device: it keeps what it received for reading and sends it as a notification.
            read.Value = write.Value;
            notify.Send(write.Value);
            Console.WriteLine("ReadString {0}", await ble.ReadString());
            ble.Disconnect();
            done.Set();
        };
        ble.NotifyReceived += (s, e) => Console.WriteLine("NotifyReceived {0}", BitConverter.ToString(e.data));
        ble.BleError += (s, e) => Console.WriteLine("BleError {0} {1}", e.code, e.message);
        ble.ScanTimedout += (s, e) => {
            Console.WriteLine("ScanTimedout");
            done.Set();
        };
        ble.StartScan();
        bool finished = done.WaitOne(10000);
        Console.WriteLine("Log: " + ble.LogPath);
        return finished ? 0 : 1;
    }
}
