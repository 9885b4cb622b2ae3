/*
 * Frames M8 messages and carries them over a serial port. M8ClientDataHelper builds each frame as
 * a four-byte head, a command byte, a two-byte payload length high byte first, and the payload,
 * and it checks head and command on replies. M8ClientService opens the port, gathers incoming
 * bytes in a buffer, cuts them into complete frames and raises each one through DataReceived,
 * dropping stray bytes until a head is found.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RALNOVIA.UpdateAssistant.Services.M8
{
    internal class M8ClientDataHelper
    {
        public static readonly byte[] PACKET_HEAD = new byte[] { 0xA5, 0x5A, 0x78, 0x87 };
        /// <summary>
        /// Reads only the first four bytes, so the caller must hold at least four; the receive loop
        /// checks this.
        /// </summary>
        public static bool CheckPacketHead(List<byte> data)
        {
            if (data[0] == PACKET_HEAD[0] &&
                data[1] == PACKET_HEAD[1] &&
                data[2] == PACKET_HEAD[2] &&
                data[3] == PACKET_HEAD[3])
            {
                return true;
            }
            return false;
        }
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
        /// A payload {0x66, 0x88} with command c gives A5 5A 78 87 c 00 02 66 88. Only the low 16
        /// bits of the length are written, so a payload over 65535 bytes gets a wrapped length.
        /// </summary>
        public static byte[] BuildSendData(byte cmd, byte[] sendData)
        {
            var list = new List<byte>();
            list.AddRange(PACKET_HEAD);
            list.Add(cmd);
            list.Add((byte)(sendData.Length >> 8 & 0xFF));
            list.Add((byte)(sendData.Length & 0xFF));
            list.AddRange(sendData);
            return list.ToArray();
        }
    }

    internal class M8ClientService
    {
        public event Action<byte[]> DataReceived;
        private SerialPort _serialPort;
        /// <summary>
        /// Holds bytes not yet formed into a frame across events, and is only touched inside the
        /// synchronized handler.
        /// </summary>
        private List<byte> _receiveBuffer = new List<byte>();
        public M8ClientService()
        {
            _serialPort = new SerialPort
            {
                BaudRate = 1500000,
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                WriteTimeout = 1000,
                ReadTimeout = 1000,
                WriteBufferSize = 2048 * 1024,
                ReadBufferSize = 2048 * 1024,
            };
            _serialPort.DataReceived += OnDataReceived;
        }
        /// <summary>
        /// 数据接收
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        // 串口事件在线程池上运行，可能同时触发，读取和拆包需串行
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (sender is SerialPort serialPort)
            {
                // 读取所有可用数据
                int bytesToRead = serialPort.BytesToRead;
                if (bytesToRead == 0) return;

                byte[] buffer = new byte[bytesToRead];
                // Read can return fewer bytes than asked for, so only bytesRead of them are kept.
                int bytesRead = serialPort.Read(buffer, 0, bytesToRead);

                _receiveBuffer.AddRange(buffer.Take(bytesRead));

                while (_receiveBuffer.Count >= 4)
                {
                    // 检查头部
                    if (M8ClientDataHelper.CheckPacketHead(_receiveBuffer))
                    {
                        // 需要至少 7 字节数据来判断长度
                        if (_receiveBuffer.Count < 7)
                            break;

                        // 读取长度到 LENGTH 字节
                        int packetLength = ((_receiveBuffer[5] & 0xFF) << 8) | (_receiveBuffer[6] & 0xFF);

                        // The length covers the payload only, so the frame is 7 header bytes plus
                        // that length; length bytes 0x00 0x03 make a 10-byte frame.
                        int totalSize = 7 + packetLength;

                        // 判断是否足够一个完整包
                        if (_receiveBuffer.Count < totalSize)
                            break;

                        // 提取完整数据包并移除
                        byte[] result = _receiveBuffer.GetRange(0, totalSize).ToArray();
                        // The frame is removed before DataReceived runs, so the next pass starts
                        // at the following frame. Subscribers run on this thread while the lock is
                        // held.
                        _receiveBuffer.RemoveRange(0, totalSize);

                        // 交给后续处理
                        DataReceived?.Invoke(result);
                    }
                    else
                    {
                        // With no head at the front, one byte is dropped and the test repeats,
                        // which resynchronises after stray bytes.
                        _receiveBuffer.RemoveAt(0);
                    }
                }
            }
        }
        /// <summary>
        /// 启用例程
        /// </summary>
        public void Start(string portName)
        {
            _serialPort.PortName = portName;
            _serialPort.Open();
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SendData(byte[] data)
        {
            // Returns false instead of throwing when Write fails, for example on the 1 s write
            // timeout or a closed port; it returns true only after Write has returned.
            bool isSend = false;
            try
            {
                if (_serialPort != null)
                {
                    _serialPort.Write(data, 0, data.Length);
                    isSend = true;
                }
            }
            catch
            {
            }
            return isSend;
        }
        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            // Errors from Close are swallowed.
            try
            {
                _serialPort.Close();
            }
            catch
            {
            }
        }

    }
}
