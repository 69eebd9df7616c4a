using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PCManualScale.Common;
using Xunit;

namespace PCManualScale.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The program as shipped (its settings name /tmp/pcmanualscale and port 5020), with typed
        /// commands, weighs a load that the stand-in scale holds in the window.
        /// </summary>
        [Fact]
        public void TheStartWeighsEndToEnd()
        {
            using (Devices devices = new Devices("/tmp/pcmanualscale", 5020))
            using (Process program = Process.Start(new ProcessStartInfo("dotnet", "PCManualScale.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            }))
            {
                ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
                program.OutputDataReceived += (sender, e) => lines.Enqueue(e.Data);
                program.BeginOutputReadLine();
                Assert.True(SpinWait.SpinUntil(() => lines.Contains("scale online") && lines.Contains("PLC online"), 10000));

                program.StandardInput.WriteLine("start");
                Assert.True(SpinWait.SpinUntil(() => lines.Contains("zeroing done"), 5000));
                devices.Scale.Load = 12.5m;
                Assert.True(SpinWait.SpinUntil(() => lines.Contains("weighed: 12.5 kg"), 10000));
                //确认后关灯并置零扣重
                Assert.True(SpinWait.SpinUntil(() => lines.Contains("light: AllLightOFF") && devices.Scale.Shown == 0m, 5000));

                program.StandardInput.WriteLine("quit");
                Assert.True(program.WaitForExit(5000));
            }
        }

        [Fact]
        public void LogsLandInTheirFiles()
        {
            Log.GetIns().WriteErrorLog(new InvalidOperationException("scale port lost"), Log.LogType.Error, "LogTest");
            Log.GetIns().WriteReadmeLog(new ArrayList { "zero wait started" }, Log.LogType.Handshake, "LogTest");
            string prefix = Path.Combine(AppContext.BaseDirectory, "Log", "LogTest_");
            string day = DateTime.Now.ToString("yyyyMMdd");
            Assert.Contains("scale port lost", File.ReadAllText(prefix + "Error_" + day + ".log"));
            Assert.Contains("zero wait started", File.ReadAllText(prefix + "Handshake_" + day + ".log"));
        }
    }
}
