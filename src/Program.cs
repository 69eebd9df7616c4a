/*
 * Console front end for the weighing station. It loads both XML configurations, builds the scale
 * and the IO template, and wires their events: the scale's range checks set the status lights, the
 * PLC confirm button stops weighing, and a finished upload turns the lights off and tares. Typed
 * commands then drive the scale or the lights until "quit" or the end of input. After that,
 * WindowsClose is set.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using PCManualScale.Common.DeviceService;
using PCManualScale.CustomIOTemplate;
using PCManualScale.CustomScale;
using PCManualScale.Model;

namespace PCManualScale
{
    /// <summary>
    /// 手动称重站启动程序：读取配置，创建计量秤与 IO 模板并连接，接受键入的命令
    /// </summary>
    public class Program
    {
        /// <summary>键入命令说明</summary>
        private const string Commands = "commands: start, stop, tare, light <name>, quit";

        public static void Main(string[] args)
        {
            SystemSetting systemSetting = Load<SystemSetting>("SystemSetting.xml");
            DeviceService deviceService = Load<DeviceService>("DeviceService.xml");

            PlatformScaleBig scale = CreateScale(systemSetting);
            ManualScale manualScale = CreateIOTemplate(systemSetting, deviceService);

            // Nullable, so the first reading is always printed, because null differs from any
            // weight or state.
            decimal? weight = null;
            bool? scaleState = null;
            //实时重量与计量台状态只在变化时显示
            scale.ERealWeight += w =>
            {
                if (weight != w)
                {
                    weight = w;
                    Console.WriteLine("weight: {0} kg", w);
                }
            };
            scale.ERealState += state =>
            {
                if (scaleState != state)
                {
                    scaleState = state;
                    Console.WriteLine(state ? "scale online" : "scale offline");
                }
            };
            // No change filter is needed here because PLCState raises its event only on a change.
            manualScale.EPLCState += state => Console.WriteLine(state ? "PLC online" : "PLC offline");
            scale.EZeroingCompleted += state => Console.WriteLine("zeroing done");
            scale.EWeightInRange += state =>
            {
                Console.WriteLine("weight in range");
                manualScale.ChangeWeighingLightSignal(WeighingLightSignalEnum.GreenLight);
            };
            scale.EWeightOverRange += state =>
            {
                Console.WriteLine("weight over range");
                manualScale.ChangeWeighingLightSignal(WeighingLightSignalEnum.RedLight);
            };
            scale.EWeightUnderRange += state =>
            {
                Console.WriteLine("weight under range");
                manualScale.ChangeWeighingLightSignal(WeighingLightSignalEnum.YellowLight);
            };
            //任务确认后关灯，计量秤置零扣重
            scale.EWeightUpLoadCompleted += w =>
            {
                Console.WriteLine("weighed: {0} kg", w);
                manualScale.ChangeWeighingLightSignal(WeighingLightSignalEnum.AllLightOFF);
                scale.WeighingT();
            };
            // ManualScale raises this only when the button goes from released to pressed, so
            // holding it stops weighing once.
            manualScale.EWeightConfirm += state => scale.WeighingStop();
            manualScale.EWeighingLightSignalEnd += signal => Console.WriteLine("light: {0}", signal);

            Console.WriteLine(Commands);
            string line;
            // The loop ends on "quit", even with surrounding spaces, or when standard input closes
            // and ReadLine returns null.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                WeighingLightSignalEnum signal;
                // Enum.TryParse is case-sensitive and also accepts numbers: "light 1" gives
                // GreenLight, while "light 9" parses but fails IsDefined and falls through to the
                // branch that lists the names.
                if (words.Length == 0)
                    continue;
                else if (words[0] == "start")
                    scale.WeighingStart();
                else if (words[0] == "stop")
                    scale.WeighingStop();
                else if (words[0] == "tare")
                    scale.WeighingT();
                else if (words[0] == "light" && words.Length == 2 && Enum.TryParse(words[1], out signal) && Enum.IsDefined(signal))
                    manualScale.ChangeWeighingLightSignal(signal);
                else if (words[0] == "light")
                    Console.WriteLine("lights: " + string.Join(", ", Enum.GetNames<WeighingLightSignalEnum>()));
                else
                    Console.WriteLine(Commands);
            }
            manualScale.WindowsClose = true;
        }

        /// <summary>
        /// 创建计量秤(开始轮询)并套用配置的计量参数
        /// </summary>
        public static PlatformScaleBig CreateScale(SystemSetting systemSetting)
        {
            PlatformScaleBig scale = new PlatformScaleBig(systemSetting.ScaleSerialPort);
            scale.platformScaleModel = systemSetting.PlatformScaleModel;
            return scale;
        }

        /// <summary>
        /// 创建 IOTemplate 指定的 IO 模板：PLCManualScale(Fatek RS232)，否则 IOManualScale(Modbus TCP)
        /// </summary>
        public static ManualScale CreateIOTemplate(SystemSetting systemSetting, DeviceService deviceService)
        {
            // Exact, case-sensitive match, so any other value, including null from a missing
            // element, selects IOManualScale.
            if (systemSetting.IOTemplate == "PLCManualScale")
                return new PLCManualScale(systemSetting, deviceService);
            return new IOManualScale(systemSetting, deviceService);
        }

        /// <summary>
        /// 读取程序目录下的 XML 配置
        /// </summary>
        public static T Load<T>(string fileName)
        {
            // The path is relative to the program folder, not the working directory. A missing
            // file throws FileNotFoundException and malformed XML throws
            // InvalidOperationException, neither caught in Main.
            using (FileStream stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, fileName)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
