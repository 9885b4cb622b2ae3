/*
 * Builds fixed 512-byte M9 frames and moves them over the bulk endpoints of the first CyUSB device
 * found. A frame carries the same four-byte head as M8, a command byte, a four-byte length high
 * byte first, and the payload padded with zeros. SendData and ReadData each do one bulk transfer
 * and report failure as false.
 */
using CyUSB;
using System;
using System.Collections.Generic;
using System.Linq;
namespace RALNOVIA.UpdateAssistant.Services.M9
{
    internal class M9ClientDataHelper
    {
        public static readonly byte[] PACKET_HEAD = new byte[] { 0xA5, 0x5A, 0x78, 0x87 };
        public static bool CheckPacket(byte[] data, byte cmd)
        {
            if (data[4] == cmd &&
                data[0] == PACKET_HEAD[0] &&
                data[1] == PACKET_HEAD[1] &&
                data[2] == PACKET_HEAD[2] &&
                data[3] == PACKET_HEAD[3])
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The header is 9 bytes, so a payload under 504 bytes fits and is zero-padded: 10 bytes
        /// give 19, then 493 zeros. A longer payload keeps only its first 503 bytes while the
        /// length field still holds its full size, so every frame is 512 bytes.
        /// </summary>
        public static byte[] BuildSendData(byte cmd, params byte[] sendData)
        {
            int packetSize = 512;
            var list = new List<byte>();
            list.AddRange(PACKET_HEAD);
            list.Add(cmd);
            list.Add((byte)(sendData.Length >> 24 & 0xFF));
            list.Add((byte)(sendData.Length >> 16 & 0xFF));
            list.Add((byte)(sendData.Length >> 8 & 0xFF));
            list.Add((byte)(sendData.Length & 0xFF));
            if (sendData.Length < (packetSize - 8))
            {
                list.AddRange(sendData);
                list.AddRange(new byte[packetSize - list.Count]);
            }
            else
            {
                list.AddRange(sendData.Take(packetSize - 9));
            }
            return list.ToArray();
        }
    }
    internal class M9ClientService
    {
        private readonly USBDeviceList UsbDeviceList;
        private CyUSBDevice _cyUSBDevice;
        public M9ClientService()
        {
            UsbDeviceList = new USBDeviceList(0x01);
        }

        /// <summary>
        /// Keeps the first device whose Tree.Tag is a CyUSBDevice. If there is none, _cyUSBDevice
        /// stays null and later transfers return false through their catch.
        /// </summary>
        public void Start()
        {
            foreach (USBDevice device in this.UsbDeviceList)
            {
                if (device.Tree.Tag is CyUSBDevice cyUSBDevice)
                {
                    this._cyUSBDevice = cyUSBDevice;
                    return;
                }
            }
        }
        public bool SendData(byte[] data)
        {
            int length = data.Length;
            bool result = false;
            try
            {
                result = this._cyUSBDevice.BulkOutEndPt.XferData(ref data, ref length, false);
            }
            catch (Exception)
            {
            }
            return result;
        }

        public bool ReadData(ref byte[] data)
        {
            bool result = false;
            int xferCount = 512;
            // Callers always get a new 512-byte array, and the byte count that XferData reports is
            // not passed back.
            data = new byte[512];
            try
            {
                result = this._cyUSBDevice.BulkInEndPt.XferData(ref data, ref xferCount, false);
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
