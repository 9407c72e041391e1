/*
 * Manages one classic Bluetooth serial (RFCOMM Serial Port) link to a device picked by name. It
 * pairs and unpairs devices through a picker dialog, connects, runs a background read loop, and
 * sends writes. The cached adapter and radio, the open service and socket, the receive buffer and
 * one waiting reader are shared by all methods. ConnectBotClassic must report success before reads
 * or writes have a socket, and CleanupRfcommSpp ends the session and its read loop. The public
 * methods are async void, so callers cannot await them and get results only through their onDone
 * callbacks.
 */
using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Rfcomm;
using Microsoft.UI.Xaml.Controls;
using Windows.Networking.Sockets;
using Windows.Data.Json;
using System.Threading.Tasks;
using Dalvetra.CustomControls;
using Windows.Devices.Radios;
using Dalvetra.Utilities;

namespace Dalvetra.Services
{
    public class BluetoothClassicService
    {
        /// <summary>
        /// Service and socket of the current connection. ConnectBotClassic sets them and
        /// CleanupRfcommSpp disposes and clears them; the read loop runs only while SppSocket is
        /// non-null.
        /// </summary>
        private RfcommDeviceService? SppService { get; set; } = null;
        private StreamSocket? SppSocket { get; set; } = null;

        /// <summary>
        /// Characters received by the read loop that no reader has taken yet; each delivery in
        /// ReadBotClassic empties it.
        /// </summary>
        private string SerialRxBuf { get; set; } = string.Empty;
        /// <summary>
        /// Raised on every delivery and on every new wait, so a pending 200 ms timeout can tell
        /// whether its wait was already answered.
        /// </summary>
        private int SerialReadCount { get; set; } = 0;
        /// <summary>
        /// At most one waiting reader. A later ReadBotClassic call while one waits replaces it, and
        /// it is cleared once it has been called.
        /// </summary>
        private Action<string>? OnRead { get; set; } = null;

        /// <summary>
        /// Looked up once on first use and reused by every later state check.
        /// </summary>
        private BluetoothAdapter? BluetoothAdapter { get; set; } = null;
        private Radio? Radio { get; set; } = null;

        /// <summary>
        /// Returns true only when the default adapter's radio reports On. An off radio, or any
        /// exception such as there being no adapter, returns false.
        /// </summary>
        private async Task<bool> CheckBluetoothClassicState(bool ble)
        {
            try
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'BluetoothAdapter.GetDefaultAsync()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                BluetoothAdapter ??= await BluetoothAdapter.GetDefaultAsync();
                Radio ??= await BluetoothAdapter.GetRadioAsync();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'BluetoothAdapter.GetDefaultAsync()' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                if (Radio.State == RadioState.On)
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        private async void PairToDevice(DeviceInformation deviceInfo)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.PairAsync()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            DevicePairingResult result = await deviceInfo.Pairing.PairAsync();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.PairAsync()' is unsupported on: 'ios', 'maccatalyst', 'tvos'

            // AlreadyPaired also counts as success, so picking a device that is already paired
            // still shows the success message.
            if (result.Status == DevicePairingResultStatus.Paired || result.Status == DevicePairingResultStatus.AlreadyPaired)
            {
                MessageBoxUtil.MessageBox("Bluetooth Pairing Status", "The Bluetooth device was successfully paired.");
            }
            else
            {
                MessageBoxUtil.MessageBox("Bluetooth Pairing Status", "There was an error while pairing to the device.");
            }
        }

        /// <summary>
        /// Shows a picker limited to unpaired devices, narrowed by name when btName is not empty,
        /// and pairs whichever device the user picks through PairToDevice. With the radio off it
        /// returns without any message.
        /// </summary>
        public async void PairDevice(string btName = "")
        {
            try
            {
                if (await CheckBluetoothClassicState(false))
                {
                    string dialogTitle = "Pair with Bluetooth Device";
                    if (btName.Length > 0)
                    {
                        dialogTitle = $"Bluetooth pair with {btName}";
                    }

                    string description = "Make sure your device is on and ready to pair.";

                    string btFilter = BluetoothDevice.GetDeviceSelectorFromPairingState(false);
                    if (btName.Length > 0)
                    {
                        // Selectors are AQS strings, so joining them with AND keeps only devices
                        // that are both unpaired and named btName.
                        btFilter += " AND " + BluetoothDevice.GetDeviceSelectorFromDeviceName(btName);
                    }
                    BluetoothDialogControl btDialog = new BluetoothDialogControl(dialogTitle, description, btFilter, PairToDevice);
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.CustomPairing' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    await btDialog.ShowAsync();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.CustomPairing' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtil.MessageBox("Bluetooth Pairing Status", "There was an error while pairing to the device.");
            }
        }

        private async void UnpairToDevice(DeviceInformation deviceInfo)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.Unpair()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            DeviceUnpairingResult result = await deviceInfo.Pairing.UnpairAsync();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.Unpair()' is unsupported on: 'ios', 'maccatalyst', 'tvos'

            // Any status other than Unpaired, including AlreadyUnpaired, is shown as an error.
            if (result.Status == DeviceUnpairingResultStatus.Unpaired)
            {
                MessageBoxUtil.MessageBox("Bluetooth Unpairing Status", "The Bluetooth device was successfully unpaired.");
            }
            else
            {
                MessageBoxUtil.MessageBox("Bluetooth Unpairing Status", "There was an error while unpairing to the device.");
            }
        }

