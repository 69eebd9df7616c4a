// Replaces an outside Modbus TCP library that no package serves. Written from its callers
// (IOManualScale): only the members they use, doing the real protocol work over TcpClient.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using MBDeviceService.Operation;

namespace MBDeviceService.Operation
{
    /// <summary>
    /// Modbus 功能码
    /// </summary>
    public enum CommandCode
    {
        /// <summary>02 读离散输入</summary>
        ReadInCoil = 2,
        /// <summary>15 写多个线圈</summary>
        WriteOutMultiCoil = 15
    }
}

namespace MBDeviceService
{
    /// <summary>
    /// Modbus TCP 客户端：每次请求一个连接，应答经完成事件送出，无应答时为空字典
    /// </summary>
    public class ModbusProtocol
    {
        /// <summary>读取完成：键为十进制地址，值为 "1"/"0"</summary>
        public event Action<object, Dictionary<string, string>> ReadSeriesDataComplete;
        /// <summary>写入完成：键为起始地址，值 "0" 为成功，否则为异常码</summary>
        public event Action<object, Dictionary<string, string>> WriteSeriesDataComplete;

        public void ReadSeriesData(string ip, int port, string stationNo, CommandCode code, string address, int length)
        {
            int start = int.Parse(address);
            byte[] reply = Request(ip, port, stationNo, new byte[] { (byte)code, (byte)(start >> 8), (byte)start, (byte)(length >> 8), (byte)length });
            Dictionary<string, string> pointValue = new Dictionary<string, string>();
            if (reply != null && reply[0] == (byte)code)
            {
                for (int i = 0; i < length && 2 + i / 8 < reply.Length; i++)
                    pointValue[(start + i).ToString()] = ((reply[2 + i / 8] >> (i % 8)) & 1).ToString();
            }
            if (ReadSeriesDataComplete != null)
                ReadSeriesDataComplete(this, pointValue);
        }

        public void WriteSeriesData(string ip, int port, string stationNo, CommandCode code, string address, string[] values)
        {
            int start = int.Parse(address);
            byte[] pdu = new byte[6 + (values.Length + 7) / 8];
            pdu[0] = (byte)code;
            pdu[1] = (byte)(start >> 8);
            pdu[2] = (byte)start;
            pdu[3] = (byte)(values.Length >> 8);
            pdu[4] = (byte)values.Length;
            pdu[5] = (byte)(pdu.Length - 6);
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == "1")
                    pdu[6 + i / 8] |= (byte)(1 << (i % 8));
            }
            byte[] reply = Request(ip, port, stationNo, pdu);
            Dictionary<string, string> pointValue = new Dictionary<string, string>();
            if (reply != null)
                pointValue[start.ToString()] = reply[0] == (byte)code ? "0" : reply[1].ToString();
            if (WriteSeriesDataComplete != null)
                WriteSeriesDataComplete(this, pointValue);
        }

        /// <summary>
        /// 发送一个 PDU 并返回应答 PDU；连不上或 1 秒内无应答时返回 null
        /// </summary>
        private byte[] Request(string ip, int port, string stationNo, byte[] pdu)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(ip, port).Wait(1000))
                        return null;
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 1000;
                    byte[] frame = new byte[7 + pdu.Length];
                    frame[5] = (byte)(pdu.Length + 1);
                    frame[6] = byte.Parse(stationNo);
                    pdu.CopyTo(frame, 7);
                    stream.Write(frame, 0, frame.Length);
                    byte[] header = new byte[7];
                    stream.ReadExactly(header);
                    byte[] reply = new byte[((header[4] << 8) | header[5]) - 1];
                    stream.ReadExactly(reply);
                    return reply;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
