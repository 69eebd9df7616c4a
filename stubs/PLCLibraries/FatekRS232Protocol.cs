// Replaces an outside Fatek RS232 library that no package serves. Written from its callers
// (PLCManualScale): only the members they use, doing the real protocol work over System.IO.Ports.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using FatekRS232DeviceService.NetWork.ReceiveEvent;
using MBDeviceService.Operation.NetWork;

namespace FatekRS232DeviceService.NetWork.ReceiveEvent
{
    /// <summary>PLC 应答：键为十进制地址</summary>
    public delegate void PLCRespondHandler(object sender, Dictionary<string, string> pointValue);
}

namespace FatekRS232DeviceService
{
    /// <summary>
    /// Fatek 串口协议：STX 站号 指令 数据 校验 ETX；一次一个请求，无应答时事件送出空字典
    /// </summary>
    public class FatekRS232Protocol
    {
        /// <summary>读取完成：键为十进制地址，值为 "1"/"0"</summary>
        public event PLCRespondHandler ReadSeriesDataComplete;
        /// <summary>写入完成：键为起始地址，值为错误码("0" 为成功)</summary>
        public event PLCRespondHandler WriteSeriesDataComplete;
        private SerialPort serialPort;
        private readonly object requestLock = new object();

        public void ReadSeriesData(NetServer netServer, CommandCode code, string address, int length)
        {
            int start = int.Parse(address);
            string reply = Request(netServer, code, length.ToString("X2") + "X" + start.ToString("D4"));
            Dictionary<string, string> pointValue = new Dictionary<string, string>();
            if (reply != null && reply[0] == '0')
            {
                for (int i = 0; i < length && i + 1 < reply.Length; i++)
                    pointValue[(start + i).ToString()] = reply[i + 1].ToString();
            }
            if (ReadSeriesDataComplete != null)
                ReadSeriesDataComplete(this, pointValue);
        }

        public void WriteSeriesData(NetServer netServer, CommandCode code, string address, string[] values)
        {
            int start = int.Parse(address);
            string reply = Request(netServer, code, values.Length.ToString("X2") + "Y" + start.ToString("D4") + string.Concat(values));
            Dictionary<string, string> pointValue = new Dictionary<string, string>();
            if (reply != null)
                pointValue[start.ToString()] = reply.Substring(0, 1);
            if (WriteSeriesDataComplete != null)
                WriteSeriesDataComplete(this, pointValue);
        }

        /// <summary>
        /// 发送一帧，返回应答的数据部分(首字符为错误码)；约 1 秒无应答或应答有误时返回 null
        /// </summary>
        private string Request(NetServer netServer, CommandCode code, string data)
        {
            lock (requestLock)
            {
                try
                {
                    if (serialPort == null)
                    {
                        serialPort = new SerialPort(netServer.PortName, netServer.BaudRate, (Parity)netServer.Parity, netServer.DataBits, (StopBits)netServer.StopBits);
                        serialPort.Encoding = Encoding.ASCII;
                        serialPort.ReadTimeout = 1000;
                        serialPort.Open();
                    }
                    serialPort.DiscardInBuffer();
                    string head = "\x02" + netServer.StationNo.ToString("X2") + (code == CommandCode.RS ? "44" : "45");
                    serialPort.Write(head + data + Checksum(head + data) + "\x03");
                    string reply = serialPort.ReadTo("\x03");
                    reply = reply.Substring(reply.LastIndexOf('\x02'));
                    if (reply.Length < 8 || !reply.StartsWith(head) || Checksum(reply.Substring(0, reply.Length - 2)) != reply.Substring(reply.Length - 2))
                        return null;
                    return reply.Substring(5, reply.Length - 7);
                }
                catch (Exception)
                {
                    //连接失败或超时：关闭串口，下次请求重新打开
                    if (serialPort != null)
                        serialPort.Dispose();
                    serialPort = null;
                    return null;
                }
            }
        }

        /// <summary>从 STX 到数据末尾所有字节之和的低字节，两位十六进制</summary>
        private static string Checksum(string text)
        {
            return (text.Sum(c => c) & 0xFF).ToString("X2");
        }
    }
}