        /// <summary>
        /// Unlike PairDevice, it does not check the radio first and lists only paired devices. An
        /// empty btName shows every paired device.
        /// </summary>
        public async void UnpairDevice(string btName = "")
        {
            try
            {
                string dialogTitle = "Unpair a Bluetooth Device";
                if (btName.Length > 0)
                {
                    dialogTitle = $"Bluetooth unpair with {btName}";
                }

                string description = "";

                string btFilter = BluetoothDevice.GetDeviceSelectorFromPairingState(true);
                if (btName.Length > 0)
                {
                    btFilter += " AND " + BluetoothDevice.GetDeviceSelectorFromDeviceName(btName);
                }
                BluetoothDialogControl btDialog = new BluetoothDialogControl(dialogTitle, description, btFilter, UnpairToDevice);
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.CustomPairing' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                await btDialog.ShowAsync();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'DeviceInformationPairing.CustomPairing' is unsupported on: 'ios', 'maccatalyst', 'tvos'

            }
            catch (Exception ex)
            {
                MessageBoxUtil.MessageBox("Bluetooth Unpairing Status", "There was an error while unpairing to the device.");
            }
        }

        /// <summary>
        /// Disposing the socket makes the read loop's pending LoadAsync fail, and clearing
        /// SppSocket stops the loop from starting another read, so calling this ends a running
        /// session.
        /// </summary>
        public void CleanupRfcommSpp()
        {
            if (SppSocket != null)
            {
                SppSocket.Dispose();
            }
            if (SppService != null)
            {
                SppService.Dispose();
            }
            SppService = null;
            SppSocket = null;
        }

        /// <summary>
        /// Reports connect success or failure once through onDone, then keeps running as the read
        /// loop for the life of the socket, so the returned work lasts until the connection closes.
        /// </summary>
        public async void ConnectBotClassic(string btName, Action<bool> onDone)
        {
            // Drops any previous connection first, so its read loop ends before the new socket is
            // stored.
            CleanupRfcommSpp();

            if (!await CheckBluetoothClassicState(false))
            {
                onDone(false);
                return;
            }

            bool connectReported = false;
            try
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'DeviceInformation.FindAllAsync(string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                // Lists every RFCOMM Serial Port service and requests the AepId property, which
                // identifies the device that offers each service.
                var devices =
                        await DeviceInformation.FindAllAsync(RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort), new[] {
                            "System.Devices.AepService.AepId"
                        });
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'DeviceInformation.FindAllAsync(string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                int numMatchingDevices = 0;
                foreach (DeviceInformation deviceInfo in devices)
                {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'DeviceInformation.CreateFromIdAsync(string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    // Service entries do not carry the device's own name, so the owning device is
                    // looked up by its AepId and its Name is compared without regard to case.
                    DeviceInformation device = await DeviceInformation.CreateFromIdAsync((string)deviceInfo.Properties["System.Devices.AepService.AepId"]);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'DeviceInformation.CreateFromIdAsync(string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                    if (string.Equals(device.Name, btName, StringComparison.OrdinalIgnoreCase))
                    {
                        // On the second name match it stops: it asks the user to unpair the
                        // extras, opens the unpair picker over all paired devices, and reports
                        // failure.
                        if (numMatchingDevices > 0) 
                        {
                            MessageBoxUtil.MessageBox("Bluetooth Connect", $"Multiple {btName} devices were detected. Please unpair all but one device in order to continue.");
                            UnpairDevice();
                            onDone(false);
                            return;
                        }

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RfcommDeviceService.FromIdAsync(string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                        // The service is opened from the service entry's Id, not from the device's
                        // Id.
                        RfcommDeviceService service = await RfcommDeviceService.FromIdAsync(deviceInfo.Id);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RfcommDeviceService.FromIdAsync(string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                        // we can't allow "blind" connects based on name alone because we could have 2 available on different channels
                        // so as it currently stands, Dalvetra implicitly requires you to have only 1 BotArm paired in order to use Classic mode
                        SppService = service;
                        numMatchingDevices++;
                    }
                }
                // If no serial service belongs to a device named btName, failure is reported and
                // no socket is created.
                if (numMatchingDevices == 0)
                {
                    onDone(false);
                    return;
                }

                SppSocket = new StreamSocket();

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'StreamSocket.ConnectAsync(HostName, string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                // Connects to the host and service name that the RFCOMM service advertises. A
                // failure here goes to the catch and is reported as false.
                await SppSocket.ConnectAsync(SppService.ConnectionHostName, SppService.ConnectionServiceName);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'StreamSocket.ConnectAsync(HostName, string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                // if ve made it this far, we should be good?
                onDone(true);
                // Set right after success is reported, so the catch below cannot report a second,
                // contradictory result.
                connectReported = true;


                // Reads one byte at a time and appends it to SerialRxBuf. If a reader is waiting,
                // it gets the buffer at once; otherwise the text stays buffered for the next
                // ReadBotClassic call.
                DataReader reader = new DataReader(SppSocket.InputStream);
                while (SppSocket != null)
                {
                    await reader.LoadAsync(1);
                    SerialRxBuf += reader.ReadString(1);
                    if (OnRead != null)
                    {
                        ReadBotClassic(OnRead);
                    }
                }
                reader = null;
            }
            catch
            {
                // Once the connect was reported, a closed socket only ends the read loop.
                if (!connectReported)
                {
                    onDone(false);
                }
            }
        }

