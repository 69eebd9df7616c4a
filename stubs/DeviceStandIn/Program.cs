// Stand-in for the devices: starts the scale and the PLC stand-ins and takes typed commands.
using System;
using System.Globalization;

namespace DeviceStandIn
{
    public class Program
    {
        /// <summary>
        /// 参数：计量秤串口 PLC串口 Modbus端口
        /// </summary>
        public static void Main(string[] args)
        {
            ScaleStandIn scale = new ScaleStandIn(args[0]);
            PlcStandIn plc = new PlcStandIn();
            plc.ServeFatek(args[1]);
            plc.ServeModbus(int.Parse(args[2]));
            Console.WriteLine("devices ready: load <kg>, confirm, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                decimal kg;
                if (words.Length == 2 && words[0] == "load" && decimal.TryParse(words[1], NumberStyles.Number, CultureInfo.InvariantCulture, out kg))
                    scale.Load = kg;
                else if (words.Length == 1 && words[0] == "confirm")
                    plc.Confirm();
                else if (words.Length > 0)
                    Console.WriteLine("usage: load <kg> | confirm | quit");
            }
            plc.Dispose();
            scale.Dispose();
        }
    }
}
