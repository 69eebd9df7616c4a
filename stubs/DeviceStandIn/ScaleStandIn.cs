// Stand-in for a device: the platform scale on a serial port. Not the real scale; it plays the
// R / Z / T commands that PlatformScaleBig sends so the program's own code runs against it.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// 计量秤替身：R 应答 ST+0012.5kg，Z/T 以当前载荷为零点(不应答)
    /// </summary>
    public class ScaleStandIn : IDisposable
    {
        private readonly SerialPort port;
        private decimal zero;

        /// <summary>秤上的毛重(KG)</summary>
        public decimal Load { get; set; }

        /// <summary>显示的净重(KG)</summary>
        public decimal Shown
        {
            get { return Load - zero; }
        }

        public ScaleStandIn(string portName)
        {
            port = new SerialPort(portName) { Encoding = Encoding.ASCII };
            port.Open();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    int command = port.ReadByte();
                    if (command == 'R')
                        port.Write("ST" + Shown.ToString("+0000.0;-0000.0", CultureInfo.InvariantCulture) + "kg\r\n");
                    else if (command == 'Z' || command == 'T')
                        zero = Load;
                }
            }
            catch (Exception)
            {
                //串口已关闭
            }
        }

        public void Dispose()
        {
            port.Dispose();
        }
    }
}