        /// <summary>
        /// Hands the caller what has been received as a JSON string literal, or waits for data.
        /// Example: with SerialRxBuf holding AB, SerialReadCount rises by one, onDone gets "AB"
        /// with its quotes, and the buffer and waiting reader are cleared.
        /// </summary>
        public void ReadBotClassic(Action<string> onDone)
        {
            try
            {
                if (SerialRxBuf.Length > 0)
                {
                    SerialReadCount += 1;

                    // Stringify escapes quotes and control characters, so the caller receives one
                    // JSON string even for raw serial bytes.
                    string buf = JsonValue.CreateStringValue(SerialRxBuf).Stringify();


                    SerialRxBuf = "";
                    OnRead = null;

                    onDone(buf);
                }
                else
                {
                    // A timeout is armed only when no reader was already waiting, so repeated
                    // calls while waiting share the first call's deadline.
                    if (OnRead == null)
                    {
                        // Example: the count is 4, so lastReadCount and SerialReadCount become 5.
                        // If a byte arrives within 200 ms, delivery raises the count to 6 and the
                        // timeout does nothing. If none arrives, the count is still 5 and the
                        // waiting reader gets two single quotes instead.
                        int lastReadCount = ++SerialReadCount;

                        Task.Delay(200).ContinueWith(t =>
                        {
                            if (OnRead != null && SerialReadCount == lastReadCount)
                            {
                                OnRead("''");
                                OnRead = null;
                            }
                        });
                    }
                    // Stored after the timeout is armed; the read loop delivers through it when
                    // the next byte arrives.
                    OnRead = onDone;
                }

            }
            catch (Exception ex)
            {

            }

        }

        /// <summary>
        /// Encodes buf with the DataWriter's default UTF-8 encoding and sends it on the open
        /// socket. onDone gets true once WriteAsync completes, and false when no socket is open or
        /// the write throws; its string is always empty.
        /// </summary>
        public async void WriteBotClassic(string buf, Action<bool, string> onDone)
        {
            try
            {
                if (SppSocket != null)
                {

                    DataWriter writer = new DataWriter();
                    writer.WriteString(buf);

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'StreamSocket.OutputStream' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    // The writer is not bound to a stream, so DetachBuffer takes its bytes as one
                    // buffer for the socket's output stream.
                    await SppSocket.OutputStream.WriteAsync(writer.DetachBuffer());
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'StreamSocket.OutputStream' is unsupported on: 'ios', 'maccatalyst', 'tvos'

                    onDone(true, "");
                }
                else
                {
                    onDone(false, "");
                }



            }
            catch (Exception ex)
            {
                onDone(false, "");
            }
        }
    }
}
