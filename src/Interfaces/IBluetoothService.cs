/*
 * Declares the state a Bluetooth service keeps for two kinds of link. An RFCOMM link has its
 * service, socket, receive buffer, read count and read callback. A Bluetooth LE link has its
 * advertisement watcher, device, GATT characteristic, connect count, reconnect flag, minimum RSSI,
 * name filters, service and characteristic UUIDs, and a completion callback that takes a Boolean.
 */
using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;

using Microsoft.UI.Xaml.Controls;


namespace Dalvetra.Interfaces
{    
    public interface IBluetoothService
    {
        string SerialRxBuf { get; set; }
        int SerialReadCount { get; set; }
        Action<string> OnRead { get; set; }
        RfcommDeviceService SppService { get; set; }
        StreamSocket SppSocket { get; set; }
        BluetoothLEAdvertisementWatcher BleAdvertiseWatcher { get; set; }
        BluetoothLEDevice BleDevice { get; set; }
        GattCharacteristic BleGattCharacteristic { get; set; }
        Int32 BleConnectCount { get; set; }
        Boolean BleReconnect { get; set; }
        Int32 BleMinRSSI { get; set; }
        String[] BleNames { get; set; }
        Guid[] BleServiceUUIDs { get; set; }
        Guid[] BleCharacteristicUUIDs { get; set; }
        Action<Boolean> BleConnectDoneHandler { get; set; }
    }
}
