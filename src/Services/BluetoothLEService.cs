/*
 * Connects to a Bluetooth LE peripheral described by a JSON config and exchanges hex-encoded bytes
 * with it through one GATT characteristic. ConnectBotBLE parses the names and the 16-bit service
 * and characteristic ids, then either retries the cached device or starts an advertisement
 * watcher. A matching advertisement leads to BleConnectDevice, which subscribes to notifications
 * on the first matching characteristic whose descriptor write succeeds. Notifications append hex
 * text to SerialRxBuf, which ReadBotBLE hands out as a JSON string literal, and WriteBotBLE turns
 * hex text back into bytes. BleConnectCount and SerialReadCount act as generation counters, so
 * delayed timeout callbacks from earlier attempts return without effect.
 */
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Devices.Radios;
using Dalvetra.Utilities;

namespace Dalvetra.Services
{
    public class BluetoothLEService
    {
        /// <summary>
        /// Bumped by every delivered read and every newly pending read; the 200 ms read timeout
        /// fires only if it still holds the value captured when that timer started.
        /// </summary>
        private int SerialReadCount { get; set; } = 0;
        /// <summary>
        /// Callback of a pending read; set when no data was buffered and cleared once data or the
        /// empty reply is delivered.
        /// </summary>
        private Action<string>? OnRead { get; set; }
        private BluetoothLEAdvertisementWatcher? BleAdvertiseWatcher { get; set; }
        private BluetoothLEDevice? BleDevice { get; set; }
        private GattCharacteristic? BleGattCharacteristic { get; set; }
        /// <summary>
        /// Bumped by each scan start, each name match and each successful subscription, so any
        /// delayed failure check captured earlier sees a mismatch and returns.
        /// </summary>
        private int BleConnectCount { get; set; } = 0;
        /// <summary>
        /// Received bytes as two uppercase hex digits each, e.g. bytes 0x0A and 0xFF accumulate as
        /// "0AFF".
        /// </summary>
        private string SerialRxBuf { get; set; } = string.Empty;
        private string[] BleNames { get; set; } = { };
        private bool BleReconnect { get; set; }
        private bool RobotConnected { get; set; }
        private int BleMinRSSI { get; set; }
        private string _connectedRobotName = "Unknown Robot";
        private string ConnectedRobotName
        {
            get => _connectedRobotName;
            set
            {
                if (value == "F-BLE")
                {
                    _connectedRobotName = "F-BLE AC-D2";
                }
                else
                {
                    _connectedRobotName = value;
                }
            }
        }
        private Guid[] BleServiceUUIDs { get; set; } = { };
        private Guid[] BleCharacteristicUUIDs { get; set; } = { };
        /// <summary>
        /// Result callback for the current connect call; BleConnectDone invokes it once and then
        /// clears it, so later success or failure paths report nothing more.
        /// </summary>
        private Action<bool>? BleConnectDoneHandler { get; set; }

