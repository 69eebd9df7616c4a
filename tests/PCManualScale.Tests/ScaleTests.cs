using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using PCManualScale.CustomScale;
using PCManualScale.Model;
using Xunit;

namespace PCManualScale.Tests
{
    /// <summary>
    /// PlatformScaleBig against the stand-in scale. The shipped window is 12..13 kg net, the zero
    /// band -0.2..0.2 kg; the tests set the zero wait and range debounce to 0 s.
    /// </summary>
    public class ScaleTests
    {
        private static PlatformScaleBig NewScale(Devices devices, decimal weightStableTimes)
        {
            return Program.CreateScale(devices.Setting(weightStableTimes));
        }

        [Fact]
        public void LiveWeightFollowsTheScaleAndGoesOfflineWithoutData()
        {
            using (Devices devices = new Devices())
            {
                ConcurrentQueue<decimal> weights = new ConcurrentQueue<decimal>();
                ConcurrentQueue<bool> states = new ConcurrentQueue<bool>();
                PlatformScaleBig scale = NewScale(devices, 0);
                scale.ERealWeight += weights.Enqueue;
                scale.ERealState += states.Enqueue;
                devices.Scale.Load = 12.5m;
                Assert.True(SpinWait.SpinUntil(() => weights.Contains(12.5m), 3000));
                Assert.Contains(true, states);
                Assert.DoesNotContain(false, states);
                devices.Scale.Dispose();
                Assert.True(SpinWait.SpinUntil(() => states.Contains(false), 5000));
            }
        }

        [Fact]
        public void WeighingCycleZeroesJudgesAndConfirmsByTheHold()
        {
            using (Devices devices = new Devices())
            {
                ConcurrentQueue<string> events = new ConcurrentQueue<string>();
                PlatformScaleBig scale = NewScale(devices, 2);
                scale.EZeroingCompleted += state =>
                {
                    events.Enqueue("zeroed");
                    devices.Scale.Load = 12.5m;
                };
                scale.EWeightInRange += state => events.Enqueue("in range");
                scale.EWeightUpLoadCompleted += weight => events.Enqueue("weighed " + weight);
                scale.WeighingStart();
                Assert.True(SpinWait.SpinUntil(() => events.Count == 3, 5000));
                Assert.Equal(new[] { "zeroed", "in range", "weighed 12.5" }, events);
            }
        }

        [Fact]
        public void WeighingStopCancelsDuringTheZeroWaitThenReportsOnce()
        {
            using (Devices devices = new Devices())
            {
                ConcurrentQueue<decimal> weighed = new ConcurrentQueue<decimal>();
                decimal weight = -1;
                bool zeroed = false;
                PlatformScaleBig scale = NewScale(devices, 0);
                scale.ERealWeight += w => weight = w;
                scale.EZeroingCompleted += state => zeroed = true;
                scale.EWeightUpLoadCompleted += weighed.Enqueue;
                devices.Scale.Load = 5m;
                Assert.True(SpinWait.SpinUntil(() => weight == 5m, 3000));
                scale.WeighingStart();
                Thread.Sleep(500);
                scale.WeighingStop();
                //取消的计量在零点后不再继续
                devices.Scale.Load = 0m;
                Thread.Sleep(1000);
                Assert.False(zeroed);
                Assert.Empty(weighed);

                scale.WeighingStart();
                Assert.True(SpinWait.SpinUntil(() => zeroed, 3000));
                devices.Scale.Load = 5m;
                Assert.True(SpinWait.SpinUntil(() => weight == 5m, 3000));
                scale.WeighingStop();
                scale.WeighingStop();
                Assert.Equal(new[] { 5m }, weighed);
            }
        }

        [Fact]
        public void TareZeroesByCommandAndWhileMeteringUnlessManual()
        {
            using (Devices devices = new Devices())
            {
                bool zeroed = false;
                PlatformScaleBig scale = NewScale(devices, 0);
                scale.EZeroingCompleted += state => zeroed = true;
                devices.Scale.Load = 20m;
                scale.WeighingT();
                Assert.True(SpinWait.SpinUntil(() => devices.Scale.Shown == 0m, 3000));

                //计量中净重低于零点下限：轮询自动置零扣重
                scale.WeighingStart();
                Assert.True(SpinWait.SpinUntil(() => zeroed, 3000));
                devices.Scale.Load = 19m;
                Assert.True(SpinWait.SpinUntil(() => devices.Scale.Shown == 0m, 3000));

                scale.platformScaleModel.IsManualTare = true;
                Thread.Sleep(500);
                devices.Scale.Load = 18m;
                scale.WeighingT();
                Thread.Sleep(1500);
                Assert.Equal(-1m, devices.Scale.Shown);
            }
        }

        [Fact]
        public void RangeEventsFollowTheNetWeight()
        {
            using (Devices devices = new Devices())
            {
                ConcurrentQueue<string> events = new ConcurrentQueue<string>();
                PlatformScaleBig scale = NewScale(devices, 0);
                scale.EWeightInRange += state => events.Enqueue("in");
                scale.EWeightOverRange += state => events.Enqueue("over");
                scale.EWeightUnderRange += state => events.Enqueue("under");
                scale.WeighingStart();
                Assert.True(SpinWait.SpinUntil(() => events.Contains("under"), 3000));
                devices.Scale.Load = 20m;
                Assert.True(SpinWait.SpinUntil(() => events.Contains("over"), 3000));
                Assert.Equal(new[] { "under", "over" }, events);
            }
        }

        [Fact]
        public void HoldConfirmsOnlyInsideTheWindow()
        {
            using (Devices devices = new Devices())
            {
                ConcurrentQueue<decimal> weighed = new ConcurrentQueue<decimal>();
                PlatformScaleBig scale = NewScale(devices, 1);
                scale.EZeroingCompleted += state => devices.Scale.Load = 20m;
                scale.EWeightUpLoadCompleted += weighed.Enqueue;
                scale.WeighingStart();
                Thread.Sleep(2500);
                Assert.Empty(weighed);
                devices.Scale.Load = 12.5m;
                Assert.True(SpinWait.SpinUntil(() => weighed.Count > 0, 3000));
                Assert.Equal(new[] { 12.5m }, weighed);
            }
        }

        /// <summary>
        /// A default SerialPortModel has no port name, so the port is never built and nothing is
        /// polled; only the frame parser is used.
        /// </summary>
        private class FrameProbe : PlatformScaleBig
        {
            public FrameProbe() : base(new SerialPortModel()) { }

            public decimal Parse(string frame)
            {
                return GetScaleWeightData(frame);
            }
        }

        [Fact]
        public void FramesAreReadByTheirLength()
        {
            FrameProbe probe = new FrameProbe();
            Assert.Equal(12.5m, probe.Parse("ST+0012.5kg"));
            Assert.Equal(-2.5m, probe.Parse("ST-002.5kg"));
            Assert.Equal(0m, probe.Parse("ST+12.5kg"));
            Assert.Equal(0m, probe.Parse("STabcdefgkg"));
        }
    }
}
