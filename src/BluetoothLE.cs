/*
 * Wraps the Windows Runtime Bluetooth LE API as a drop-in component that scans, connects to one
 * device, and exchanges data with it. StartScan runs an advertisement watcher. Each advertisement
 * that carries a local name, and matches TargetLocalName when that is set, is resolved to a device
 * whose GATT services are stored in Service and Services, and FoundDevice is raised. Connect then
 * chooses characteristics, either by property flags across all services or by the configured UUIDs
 * in the first service, subscribes to notify and indicate, and raises Connected. Write and the
 * Read variants use the chosen characteristics, and most failures surface through BleError rather
 * than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using System.IO;
using System.Timers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Drawing;
namespace BluesWinFormLib
{
    /// <summary>
    /// ComVisible exposes the component to COM clients, and deriving from Component lets it sit in
    /// a WinForms designer tray; ToolboxBitmap names the toolbox icon resource.
    /// </summary>
    [ComVisible(true)]
    [ToolboxBitmap("ble.bmp")]
    public class BluetoothLE : System.ComponentModel.Component {
        #region event args

        /// <summary>
        /// Filled from a received advertisement: deviceName is its LocalName and rssi its raw
        /// signal strength in dBm.
        /// </summary>
        public class AdveriseEventArgs : EventArgs {
            public string deviceName { get; set; }
            public Int16 rssi { get; set; }
        }
        /// <summary>
        /// data is a fresh copy of the characteristic value and is never empty, because
        /// notifyCharacteristicChanged returns early on a zero-length value.
        /// </summary>
        public class NotifyEventArgs : EventArgs {
            public byte[] data { get; set; }
        }
        /// <summary>
        /// Same contract as NotifyEventArgs, but raised from indicateCharacteristicChanged.
        /// </summary>
        public class IndicateEventArgs : EventArgs {
            public byte[] data { get; set; }
        }
        /// <summary>
        /// code classifies the failure; message is either fixed text or the caught exception's
        /// Message.
        /// </summary>
        public class ErrorEventArgs : EventArgs {
            public BleErrors code { get; set; }
            public string message { get; set; }
        }
        #endregion
        #region events

        public delegate void ScanEventHandler(Object sender, AdveriseEventArgs e);
        /// <summary>
        /// Raised from the watcher's Received callback after an awaited GATT lookup, so it runs on
        /// a background thread and a WinForms handler must marshal to the UI thread.
        /// </summary>
        public event EventHandler<AdveriseEventArgs> FoundDevice;

        public delegate void ConnectedHandler(Object sender, EventArgs e);
        /// <summary>
        /// Raised at most once per successful Connect, only after at least one characteristic has
        /// been resolved.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        public delegate void NotifyReceivedHandler(Object sender, NotifyEventArgs e);
        public event EventHandler<NotifyEventArgs> NotifyReceived;

        public delegate void IndicateReceivedHandler(Object sender, IndicateEventArgs e);
        public event EventHandler<IndicateEventArgs> IndicateReceived;

        public delegate void ErrorHandler(Object sender, NotifyEventArgs e);
        public event EventHandler<ErrorEventArgs> BleError;

        public delegate void ScanTimedoutHandler(Object sender, EventArgs e);
        /// <summary>
        /// Raised from a System.Timers.Timer Elapsed callback, which runs on a thread-pool thread.
        /// </summary>
        public event EventHandler<EventArgs> ScanTimedout;
        #endregion

        #region props
        /// <summary>
        /// Read only inside Connect, so a change takes effect on the next Connect; true selects
        /// flag-based discovery, false selects the UUID properties.
        /// </summary>
        private bool _autoConfig = true;
        public bool AutoConfig {
            get { return _autoConfig; }
            set {
                _autoConfig = value;
            }
        }
        /// <summary>
        /// Null turns logging off; otherwise every writeLog call appends one timestamped line to
        /// this file.
        /// </summary>
        private string _logPath = null;
        public string LogPath {
            get { return _logPath; }
            set {
                _logPath = value;
            }
        }
        /// <summary>
        /// Null accepts every named advertisement and keeps scanning; a value makes only an exact,
        /// case-sensitive match proceed, and that match stops the scan.
        /// </summary>
        private string _targetLocalName = null;
        public string TargetLocalName {
            get { return _targetLocalName; }
            set {
                _targetLocalName = value;
            }
        }
        private string _primaryServiceUUID = null;
        public string PrimaryServiceUUID {
            get { return _primaryServiceUUID; }
            set {
                _primaryServiceUUID = value;
                // Unlike the other UUID setters, parsing here has no try, so a malformed string
                // throws out of the setter; assigning null leaves the previously parsed Guid in
                // primary_service_uuid.
                if (_primaryServiceUUID != null) {
                    primary_service_uuid = new Guid(_primaryServiceUUID);
                }
            }
        }
        private string _indicateUUID;
        public string IndicateUUID {
            get { return _indicateUUID; }
            set {
                _indicateUUID = value;
                if (_indicateUUID != null) {
                    // A malformed string is ignored: _indicateUUID keeps the text while
                    // indicate_uuid keeps its earlier value (Guid.Empty at first), and
                    // PerformManualConfig tests the string, not the Guid.
                    try {
                        indicate_uuid = new Guid(_indicateUUID);
                    } catch (Exception) { }
                }
            }
        }
        private string _notifyUUID = null;

        public string NotifyUUID {
            get { return _notifyUUID; }
            set {
                _notifyUUID = value;
                if (_notifyUUID != null) {
                    // Parsed and guarded the same way as IndicateUUID.
                    try {
                        notify_uuid = new Guid(_notifyUUID);
                    } catch (Exception) { }
                }
            }
        }
        private string _readUUID = null;
        public string ReadUUID {
            get { return _readUUID; }
            set {
                _readUUID = value;
                if (_readUUID != null) {
                    try {
                        read_uuid = new Guid(_readUUID);
                    } catch (Exception) { }
                }
            }
        }
        private string _writeUUID = null;
        public string WriteUUID {
            get { return _writeUUID; }
            set {
                _writeUUID = value;
                if (_writeUUID != null) {
                    try {
                        write_uuid = new Guid(_writeUUID);
                    } catch (Exception) { }
                }
            }
        }
        /// <summary>
        /// Milliseconds, applied to SignalStrengthFilter.SamplingInterval when StartScan builds the
        /// watcher; the default of 2000 is two seconds.
        /// </summary>
        private int _advertiseSamplingInterval = 2000;
        public int AdvertiseSamplingInterval {
            get { return _advertiseSamplingInterval; }
            set { _advertiseSamplingInterval = value; }

        }
        /// <summary>
        /// Seconds; 0 means the scan runs until stopped. For example, 15 gives a timer interval of
        /// 15 * 1000 = 15000 ms.
        /// </summary>
        private long _advertiseWatchTimeout = 0;
        public long AdvertiseWatchTimeout {
            get { return _advertiseWatchTimeout; }
            set { _advertiseWatchTimeout = value; }

        }
        /// <summary>
        /// -1 when no watcher exists, for instance before StartScan or after StopScan or a timeout;
        /// otherwise the watcher's BluetoothLEAdvertisementWatcherStatus cast to int.
        /// </summary>
        public int ScanStatus {
            get {
                if (advWatcher == null) return -1;
                return (int)advWatcher.Status;
            }
        }

        public bool IsConnected { get { return _connected; } }
         #endregion
        #region fields
        /// <summary>
        /// Non-null only while a scan is set up; StartScan refuses to run while it is set, and
        /// StopScan and the timeout clear it.
        /// </summary>
        private BluetoothLEAdvertisementWatcher advWatcher = null;
        /// <summary>
        /// The first service of the last device found; PerformManualConfig searches only this
        /// service, and dumpDevice logs only this one.
        /// </summary>
        private GattDeviceService Service;
        /// <summary>
        /// Every service returned for the found device; null until an advertisement is resolved,
        /// and Connect requires it.
        /// </summary>
        private IReadOnlyList<GattDeviceService> Services;

        /// <summary>
        /// Left at Guid.Empty unless PrimaryServiceUUID is set, and Empty means every service is
        /// queried.
        /// </summary>
        private Guid primary_service_uuid;
        private Guid indicate_uuid;
        private Guid notify_uuid;
        private Guid read_uuid;
        private Guid write_uuid;
        private Guid zero_uuid = Guid.Empty;

        /// <summary>
        /// Connect succeeds when at least one of these four is non-null after configuration.
        /// </summary>
        private GattCharacteristic indicateCharacteristic;
        private GattCharacteristic writeCharacteristic;
        private GattCharacteristic readCharacteristic;
        private GattCharacteristic notifyCharacteristic;


        private bool _connected = false;
        /// <summary>
        /// Exists only while a timed scan is running; null when AdvertiseWatchTimeout is 0.
        /// </summary>
        private System.Timers.Timer _advertiseWatchTimer;
        #endregion
        #region advertise

        public bool StartScan() {
            try {
                // A second StartScan while a watcher exists is reported and refused instead of
                // replacing the running watcher.
                if (advWatcher != null) {
                    raiseError(BleErrors.ALREAY_SCANNING, "scan in progress but StartScan called");
                    return false;
                }
                if( _advertiseWatchTimeout != 0) {
                    // The timer's AutoReset is on by default, so the handler stops it itself on
                    // the first Elapsed.
                    _advertiseWatchTimer = new System.Timers.Timer(_advertiseWatchTimeout * 1000);

                    // Clears both the timer and the watcher so a later StartScan is accepted. An
                    // exception in any step skips straight to the log, so ScanTimedout is raised
                    // only when both stops succeed.
                    _advertiseWatchTimer.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) => {
                        try {
                            _advertiseWatchTimer.Stop();
                            _advertiseWatchTimer = null;
                            advWatcher.Stop();
                            advWatcher = null;
                            EventArgs args = new EventArgs();
                            EventHandler<EventArgs> handler = ScanTimedout;
                            if (handler != null) {
                                handler(this, args);
                            }
                        } catch (Exception ex) {
                            writeLog(ex.Message);
                        }
                    });
                    _advertiseWatchTimer.Start();
                }

                advWatcher = new BluetoothLEAdvertisementWatcher();
                // The signal-strength filter takes a TimeSpan, so the integer millisecond setting
                // is converted here.
                advWatcher.SignalStrengthFilter.SamplingInterval = TimeSpan.FromMilliseconds(_advertiseSamplingInterval);

                // Active mode asks devices for scan responses, which is where many devices put
                // their local name.
                advWatcher.ScanningMode = BluetoothLEScanningMode.Active;
                // The handler is attached before Start so the first advertisements are not missed.
                advWatcher.Received += AdvWatcher_Received;
                advWatcher.Start();
                return true;
            } catch (Exception e) {
                writeLog(e.Message);
                raiseError(BleErrors.SCAN_FAIL, e.Message);
            }
            return false;

        }

        /// <summary>
        /// Stops the timer before the watcher so it cannot fire during shutdown, and returns true
        /// even when nothing was running.
        /// </summary>
        public bool StopScan() {
            try {
                if (_advertiseWatchTimer != null) {
                    _advertiseWatchTimer.Stop();
                    _advertiseWatchTimer = null;
                }

                if (advWatcher != null) {
                    advWatcher.Stop();
                    advWatcher = null;
                }
                return true;
            } catch (Exception e) {

                writeLog(e.Message);
                raiseError(BleErrors.STOP_FAIL, e.Message);
                // The watcher is dropped even when stopping failed, so StartScan is not blocked by
                // a stale watcher.
                advWatcher = null;
            }
            return false;
        }

        private void AdvWatcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args) {
            // Hands off to an async void method so the watcher callback returns at once; several
            // lookups can run at the same time, and whichever finishes last sets Service and
            // Services.
            processAdvertiseEvent(args);
        }
        private async void processAdvertiseEvent(BluetoothLEAdvertisementReceivedEventArgs args) {
            try {
                // The 48-bit address is a ulong, so this is its decimal text, used only in log
                // lines.
                var addrVal = args.BluetoothAddress.ToString();

                var localName = args.Advertisement.LocalName;
                var rssi = args.RawSignalStrengthInDBm;
                writeLog(string.Format("signal={0}", rssi));

                // Advertisements without a local name are skipped entirely, so unnamed devices
                // never reach FoundDevice.
                if (localName == null || localName.Length == 0) {
                    writeLog("local name not found addr=" + addrVal);
                    return;
                }

                if (_targetLocalName != null) {
                    if (localName != _targetLocalName) {
                        return;
                    }
                    // Scanning is stopped as soon as the target is seen and before the slower GATT
                    // lookup. Without a target, scanning continues and every named device is
                    // looked up.
                    StopScan();
                }
                writeLog("Addr:" + addrVal);
                writeLog("NAME:" + localName);

                // FromBluetoothAddressAsync can return null for a device it cannot reach; the
                // following call then throws and is reported as BLE_ANALYZE. The device object is
                // disposed when the block ends.
                using (BluetoothLEDevice device = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress)) {
                    GattDeviceServicesResult result;
                    // A non-empty primary UUID narrows the query to that service; Guid.Empty asks
                    // for all of them.
                    if (primary_service_uuid.CompareTo(zero_uuid) != 0)
                        result = await device.GetGattServicesForUuidAsync(primary_service_uuid);
                    else
                        result = await device.GetGattServicesAsync();
                    // A device without the requested service is reported as GET_PRIMARY_SERVICE.
                    if (result.Status == GattCommunicationStatus.Success && result.Services.Count > 0) {
                        // Services[0] becomes Service, which is the only service
                        // PerformManualConfig looks in.
                        Service = result.Services[0];
                        Services = result.Services;
                        writeLog(string.Format("service count = {0}", result.Services.Count));

                        AdveriseEventArgs ae = new AdveriseEventArgs();
                        ae.deviceName = localName;
                        ae.rssi = rssi;
                        EventHandler<AdveriseEventArgs> handler = FoundDevice;
                        if (handler != null) {
                            handler(this, ae);
                        }
                    } else {
                        raiseError(BleErrors.GET_PRIMARY_SERVICE, "Fail to get pimary serice");
                    }

                }
            } catch (Exception e) {
                writeLog(e.Message);
                raiseError(BleErrors.BLE_ANALYZE, e.Message);
            }
        }

        #endregion

        #region connect/disconnect
        /// <summary>
        /// Clears all four fields, then classifies each characteristic of every service by its
        /// first matching flag in the order Notify, Indicate, Write, Read. A characteristic with
        /// both Notify and Read therefore counts only as notify. Later matches overwrite earlier
        /// ones, so with two notify characteristics A then B the field ends as B, while A keeps its
        /// handler and subscription. It always returns true.
        /// </summary>
        private async Task<bool> PerformAutoConfig() {

            notifyCharacteristic = null;
            indicateCharacteristic = null;
            readCharacteristic = null;
            writeCharacteristic = null;
            for (int s = 0; s < Services.Count; s++) {
                var result = await Services[s].GetCharacteristicsAsync();
                // A service that refuses the query (access denied, say) holds no characteristics
                // and is passed over.
                if (result.Status != GattCommunicationStatus.Success)
                    continue;
                for (int i = 0; i < result.Characteristics.Count; i++) {
                    GattCharacteristic c = result.Characteristics[i];
                    if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)) {
                        notifyCharacteristic = c;
                        // The handler is attached before the descriptor write enables
                        // notifications, so the first value is not missed.
                        notifyCharacteristic.ValueChanged += notifyCharacteristicChanged;
                        try {
                            await notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        } catch (Exception e) {
                            // A failed descriptor write clears the field, but the ValueChanged
                            // handler stays attached.
                            notifyCharacteristic = null;
                            writeLog(string.Format("Exception while setting notify callback {0}", e));
                        }
                    } else if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate)) {
                        indicateCharacteristic = c;
                        indicateCharacteristic.ValueChanged += indicateCharacteristicChanged;
                        try {
                            await indicateCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);

                        } catch (Exception e) {
                            indicateCharacteristic = null;
                            writeLog(string.Format("Exception while setting indicate callback {0}", e));
                        }
                    } else if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)) {
                        // Only the Write flag is tested, so a characteristic that offers only
                        // WriteWithoutResponse is not picked.
                        writeCharacteristic = c;
                    } else if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read)) {
                        readCharacteristic = c;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Configures each kind only when its UUID string is non-empty, searching only the first
        /// service, and the first characteristic carrying the right flag wins. Unlike auto
        /// configuration, fields are not cleared up front, so a kind with no UUID, or a query that
        /// fails, keeps whatever a previous Connect left. It always returns true.
        /// </summary>
        private async Task<bool> PerformManualConfig() {
            if (!string.IsNullOrEmpty(_notifyUUID)) {
                var result = await Service.GetCharacteristicsForUuidAsync(notify_uuid);
                if (result.Status == GattCommunicationStatus.Success) {
                    notifyCharacteristic = null;
                    for (int i = 0; i < result.Characteristics.Count; i++) {
                        GattCharacteristic c = result.Characteristics[i];
                        if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)) {
                            notifyCharacteristic = c;
                            notifyCharacteristic.ValueChanged += notifyCharacteristicChanged;
                            try {
                                await notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                            } catch (Exception e) {
                                notifyCharacteristic = null;
                                writeLog(string.Format("Exception while setting notify callback {0}", e));
                            }

                            break;
                        }
                    }
                }
                // A missing characteristic is only logged; Connect still succeeds if any other
                // kind was found.
                if (notifyCharacteristic == null) {
                    writeLog("notify characteristic not found");
                }
            }

            if (!string.IsNullOrEmpty(_indicateUUID)) {
                var result = await Service.GetCharacteristicsForUuidAsync(indicate_uuid);
                if (result.Status == GattCommunicationStatus.Success) {
                    indicateCharacteristic = null;
                    for (int i = 0; i < result.Characteristics.Count; i++) {
                        GattCharacteristic c = result.Characteristics[i];
                        if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate)) {
                            indicateCharacteristic = c;
                            indicateCharacteristic.ValueChanged += indicateCharacteristicChanged;
                            try {
                                await indicateCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);

                            } catch (Exception e) {
                                indicateCharacteristic = null;
                                writeLog(string.Format("Exception while setting indicate callback {0}", e));
                            }
                            break;
                        }
                    }
                }
                if (indicateCharacteristic == null) {
                    writeLog("notify or indicate characteristic not found");
                }
            }

            if (!string.IsNullOrEmpty(_writeUUID)) {
                var result = await Service.GetCharacteristicsForUuidAsync(write_uuid);
                if (result.Status == GattCommunicationStatus.Success) {
                    writeCharacteristic = null;
                    result = await Service.GetCharacteristicsForUuidAsync(write_uuid);
                    if (result.Status == GattCommunicationStatus.Success) {
                        for (int i = 0; i < result.Characteristics.Count; i++) {
                            GattCharacteristic c = result.Characteristics[i];
                            if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)) {
                                writeCharacteristic = c;
                                break;
                            }
                        }
                    }
                }
                if (writeCharacteristic == null) {
                    writeLog("write characteristic not found");
                }
            }

            if (!string.IsNullOrEmpty(_readUUID)) {
                var result = await Service.GetCharacteristicsForUuidAsync(read_uuid);
                if (result.Status == GattCommunicationStatus.Success) {
                    readCharacteristic = null;
                    result = await Service.GetCharacteristicsForUuidAsync(read_uuid);
                    if (result.Status == GattCommunicationStatus.Success) {
                        for (int i = 0; i < result.Characteristics.Count; i++) {
                            GattCharacteristic c = result.Characteristics[i];
                            if (c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read)) {
                                readCharacteristic = c;
                                break;
                            }
                        }
                    }
                }
                if (readCharacteristic == null) {
                    writeLog("read characteristic not found");
                }
            }
            return true;
        }

        /// <summary>
        /// async void: the call returns at the first await, and the outcome is reported only
        /// through Connected or BleError. The checks run in order: already connected, then no
        /// device found.
        /// </summary>
        public async void Connect() {

            if (_connected) {
                raiseError(BleErrors.ALREDY_OPEN, "already connected");
                return;
            }
            // Services is set only when an advertisement was resolved, so Connect must follow a
            // FoundDevice.
            if (Services == null) {
                raiseError(BleErrors.NO_SERVICE, "advertise did not determined device");
                return;
            }
            try {
                // Logs the first service's characteristics before configuration, when LogPath is
                // set.
                dumpDevice();

                bool result;
                if (_autoConfig)
                    result = await PerformAutoConfig();
                else
                    result = await PerformManualConfig();
                if (result == true) {
                    // One usable characteristic of any kind is enough to count as connected.
                    if ((notifyCharacteristic != null) || (readCharacteristic != null) ||
                        (writeCharacteristic != null) || (indicateCharacteristic != null)) {
                        EventArgs e = new EventArgs();
                        EventHandler<EventArgs> handler = Connected;
                        // _connected is set before Connected is raised, with or without a
                        // subscriber, so a later Connect reports ALREDY_OPEN.
                        _connected = true;
                        if (handler != null) {
                            handler(this, e);
                        }
                    } else {
                        raiseError(BleErrors.AUTO_CONFIG_FAIL, "auto config was not able to find characteristics");
                    }
                }

            } catch (Exception e) {
                // Exceptions from dumpDevice or either configuration method end here, and
                // _connected stays false.
                raiseError(BleErrors.CONNECT_FAIL, e.Message);
            }
        }

        /// <summary>
        /// Only the first service is disposed, and Service and Services are cleared with it, so
        /// Connect reports NO_SERVICE until a new scan finds the device again.
        /// </summary>
        public void Disconnect() {
            try {
                // Stops any scan still running, so a Disconnect during scanning also ends the
                // scan.
                StopScan();
                if (Service != null)
                    Service.Dispose();
                Service = null;
                Services = null;
            } catch (Exception e) {
                raiseError(BleErrors.DISCONNECT_FAIL, e.Message);
            }
            // Reset after the try, so the flag drops even if disposing the service threw. The four
            // characteristic fields are left as they were.
            _connected = false;
        }

        #endregion
        #region write/read
        /// <summary>
        /// Runs on the GATT callback thread. A zero-length value is ignored; otherwise the buffer
        /// is copied into a new array through a DataReader and passed to IndicateReceived.
        /// </summary>
        protected void indicateCharacteristicChanged(GattCharacteristic sender, GattValueChangedEventArgs eventArgs) {
            // Written to the console regardless of LogPath.
            Console.WriteLine(string.Format("characteristicChanged...Length={0}",
                eventArgs.CharacteristicValue.Length));

            if (eventArgs.CharacteristicValue.Length <= 0) {
                return;
            }

            var r = DataReader.FromBuffer(eventArgs.CharacteristicValue);
            byte[] input = new byte[eventArgs.CharacteristicValue.Length];
            r.ReadBytes(input);

            // Hex text with dashes for the log: bytes 0x01, 0xA2 become "01-A2".
            string strValue = BitConverter.ToString(input);
            writeLog("characteristicChanged..." + strValue);
            IndicateEventArgs ae = new IndicateEventArgs();
            ae.data = input;
            EventHandler<IndicateEventArgs> handler = IndicateReceived;
            if (handler != null) {
                handler(this, ae);
            }
        }

        /// <summary>
        /// Same steps as indicateCharacteristicChanged, ending in NotifyReceived instead.
        /// </summary>
        protected void notifyCharacteristicChanged(GattCharacteristic sender, GattValueChangedEventArgs eventArgs) {
            Console.WriteLine(string.Format("characteristicChanged...Length={0}",
                eventArgs.CharacteristicValue.Length));
            if (eventArgs.CharacteristicValue.Length <= 0) {
                return;
            }
            var r = DataReader.FromBuffer(eventArgs.CharacteristicValue);
            byte[] input = new byte[eventArgs.CharacteristicValue.Length];
            r.ReadBytes(input);

            string strValue = BitConverter.ToString(input);
            writeLog("characteristicChanged..." + strValue);

            NotifyEventArgs ae = new NotifyEventArgs();
            ae.data = input;
            EventHandler<NotifyEventArgs> handler = NotifyReceived;
            if (handler != null) {
                handler(this, ae);
            }
        }

        /// <summary>
        /// async void, so failures arrive only through BleError; the write status is logged, not
        /// raised.
        /// </summary>
        public async void Write(string s) {
            if (writeCharacteristic == null) {
                raiseError(BleErrors.NOT_WRITBLE, "no write characteristic");
                return;
            }
            try {
                var bs = Encoding.Unicode.GetBytes(s);
                // Converts the UTF-16 bytes to ASCII, where characters outside 0x00-0x7F become
                // '?': "A€" is sent as 0x41 0x3F. No terminator is appended.
                bs = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, bs);
                var buffer = CryptographicBuffer.CreateFromByteArray(bs);
                var result = await writeCharacteristic.WriteValueAsync(buffer);
                writeLog(string.Format("write result={0}", result));
            } catch (Exception e) {
                raiseError(BleErrors.WRITE_FAIL, e.Message);
            }
        }

        /// <summary>
        /// Sends the array unchanged; like the string overload, a status other than Success is only
        /// logged.
        /// </summary>
        public async void Write(byte[] data) {
            if (writeCharacteristic == null) {
                raiseError(BleErrors.NOT_WRITBLE, "no write characteristic");
                return;
            }
            try {
                var buffer = CryptographicBuffer.CreateFromByteArray(data);
                var result = await writeCharacteristic.WriteValueAsync(buffer);
                writeLog(string.Format("write result={0}", result));
            } catch (Exception e) {
                raiseError(BleErrors.WRITE_FAIL, e.Message);
            }
        }

        /// <summary>
        /// Returns null both when no read characteristic exists and when the read throws, so
        /// callers cannot tell these apart from the return value alone.
        /// </summary>
        public async Task<byte[]> Read() {
            if (readCharacteristic == null) {
                raiseError(BleErrors.NOT_READABLE, "no read characteristic");
                return null;
            }

            try {
                // Uncached forces a fresh read from the device instead of the system's cached
                // value.
                var result = await readCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                return result.Value.ToArray();

            } catch (Exception e) {
                raiseError(BleErrors.READ_FAIL, e.Message);
            }
            return null;
        }
        public async Task<string > ReadString() {
            if (readCharacteristic == null) {
                raiseError(BleErrors.NOT_READABLE, "no read characteristic");
                return null;
            }

            try {
                var result = await readCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                var data = result.Value.ToArray();
               // ASCII decoding maps bytes above 0x7F to '?': 0x48 0x69 gives "Hi", and 0x48 0xE9
               // gives "H?".
               return Encoding.ASCII.GetString(data);
            } catch (Exception e) {
                raiseError(BleErrors.READ_FAIL, e.Message);
            }
            return null;
        }
        public async Task<string> ReadUnicodeString() {
            if (readCharacteristic == null) {
                raiseError(BleErrors.NOT_READABLE, "no read characteristic");
                return null;
            }

            try {
                var result = await readCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                var data = result.Value.ToArray();
                // Little-endian UTF-16, two bytes per character: 0x48 0x00 0x69 0x00 gives "Hi",
                // and an odd trailing byte decodes to U+FFFD.
                return Encoding.Unicode.GetString(data);
            } catch (Exception e) {
                raiseError(BleErrors.READ_FAIL, e.Message);
            }
            return null;
        }
        #endregion

        #region internals
        /// <summary>
        /// Raises BleError synchronously on the caller's thread; with no subscriber, the error is
        /// dropped apart from anything the caller logged.
        /// </summary>
        private void raiseError(BleErrors code, string msg) {
            ErrorEventArgs e = new ErrorEventArgs();
            e.message = msg;
            e.code = code;
            EventHandler<ErrorEventArgs> handler = BleError;
            if (handler != null) {
                handler(this, e);
            }
        }
        /// <summary>
        /// Logs only the first service, using the synchronous GetAllCharacteristics.
        /// AttributeHandle is printed with at least two hex digits, so a handle of 12 is logged as
        /// 0x0C.
        /// </summary>
        private void dumpDevice() {
            if (Service == null)
                return;
            writeLog(string.Format("Service.Uuid...{0}", Service.Uuid));
            writeLog("Servicev.Device.Name..." + Service.Device.Name);
            IReadOnlyList<GattCharacteristic> characteristics = Service.GetAllCharacteristics();
            foreach (var c in characteristics) {
                writeLog("Characteristic...");
                writeLog("...AttributeHandle=0x" + c.AttributeHandle.ToString("X2"));
                writeLog(string.Format("...Properties={0}", c.CharacteristicProperties));
                writeLog(string.Format("...ProtectionLevel={0}", c.ProtectionLevel));
                writeLog(string.Format("...UUID={0}", c.Uuid));
            }
        }
        private static string getTimeStamp() {
            // Local time in yyyy/MM/dd,HH:mm:ss form; the comma separates the date from the time
            // within the log line.
            return DateTime.Now.ToString("yyyy/MM/dd,HH:mm:ss");
        }
        /// <summary>
        /// Opens, appends one CRLF-terminated line, and closes the file on every call, encoding the
        /// text as shift_jis. Any exception, including an unavailable encoding or an I/O error, is
        /// swallowed so logging cannot interrupt the Bluetooth flow.
        /// </summary>
        private void writeLog(string s) {
            if (_logPath != null) {
                try {
                    string line = getTimeStamp() + " " + s + "\r\n";
                    var sw = new StreamWriter(_logPath, true, Encoding.GetEncoding("shift_jis"));
                    sw.Write(line);
                    sw.Close();
                } catch (Exception) { }
            }
        }
        #endregion
    }
}
