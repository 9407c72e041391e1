/*
 * Shows a dialog that lists Bluetooth association endpoints found by a DeviceWatcher and passes
 * the one the user clicks to a callback. The constructor sets the title and optional message,
 * makes the dialog its own DataContext, and starts the watcher with the caller's AQS filter.
 * Watcher events arrive off the UI thread, so the handlers in StartWatcher queue each change onto
 * the dialog's DispatcherQueue before touching ResultCollection. Clicking an item or the primary
 * button calls StopWatcher, which unhooks the handlers and stops the watcher. The Stopped handler
 * stays attached, and it hides the dialog.
 */
using System;
using System.Collections.ObjectModel;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

using Dalvetra.Models;
using Dalvetra.Utilities;

using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using Windows.ApplicationModel.Core;
using Windows.Foundation;


namespace Dalvetra.CustomControls
{
    public sealed partial class BluetoothDialogControl : ContentDialog
    {
        /// <summary>
        /// Items the dialog shows; StartWatcher's handlers change it only from DispatcherQueue
        /// callbacks, on the thread that owns the dialog.
        /// </summary>
        public ObservableCollection<BluetoothDeviceInfo> ResultCollection { get; private set; }
        /// <summary>
        /// Receives the chosen device's DeviceInformation; resultsListView_ItemClick calls it after
        /// stopping the watcher and hiding the dialog.
        /// </summary>
        private Action<DeviceInformation> onDone;
        private DeviceWatcher deviceWatcher;
        /// <summary>
        /// Handler delegates are kept in fields so StopWatcher can unsubscribe the same instances;
        /// a fresh lambda would not match, and the original would stay attached.
        /// </summary>
        private TypedEventHandler<DeviceWatcher, DeviceInformation> handlerAdded;
        private TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> handlerUpdated;
        private TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> handlerRemoved;
        private TypedEventHandler<DeviceWatcher, Object> handlerEnumCompleted;
        private TypedEventHandler<DeviceWatcher, Object> handlerStopped;

        public BluetoothDialogControl(string title, string msg, string aqsFilter, System.Action<DeviceInformation> callback)
        {
            InitializeComponent();
            // A dialog shows only in a XamlRoot; it opens over the main window, as the message boxes do.
            this.XamlRoot = MessageBoxUtil.XamlRoot;
            ResultCollection = new ObservableCollection<BluetoothDeviceInfo>();
            
            this.Title = title;
            // An empty message collapses the text block instead of leaving a blank line; msg is
            // read with Length directly, so it must not be null.
            if (0 < msg.Length)
            {
                this.message.Text = msg;
            }
            else
            {
                this.message.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            
            // Lets bindings that use the DataContext resolve properties of this dialog, such as
            // ResultCollection.
            this.DataContext = this;
            this.onDone = callback;
            // Discovery begins at construction, not when the dialog is shown.
            StartWatcher(aqsFilter);
        }
        private void StartWatcher(string aqsFilter)
        {
            // Clearing first keeps a restarted watcher from showing entries left from an earlier
            // run.
            ResultCollection.Clear();
            // Extra endpoint properties fetched with each result: the device address and whether
            // it is connected.
            String[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
            deviceWatcher = DeviceInformation.CreateWatcher(aqsFilter, requestedProperties, DeviceInformationKind.AssociationEndpoint);
            
            // Hook up handlers for the watcher events before starting the watcher            
            handlerAdded = (watcher, deviceInfo) =>
            {                                
                // Added is raised off the UI thread; TryEnqueue moves the insert to the dialog's
                // dispatcher at low priority, because an ObservableCollection that feeds UI must
                // be changed on that thread.
                this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    ResultCollection.Add(new BluetoothDeviceInfo(deviceInfo));
                });
            };
            deviceWatcher.Added += handlerAdded;

            handlerUpdated = (watcher, deviceInfoUpdate) =>
            {
                this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    // Linear search by Id; an update for a device not in the list is ignored.
                    foreach (BluetoothDeviceInfo bleDeviceInfo in ResultCollection)
                    {
                        if (bleDeviceInfo.Id == deviceInfoUpdate.Id)
                        {
                            bleDeviceInfo.Update(deviceInfoUpdate);
                            break;
                        }
                    }
                });                
            };
            deviceWatcher.Updated += handlerUpdated;

