// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth.GenericAttributeProfile):
// simulated services and characteristics that hold their values in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile {
    public enum GattCommunicationStatus {
        Success = 0,
        AccessDenied = 3
    }

    [Flags]
    public enum GattCharacteristicProperties : uint {
        Read = 0x02,
        Write = 0x08,
        Notify = 0x10,
        Indicate = 0x20
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue {
        Notify = 1,
        Indicate = 2
    }

    public enum GattProtectionLevel {
        Plain = 0
    }

    public class GattDeviceServicesResult {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) {
            Services = services;
        }

        /// <summary>
        /// Always Success in this stub, whereas a Windows service query can also report failures
        /// such as Unreachable.
        /// </summary>
        public GattCommunicationStatus Status { get; private set; } = GattCommunicationStatus.Success;
        public IReadOnlyList<GattDeviceService> Services { get; private set; }
    }

    public class GattCharacteristicsResult {
        /// <summary>A failed query holds no characteristics.</summary>
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics) {
            Status = status;
            Characteristics = status == GattCommunicationStatus.Success ? characteristics : null;
        }

        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
    }

    /// <summary>
    /// No Status here, unlike the Windows GattReadResult, which also carries a
    /// GattCommunicationStatus and a protocol error alongside Value.
    /// </summary>
    public class GattReadResult {
        public IBuffer Value { get; internal set; }
    }

    public class GattValueChangedEventArgs : EventArgs {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattDeviceService : IDisposable {
        private readonly List<GattCharacteristic> characteristics;

        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics) {
            Uuid = uuid;
            this.characteristics = characteristics.ToList();
        }

        public Guid Uuid { get; private set; }
        public BluetoothLEDevice Device { get; internal set; }
        /// <summary>What a characteristic query answers; a device that refuses it answers AccessDenied, say.</summary>
        public GattCommunicationStatus CharacteristicsStatus { get; set; } = GattCommunicationStatus.Success;
        /// <summary>Set by Dispose; the device opens the service again when it hands it out anew.</summary>
        internal bool Closed { get; set; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync() {
            return Task.FromResult(new GattCharacteristicsResult(CharacteristicsStatus, GetAllCharacteristics()));
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid) {
            return Task.FromResult(new GattCharacteristicsResult(CharacteristicsStatus, GetAllCharacteristics().Where(c => c.Uuid == characteristicUuid).ToList()));
        }

        public IReadOnlyList<GattCharacteristic> GetAllCharacteristics() {
            if (Closed) {
                throw new ObjectDisposedException(GetType().Name);
            }
            return characteristics.ToList();
        }

        /// <summary>Releasing the service closes it and ends the client's notify and indicate subscriptions.</summary>
        public void Dispose() {
            Closed = true;
            foreach (var c in characteristics) {
                c.ClientConfiguration = null;
            }
        }
    }

    public class GattCharacteristic {
        private static ushort nextHandle = 1;

        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties) {
            Uuid = uuid;
            CharacteristicProperties = properties;
            AttributeHandle = nextHandle++;
        }

        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }
        public ushort AttributeHandle { get; private set; }
        public GattProtectionLevel ProtectionLevel { get; private set; } = GattProtectionLevel.Plain;
        /// <summary>The bytes the device holds: what the client last wrote, and what it reads.</summary>
        public byte[] Value { get; set; } = new byte[0];
        internal GattClientCharacteristicConfigurationDescriptorValue? ClientConfiguration { get; set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue) {
            ClientConfiguration = clientCharacteristicConfigurationDescriptorValue;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value) {
            Value = value.ToArray();
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// The cache mode is ignored, so the in-memory value is always returned.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) {
            return Task.FromResult(new GattReadResult { Value = new ByteBuffer(Value) });
        }

        /// <summary>The device sends a value: it reaches the client only if the client enabled notify or indicate.</summary>
        public void Send(byte[] value) {
            var handler = ValueChanged;
            if (ClientConfiguration != null && handler != null) {
                handler(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(value) });
            }
        }
    }
}
