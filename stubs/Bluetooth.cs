// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth and its Advertisement
// namespace): a list of simulated devices in range takes the place of the radio and the devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth {
    public enum BluetoothCacheMode {
        Uncached = 1
    }

    public class BluetoothSignalStrengthFilter {
        public TimeSpan SamplingInterval { get; set; }
    }

    public class BluetoothLEDevice : IDisposable {
        /// <summary>The simulated devices that a scan sees; whoever plays the devices fills it.</summary>
        public static readonly List<BluetoothLEDevice> InRange = new List<BluetoothLEDevice>();

        private readonly List<GattDeviceService> services;

        public BluetoothLEDevice(ulong bluetoothAddress, string name, short rssi, params GattDeviceService[] services) {
            BluetoothAddress = bluetoothAddress;
            Name = name;
            Rssi = rssi;
            this.services = services.ToList();
            foreach (var s in services) {
                s.Device = this;
            }
        }

        public ulong BluetoothAddress { get; private set; }
        public string Name { get; private set; }
        internal short Rssi { get; private set; }

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) {
            return Task.FromResult(InRange.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync() {
            return Open(services);
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid) {
            return Open(services.Where(s => s.Uuid == serviceUuid));
        }

        /// <summary>The services handed out are open, even those closed before.</summary>
        private static Task<GattDeviceServicesResult> Open(IEnumerable<GattDeviceService> found) {
            var list = found.ToList();
            list.ForEach(s => s.Closed = false);
            return Task.FromResult(new GattDeviceServicesResult(list));
        }

        /// <summary>The services handed out stay usable, as they do on Windows.</summary>
        public void Dispose() {
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement {
    public enum BluetoothLEScanningMode {
        Active = 1
    }

    public enum BluetoothLEAdvertisementWatcherStatus {
        Created = 0,
        Started = 1,
        Stopped = 3
    }

    public class BluetoothLEAdvertisement {
        public string LocalName { get; internal set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs : EventArgs {
        internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEDevice device) {
            BluetoothAddress = device.BluetoothAddress;
            Advertisement = new BluetoothLEAdvertisement { LocalName = device.Name };
            RawSignalStrengthInDBm = device.Rssi;
        }

        public ulong BluetoothAddress { get; private set; }
        public BluetoothLEAdvertisement Advertisement { get; private set; }
        public short RawSignalStrengthInDBm { get; private set; }
    }

    public class BluetoothLEAdvertisementWatcher {
        /// <summary>
        /// The filter and ScanningMode are only stored in this stub and never applied, whereas the
        /// Windows watcher uses them to decide which advertisements it reports.
        /// </summary>
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>Each device in range advertises once, on a thread-pool thread, until Stop.</summary>
        public void Start() {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            var devices = BluetoothLEDevice.InRange.ToArray();
            // Each device advertises once, from a snapshot of the list taken at Start, whereas the
            // Windows watcher keeps raising Received for every advertisement it hears until Stop.
            ThreadPool.QueueUserWorkItem(state => {
                foreach (var device in devices) {
                    var handler = Received;
                    if (Status != BluetoothLEAdvertisementWatcherStatus.Started || handler == null) {
                        return;
                    }
                    handler(this, new BluetoothLEAdvertisementReceivedEventArgs(device));
                }
            });
        }

        public void Stop() {
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }
    }
}
