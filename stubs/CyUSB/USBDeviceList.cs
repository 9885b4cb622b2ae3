// Stand-in for the Cypress CyUSB library's device list (not the real library): the devices
// attached through UsbStandIn when the list is created.

using System.Collections;
using System.Collections.Generic;

namespace CyUSB
{
    public class USBDeviceList : IEnumerable<USBDevice>
    {
        private readonly List<USBDevice> _devices = new List<USBDevice>();

        // deviceClass is the driver filter; the stand-in lists its one played device for any.
        public USBDeviceList(byte deviceClass)
        {
            var played = UsbStandIn.Attached;
            if (played != null)
            {
                _devices.Add(new CyUSBDevice(played));
            }
        }

        public IEnumerator<USBDevice> GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