            handlerRemoved = (watcher, deviceInfoUpdate) =>
            {
                this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    foreach (BluetoothDeviceInfo bleDeviceInfo in ResultCollection)
                    {
                        if (bleDeviceInfo.Id == deviceInfoUpdate.Id)
                        {
                            ResultCollection.Remove(bleDeviceInfo);
                            // break leaves the foreach right after Remove, which matters because
                            // changing a collection while enumerating it throws.
                            break;
                        }
                    }
                });
            };
            deviceWatcher.Removed += handlerRemoved;

            // StopWatcher never unhooks this handler, so stopping the watcher is what closes the
            // dialog.
            handlerStopped = (watcher, obj) =>
            {
                this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    this.Hide();
                });                
            };
            deviceWatcher.Stopped += handlerStopped;

            // Start comes only after every handler is attached, so no early Added events are
            // missed.
            deviceWatcher.Start();
        }

        /// <summary>
        /// Builds its own filter, unpaired Bluetooth devices named AC-D2, joined with AND. Its
        /// handlers change ResultCollection on the watcher's thread with no DispatcherQueue step,
        /// and it attaches no Stopped handler.
        /// </summary>
        private void StartWatcher2ElectricBoogaloo()
        {
            ResultCollection.Clear();
            
            string aqsFilter = BluetoothDevice.GetDeviceSelectorFromPairingState(false);
            aqsFilter = aqsFilter + " AND " + BluetoothDevice.GetDeviceSelectorFromDeviceName("AC-D2");
            String[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
            deviceWatcher = DeviceInformation.CreateWatcher(aqsFilter, requestedProperties, DeviceInformationKind.AssociationEndpoint);

            // Hook up handlers for the watcher events before starting the watcher

            handlerAdded = (watcher, deviceInfo) =>
            {
                ResultCollection.Add(new BluetoothDeviceInfo(deviceInfo));
            };
            deviceWatcher.Added += handlerAdded;

            handlerUpdated = (watcher, deviceInfoUpdate) =>
            {
                foreach (BluetoothDeviceInfo bleDeviceInfo in ResultCollection)
                {
                    if (bleDeviceInfo.Id == deviceInfoUpdate.Id)
                    {
                        bleDeviceInfo.Update(deviceInfoUpdate);
                        break;
                    }
                }
            };
            deviceWatcher.Updated += handlerUpdated;


            handlerRemoved = (watcher, deviceInfoUpdate) =>
            {
                foreach (BluetoothDeviceInfo bleDeviceInfo in ResultCollection)
                {
                    if (bleDeviceInfo.Id == deviceInfoUpdate.Id)
                    {
                        ResultCollection.Remove(bleDeviceInfo);
                        break;
                    }
                }
            };
            deviceWatcher.Removed += handlerRemoved;

            deviceWatcher.Start();
        }
        /// <summary>
        /// Does nothing if no watcher has been created.
        /// </summary>
        private void StopWatcher()
        {
            if (null != deviceWatcher)
            {
                // First unhook all event handlers except the stopped handler. This ensures our
                // event handlers don't get called after stop, as stop won't block for any "in flight" 
                // event handler calls.  We leave the stopped handler as it's guaranteed to only be called
                // once and we'll use it to know when the query is completely stopped. 
                deviceWatcher.Added -= handlerAdded;
                deviceWatcher.Updated -= handlerUpdated;
                deviceWatcher.Removed -= handlerRemoved;
                deviceWatcher.EnumerationCompleted -= handlerEnumCompleted;

                // Stop is called only while the watcher is running (Started or
                // EnumerationCompleted), so a repeated call, or one after stopping, skips it.
                if (DeviceWatcherStatus.Started == deviceWatcher.Status ||
                    DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    deviceWatcher.Stop();
                }
            }
        }
        
        /// <summary>
        /// Same steps as StopWatcher, on the shared deviceWatcher field, whichever start method
        /// created it.
        /// </summary>
        private void StopWatcher2ElectricBoogaloo()
        {
            if (null != deviceWatcher)
            {
                // First unhook all event handlers except the stopped handler. This ensures our
                // event handlers don't get called after stop, as stop won't block for any "in flight" 
                // event handler calls.  We leave the stopped handler as it's guaranteed to only be called
                // once and we'll use it to know when the query is completely stopped. 
                deviceWatcher.Added -= handlerAdded;                
                deviceWatcher.Updated -= handlerUpdated;
                deviceWatcher.Removed -= handlerRemoved;
                deviceWatcher.EnumerationCompleted -= handlerEnumCompleted;

                if (DeviceWatcherStatus.Started == deviceWatcher.Status ||
                    DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    deviceWatcher.Stop();
                }
            }
        }


        /// <summary>
        /// Stopping here leads to the dialog hiding through the Stopped handler; onDone is not
        /// called.
        /// </summary>
        private void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            StopWatcher();
        }

        private void resultsListView_ItemClick(object sender, ItemClickEventArgs e)
        {
            this.StopWatcher();
            this.Hide();
            // ClickedItem is an element of ResultCollection, so the cast gets the
            // BluetoothDeviceInfo whose DeviceInformation goes to the callback.
            BluetoothDeviceInfo result = (BluetoothDeviceInfo)e.ClickedItem;
            onDone(result.DeviceInformation);
        }
    }
}
