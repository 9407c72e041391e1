using Windows.Devices.Enumeration;

namespace Dalvetra.Models
{
    /// <summary>
    /// One device found by the Bluetooth dialog's watcher; the list shows it by its name.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public DeviceInformation DeviceInformation { get; private set; }
        public string Id => DeviceInformation.Id;

        public BluetoothDeviceInfo(DeviceInformation deviceInformation)
        {
            DeviceInformation = deviceInformation;
        }

        public void Update(DeviceInformationUpdate deviceInformationUpdate)
        {
            DeviceInformation.Update(deviceInformationUpdate);
        }

        public override string ToString()
        {
            return DeviceInformation.Name;
        }
    }
}
