// Stand-in for a USB device behind the Cypress CyUSB library (not the real library or device).
// A test plays the device: it subclasses PlayedDevice and calls UsbStandIn.Attach. Until then
// no device is listed.

using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CyUSB
{
    public static class UsbStandIn
    {
        private static readonly object Gate = new object();
        private static PlayedDevice _attached;

        // The device now plugged in, or null.
        public static PlayedDevice Attached
        {
            get
            {
                lock (Gate)
                {
                    return _attached;
                }
            }
        }

        // Plugs the device in (unplugging any other first). USBDeviceList objects created from
        // now on list it.
        public static void Attach(PlayedDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            lock (Gate)
            {
                _attached = device;
            }
        }

        // Unplugs the device. Transfers on its endpoints fail from now on.
        public static void Detach()
        {
            lock (Gate)
            {
                _attached = null;
            }
        }
    }

    // A device played by a test. Each packet written to the bulk OUT endpoint is passed to
    // Receive; each read of the bulk IN endpoint takes the next packet given to Reply, waiting up
    // to the endpoint's TimeOut for one.
    public abstract class PlayedDevice
    {
        private readonly BlockingCollection<byte[]> _replies = new BlockingCollection<byte[]>();

        // Called on the transferring thread with a copy of each OUT packet.
        protected internal abstract void Receive(byte[] packet);

        // Queues a packet for the next IN transfer. Safe from any thread.
        protected void Reply(byte[] packet)
        {
            _replies.Add((byte[])packet.Clone());
        }

        internal byte[] TakeReply(int timeoutMs)
        {
            return _replies.TryTake(out var packet, timeoutMs) ? packet : null;
        }
    }
}