        /// <summary>
        /// Returns true only when the default adapter's radio is on; shows a prompt when it is off
        /// and returns false on any exception raised while querying the adapter or radio.
        /// </summary>
        private async Task<bool> CheckBluetoothLowEnergyState(bool ble)
        {
            try
            {
                BluetoothAdapter btAdapter = await BluetoothAdapter.GetDefaultAsync();
                Radio btRadio = await btAdapter.GetRadioAsync();
                if (btRadio.State != RadioState.On)
                {
                    MessageBoxUtil.MessageBox("Bluetooth Status", "Please turn on Bluetooth in order to continue.");
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Declared async void, so every failure, including bad hex or a malformed config, is
        /// caught and reported as onDone(false) rather than thrown to the caller.
        /// </summary>
        public async void ConnectBotBLE(JsonObject config, Action<bool> onDone)
        {
            try
            {
                BleConnectDoneHandler = onDone;
                // Set when names or UUIDs differ from the previous call; a change drops the cached
                // device even in reconnect mode.
                bool isNewJSRobotInfo = false;
                // Stops any running watcher and detaches the old characteristic's handler before
                // the new config replaces the fields.
                DisconnectBleRobot();
                if (!config.ContainsKey("names") || !config.ContainsKey("services") || !config.ContainsKey("characteristics"))
                {
                    ConnectBLEFailed(true);
                    return;
                }
                BleReconnect = config.ContainsKey("reconnect") ? config.GetNamedBoolean("reconnect") : false;
                // Timeout in seconds, only used by the scan path below; a config value overrides
                // it and the cast truncates, e.g. 7.9 becomes 7.
                int timeout = BleReconnect ? 1 : 20;
                if (config.ContainsKey("timeout"))
                {
                    timeout = (int)config.GetNamedNumber("timeout");
                }
                // RSSI is in dBm and usually negative; without minRSSI the minimum is the lowest
                // value, so no advertisement is filtered out by its signal.
                BleMinRSSI = (config.ContainsKey("minRSSI")) ? (int)config.GetNamedNumber("minRSSI") : int.MinValue;
                string[] names = JsonArrayToStringArray(config.GetNamedArray("names"));
                if (!BleNames.SequenceEqual(names))
                {
                    isNewJSRobotInfo = true;
                }
                BleNames = names;
                string[] serviceStrs = JsonArrayToStringArray(config.GetNamedArray("services"));
                // Previous arrays are kept only to detect a change after the new ones are built.
                var oldUUIDs = BleServiceUUIDs;
                BleServiceUUIDs = new Guid[serviceStrs.Length];
                for (int i = 0; i < serviceStrs.Length; i++)
                {
                    // Each entry is parsed as hexadecimal and expanded to a full UUID on the
                    // Bluetooth base, e.g. "180F" gives 0000180F-0000-1000-8000-00805F9B34FB;
                    // values above FFFF overflow and end in the catch.
                    BleServiceUUIDs[i] = BluetoothUuidHelper.FromShortId(Convert.ToUInt16(serviceStrs[i], 16));
                }
                if (!oldUUIDs.SequenceEqual(BleServiceUUIDs))
                {
                    isNewJSRobotInfo = true;
                }
                string[] characteristicStrs = JsonArrayToStringArray(config.GetNamedArray("characteristics"));
                oldUUIDs = BleCharacteristicUUIDs;
                BleCharacteristicUUIDs = new Guid[characteristicStrs.Length];
                for (int i = 0; i < characteristicStrs.Length; i++)
                {
                    BleCharacteristicUUIDs[i] = BluetoothUuidHelper.FromShortId(Convert.ToUInt16(characteristicStrs[i], 16));
                }
                if (!oldUUIDs.SequenceEqual(BleCharacteristicUUIDs))
                {
                    isNewJSRobotInfo = true;
                }
                // Reconnect mode skips the radio check and its prompt.
                if (!BleReconnect && !await CheckBluetoothLowEnergyState(true))
                {
                    ConnectBLEFailed(true);
                    return;
                }
                if (isNewJSRobotInfo || !BleReconnect)
                {
                    this.BleDevice?.Dispose();
                    this.BleDevice = null;
                }
                // Reconnect mode never scans: with no cached device BleConnectDevice returns false
                // at once; on success it has already reported true, so the second report here
                // finds no handler.
                if (BleReconnect)
                {
                    bool connected = await BleConnectDevice();
                    BleConnectDone(connected);
                    return;
                }
                StartWatcher();
                // E.g. with a count of 4 this attempt captures 5; a name match raises it to 6, so
                // the check after the timeout returns instead of reporting failure.
                int lastConnectCount = ++BleConnectCount;
                await Task.Delay(timeout * 1000).ContinueWith(t =>
                {
                    if (BleConnectCount != lastConnectCount)
                    {
                        return;
                    }
                    ConnectBLEFailed(false);
                });
            }
            catch
            {
                ConnectBLEFailed(true);
            }
        }

        /// <summary>
        /// With buffered data it answers at once, e.g. "0AFF" is delivered as "\"0AFF\"" with
        /// quotes included; otherwise it stores the callback, and only the first pending call
        /// starts a timer, later ones just replace the callback.
        /// </summary>
        public void ReadBotBLE(Action<string> onDone)
        {
            try
            {
                if (SerialRxBuf.Length > 0)
                {
                    SerialReadCount++;
                    string status = JsonValue.CreateStringValue(SerialRxBuf).Stringify();
                    SerialRxBuf = "";
                    OnRead = null;
                    onDone(status);
                }
                else
                {
                    if (OnRead == null)
                    {
                        int lastReadCount = ++SerialReadCount;
                        // After 200 ms without data the pending caller receives "''"; the timer
                        // does nothing if data was delivered meanwhile or a newer read bumped the
                        // count.
                        Task.Delay(200).ContinueWith(t =>
                        {
                            if (OnRead == null || SerialReadCount != lastReadCount)
                            {
                                return;
                            }
                            OnRead("''");
                            OnRead = null;
                        });
                    }
                    OnRead = onDone;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads buf as pairs of hex digits; the loop runs Length/2 times, so "0A1" writes only
        /// 0x0A. A non-hex pair throws, which disconnects and reports failure.
        /// </summary>
        public async void WriteBotBLE(string buf, Action<bool, string> onDone)
        {
            try
            {
                if (BleGattCharacteristic != null)
                {
                    var writer = new DataWriter();
                    for (int i = 0; i < buf.Length / 2; i++)
                    {
                        byte value = Convert.ToByte(buf.Substring(i * 2, 2), 16);
                        writer.WriteByte(value);
                    }
                    IBuffer valueToSend = writer.DetachBuffer();
                    var result = await BleGattCharacteristic.WriteValueAsync(valueToSend);
                    // The flag reflects the GATT write status; the message text is the same
                    // whether or not it succeeded.
                    onDone(result == GattCommunicationStatus.Success, "Ble Success");
                }
                else
                {
                    onDone(false, "");
                }
            }
            catch (Exception e)
            {
                DisconnectBleRobot();
                onDone(false, "");
                return;
            }
        }

        private void BleConnectDone(bool status)
        {
            BleConnectDoneHandler?.Invoke(status);
            BleConnectDoneHandler = null;
        }

        /// <summary>
        /// Stops scanning and detaches notifications but keeps BleDevice, which a later
        /// reconnect-mode call can reuse.
        /// </summary>
        public void DisconnectBleRobot()
        {
            StopWatcher();
            if (this.BleGattCharacteristic != null)
            {
                this.BleGattCharacteristic.ValueChanged -= Characteristic_ValueChanged;
            }
            this.BleGattCharacteristic = null;
        }

        /// <summary>
        /// Tears down the watcher and subscription, then reports false to the pending connect
        /// callback, if any.
        /// </summary>
        private void ConnectBLEFailed(bool isRobotConnected)
        {
            DisconnectBleRobot();
            BleConnectDone(false);
        }

        private string[] JsonArrayToStringArray(JsonArray jsonArray)
        {
            List<string> list = new List<string>();
            for (uint i = 0; i < jsonArray.Count; i++)
            {
                list.Add(jsonArray.GetStringAt(i));
            }
            return list.ToArray();
        }

        /// <summary>
        /// The advertised local name is cut at its first NUL, compared case-insensitively with each
        /// configured name, and accepted only if the signal is at least BleMinRSSI.
        /// </summary>
        private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            short rssi = eventArgs.RawSignalStrengthInDBm;
            string deviceName = "";
            for (int i = 0; i < eventArgs.Advertisement.LocalName.Length; i++)
            {
                if (eventArgs.Advertisement.LocalName[i] == '\0')
                {
                    break;
                }
                deviceName += eventArgs.Advertisement.LocalName[i];
            }
            foreach (string name in BleNames)
            {
                if (String.Equals(deviceName, name, StringComparison.OrdinalIgnoreCase) && rssi >= BleMinRSSI)
                {
                    ConnectedRobotName = name;
                    // Bumping the count cancels the scan timeout and starts a 10 s limit for this
                    // connection attempt.
                    int lastConnectCount = ++BleConnectCount;
                    Task.Delay(10000).ContinueWith(t =>
                    {
                        if (BleConnectCount != lastConnectCount)
                        {
                            return;
                        }
                        ConnectBLEFailed(true);
                    });
                    // Detaching during the awaits keeps further advertisements from starting
                    // parallel connections; the handler is reattached only if this attempt fails.
                    watcher.Received -= OnAdvertisementReceived;
                    this.BleDevice?.Dispose();
                    this.BleDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress);
                    if (await BleConnectDevice())
                    {
                        return;
                    }
                    watcher.Received += OnAdvertisementReceived;
                }
            }
        }

        /// <summary>
        /// StopWatcher removes this handler before calling Stop, so only stops it did not request
        /// are reported as a failed connection.
        /// </summary>
        private void OnAdvertisementWatcherStopped(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementWatcherStoppedEventArgs eventArgs)
        {
            ConnectBLEFailed(true);
        }
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Each notification appends its bytes as hex; if a read is waiting, ReadBotBLE is
            // re-entered to deliver the buffer immediately.
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            while (reader.UnconsumedBufferLength > 0)
            {
                SerialRxBuf += $"{reader.ReadByte():X2}";
            }
            if (OnRead != null)
            {
                ReadBotBLE(OnRead);
            }
        }

        /// <summary>
        /// Tries every service matching a configured service UUID and every characteristic matching
        /// a configured characteristic UUID; on the first successful Notify descriptor write it
        /// subscribes, bumps BleConnectCount to cancel the pending timeout, stops scanning and
        /// reports true.
        /// </summary>
        private async Task<bool> BleConnectDevice()
        {
            try
            {
                if (this.BleDevice == null)
                {
                    return false;
                }

                var services = await BleDevice.GetGattServicesAsync();
                if (services.Status == GattCommunicationStatus.Success)
                {
                    foreach (GattDeviceService s in services.Services)
                    {
                        foreach (Guid uuid in this.BleServiceUUIDs)
                        {
                            if (s.Uuid != uuid)
                            {
                                continue;
                            }
                            var characteristics = await s.GetCharacteristicsAsync();
                            foreach (GattCharacteristic characteristic in characteristics.Characteristics)
                            {
                                foreach (Guid charUuid in this.BleCharacteristicUUIDs)
                                {
                                    if (characteristic.Uuid != charUuid)
                                    {
                                        continue;
                                    }
                                    this.BleGattCharacteristic = characteristic;
                                    var descriptorStatus = await this.BleGattCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                                    if (descriptorStatus == GattCommunicationStatus.Success)
                                    {
                                        this.BleGattCharacteristic.ValueChanged += Characteristic_ValueChanged;
                                        BleConnectCount++;
                                        StopWatcher();
                                        BleConnectDone(true);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            // Any failure releases and clears the cached device, so a later reconnect must scan
            // again.
            this.BleDevice?.Dispose();
            this.BleDevice = null;
            return false;
        }

        /// <summary>
        /// Active scanning also requests scan responses, which can carry the local name matched
        /// above; errors are swallowed, so a watcher that fails to start shows up only as the scan
        /// timeout.
        /// </summary>
        private void StartWatcher()
        {
            try
            {
                ConnectedRobotName = "Unknown Robot";
                StopWatcher();
                BleAdvertiseWatcher = new BluetoothLEAdvertisementWatcher();
                BleAdvertiseWatcher.ScanningMode = BluetoothLEScanningMode.Active;
                BleAdvertiseWatcher.Received += OnAdvertisementReceived;
                BleAdvertiseWatcher.Stopped += OnAdvertisementWatcherStopped;
                BleAdvertiseWatcher.Start();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Detaches both handlers before Stop so stopping raises no failure report; with no watcher
        /// it returns at once, so repeated calls are harmless.
        /// </summary>
        private void StopWatcher()
        {
            try
            {
                if (BleAdvertiseWatcher == null)
                {
                    return;
                }
                BleAdvertiseWatcher.Received -= OnAdvertisementReceived;
                BleAdvertiseWatcher.Stopped -= OnAdvertisementWatcherStopped;
                BleAdvertiseWatcher.Stop();
                BleAdvertiseWatcher = null;
            }
            catch (Exception e)
            {

            }
        }
    }
}
