using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DeviceStandIn;
using PCManualScale.Common.DeviceService;
using PCManualScale.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCManualScale.Tests
{
    /// <summary>
    /// The stand-in scale and PLC on their own socat pty pairs (dir/scale, dir/plc), and the shipped
    /// settings pointed at them.
    /// </summary>
    public sealed class Devices : IDisposable
    {
        public readonly string Dir;
        public readonly ScaleStandIn Scale;
        public PlcStandIn Plc = new PlcStandIn();
        private readonly List<Process> socats = new List<Process>();

        static Devices()
        {
            //每个计量秤与 IO 模板的轮询循环终身占用线程池线程，测试进程中会越积越多
            ThreadPool.SetMinThreads(64, 64);
        }

        public Devices(string dir = null, int modbusPort = 0)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("pcmanualscale").FullName;
            Directory.CreateDirectory(Dir);
            foreach (string name in new[] { "scale", "plc" })
            {
                File.Delete(Path.Combine(Dir, name));
                File.Delete(Path.Combine(Dir, name + "-device"));
                socats.Add(Process.Start("socat", string.Format("pty,raw,echo=0,link={0}/{1} pty,raw,echo=0,link={0}/{1}-device", Dir, name)));
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(Dir, name)) && File.Exists(Path.Combine(Dir, name + "-device")), 5000));
            }
            Scale = new ScaleStandIn(Path.Combine(Dir, "scale-device"));
            Plc.ServeFatek(Path.Combine(Dir, "plc-device"));
            Plc.ServeModbus(modbusPort);
        }

        /// <summary>SystemSetting.xml as shipped, on these ports, with short times.</summary>
        public SystemSetting Setting(decimal weightStableTimes)
        {
            SystemSetting setting = Program.Load<SystemSetting>("SystemSetting.xml");
            setting.ScaleSerialPort.PortName = Path.Combine(Dir, "scale");
            setting.PLCSerialPort.PortName = Path.Combine(Dir, "plc");
            setting.PlatformScaleModel.ZeroStableTimes = 0;
            setting.PlatformScaleModel.WeightStableTimes = weightStableTimes;
            return setting;
        }

        /// <summary>DeviceService.xml as shipped, on this Modbus port.</summary>
        public DeviceService Service()
        {
            DeviceService service = Program.Load<DeviceService>("DeviceService.xml");
            service.Port = Plc.ModbusPort;
            return service;
        }

        public void Dispose()
        {
            Scale.Dispose();
            Plc.Dispose();
            foreach (Process socat in socats)
            {
                socat.Kill();
                socat.WaitForExit();
            }
        }
    }
}
