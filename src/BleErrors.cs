/*
 * Error codes carried by BluetoothLE's BleError event, stored as short and numbered upward from
 * 100 in declaration order.
 */
namespace BluesWinFormLib
{
    public enum BleErrors : short
    {
        ALREAY_SCANNING = 100,
        ALREDY_OPEN,
        NOT_READABLE,
        NOT_WRITBLE,
        SCAN_FAIL,
        STOP_FAIL,
        GET_PRIMARY_SERVICE,
        BLE_ANALYZE,
        NO_SERVICE,
        DISCONNECT_FAIL,
        WRITE_FAIL,
        READ_FAIL,
        CONNECT_FAIL,
        AUTO_CONFIG_FAIL
    }
}
