/*
 * Holds a display name with a device selector, either a DeviceClass or a selector string plus an
 * information kind. New instances start with Unknown kind and DeviceClass.All.
 */
using Windows.Devices.Enumeration;

namespace Dalvetra.Models
{
    public class DeviceSelectorInfo
    {
        public string DisplayName { get; set; }
        public DeviceClass DeviceClassSelector { get; set; }
        public DeviceInformationKind Kind { get; set; }
        public string Selector { get; set; }

        public DeviceSelectorInfo()
        {
            this.Kind = DeviceInformationKind.Unknown;
            this.DeviceClassSelector = DeviceClass.All;
        }
    }
}
