// Stand-in for a device: the weighing station's PLC, reached over Modbus TCP (functions 02 and 15)
// or over the Fatek RS232 link (commands 44 and 45). Not the real PLC; inputs X0.. and coils Y0..
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
    /// <summary>
    /// PLC 替身：输入 0 为重量确认按钮，线圈 0..4 为红、绿、黄、条码成功、条码失败灯
    /// </summary>
    public class PlcStandIn : IDisposable
    {
        /// <summary>离散输入(X)</summary>
        public readonly bool[] Inputs = new bool[16];
        /// <summary>线圈(Y)</summary>
        public readonly bool[] Coils = new bool[16];
        private TcpListener listener;
        private SerialPort fatekPort;

        /// <summary>Modbus 监听端口</summary>
        public int ModbusPort
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// 按下重量确认按钮约 1.5 秒
        /// </summary>
        public void Confirm()
        {
            Inputs[0] = true;
            Task.Delay(1500).ContinueWith(t => Inputs[0] = false);
        }

        /// <summary>
        /// 在本机回环地址上提供 Modbus TCP(端口 0 时由系统分配)
        /// </summary>
        public void ServeModbus(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => ServeModbusClient(client));
                }
            });
        }

        private void ServeModbusClient(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] header = new byte[7];
                    while (stream.ReadAtLeast(header, 7, false) == 7)
                    {
                        byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                        stream.ReadExactly(pdu);
                        byte[] reply = ModbusReply(pdu);
                        header[4] = (byte)((reply.Length + 1) >> 8);
                        header[5] = (byte)(reply.Length + 1);
                        stream.Write(header.Concat(reply).ToArray());
                    }
                }
            }
            catch (Exception)
            {
                //连接已断开
            }
        }

        private byte[] ModbusReply(byte[] pdu)
        {
            int start = (pdu[1] << 8) | pdu[2], count = (pdu[3] << 8) | pdu[4];
            // The quantity is not checked, so a count of 0 is answered with an empty bit field,
            // whereas under the Modbus standard a device answers exception code 03 for a quantity
            // outside 1 to 2000.
            if (pdu[0] == 2 && start + count <= Inputs.Length)
            {
                byte[] reply = new byte[2 + (count + 7) / 8];
                reply[0] = 2;
                reply[1] = (byte)(reply.Length - 2);
                for (int i = 0; i < count; i++)
                {
                    if (Inputs[start + i])
                        reply[2 + i / 8] |= (byte)(1 << (i % 8));
                }
                return reply;
            }
            // The byte-count field in pdu[5] is not compared with the coil count, and a count of 0
            // is accepted; under the Modbus standard a device answers exception code 03 in both
            // cases.
            if (pdu[0] == 15 && start + count <= Coils.Length)
            {
                for (int i = 0; i < count; i++)
                    Coils[start + i] = ((pdu[6 + i / 8] >> (i % 8)) & 1) == 1;
                PrintLamps();
                return pdu.Take(5).ToArray();
            }
            //异常应答：01 非法功能，02 非法地址
            return new byte[] { (byte)(pdu[0] | 0x80), (byte)(pdu[0] == 2 || pdu[0] == 15 ? 2 : 1) };
        }

        /// <summary>
        /// 在串口上提供 Fatek 协议
        /// </summary>
        public void ServeFatek(string portName)
        {
            fatekPort = new SerialPort(portName) { Encoding = Encoding.ASCII };
            fatekPort.Open();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string frame = fatekPort.ReadTo("\x03");
                        string reply = FatekReply(frame.Substring(frame.LastIndexOf('\x02')));
                        fatekPort.Write(reply + Checksum(reply) + "\x03");
                    }
                }
                catch (Exception)
                {
                    //串口已关闭
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 帧：STX 站号(2) 指令(2) 数据 校验(2)；应答为 STX 站号 指令 错误码 数据
        /// </summary>
        private string FatekReply(string frame)
        {
            string head = frame.Substring(0, 5);
            try
            {
                if (Checksum(frame.Substring(0, frame.Length - 2)) == frame.Substring(frame.Length - 2))
                {
                    string command = frame.Substring(3, 2) + frame[7];
                    int count = Convert.ToInt32(frame.Substring(5, 2), 16), start = int.Parse(frame.Substring(8, 4));
                    if (command == "44X")
                        return head + "0" + string.Concat(Inputs.Skip(start).Take(count).Select(x => x ? '1' : '0'));
                    if (command == "45Y")
                    {
                        for (int i = 0; i < count; i++)
                            Coils[start + i] = frame[12 + i] == '1';
                        PrintLamps();
                        return head + "0";
                    }
                }
            }
            catch (Exception)
            {
                //格式错误
            }
            return head + "4";
        }

        private static string Checksum(string text)
        {
            return (text.Sum(c => c) & 0xFF).ToString("X2");
        }

        private void PrintLamps()
        {
            Console.WriteLine("lamps: " + string.Join(",", Coils.Take(5).Select(c => c ? 1 : 0)));
        }

        public void Dispose()
        {
            if (listener != null)
                listener.Stop();
            if (fatekPort != null)
                fatekPort.Dispose();
        }
    }
}
