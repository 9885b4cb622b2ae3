// Stand-in for the Cypress CyUSB library's device classes (not the real library): a listed
// device whose Tree.Tag is the CyUSBDevice, with one bulk OUT and one bulk IN endpoint.

using System;

namespace CyUSB
{
    public class DeviceTreeNode
    {
        public object Tag { get; set; }
    }

    public class USBDevice
    {
        public DeviceTreeNode Tree { get; } = new DeviceTreeNode();
    }

    public class CyUSBDevice : USBDevice
    {
        internal CyUSBDevice(PlayedDevice played)
        {
            Tree.Tag = this;
            BulkOutEndPt = new CyBulkEndPoint(played, false);
            BulkInEndPt = new CyBulkEndPoint(played, true);
        }

        public CyBulkEndPoint BulkOutEndPt { get; }
        public CyBulkEndPoint BulkInEndPt { get; }
    }

    public class CyBulkEndPoint
    {
        private readonly PlayedDevice _played;
        private readonly bool _isIn;

        internal CyBulkEndPoint(PlayedDevice played, bool isIn)
        {
            _played = played;
            _isIn = isIn;
        }

        // Milliseconds an IN transfer waits for the device's reply.
        public int TimeOut { get; } = 1000;

        // OUT: hands the first len bytes of buf to the device. IN: fills buf with up to len bytes
        // of the device's next reply and sets len to the count, or returns false with len 0 when
        // no reply comes within TimeOut. Fails when the device has been detached.
        public bool XferData(ref byte[] buf, ref int len, bool packetMode)
        {
            if (UsbStandIn.Attached != _played)
            {
                len = 0;
                return false;
            }
            if (!_isIn)
            {
                var count = Math.Min(len, buf.Length);
                var packet = new byte[count];
                Array.Copy(buf, packet, count);
                _played.Receive(packet);
                len = count;
                return true;
            }
            var reply = _played.TakeReply(TimeOut);
            if (reply == null)
            {
                len = 0;
                return false;
            }
            var copied = Math.Min(Math.Min(len, buf.Length), reply.Length);
            Array.Copy(reply, buf, copied);
            len = copied;
            return true;
        }
    }
}
