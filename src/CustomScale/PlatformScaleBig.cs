/*
 * Adapts the base scale to a device that must be polled. A background loop sends R about every 300
 * ms, and the overridden GetScaleWeightData parses the 10- or 11-character replies into
 * RealWeight. While a weighing runs and IsManualTare is false, a net weight below ZeroLowerlimit
 * makes the loop send Z then T; WeighingT sends the same pair on demand.
 */
using System;
using PCManualScale.Model;
using PCManualScale.Common;
using System.Threading.Tasks;

namespace PCManualScale.CustomScale
{
    /// <summary>
    /// Derived scale that supplies frame parsing and an active polling loop on top of the base
    /// weighing cycle.
    /// </summary>
    public class PlatformScaleBig : PlatformScale
    {
        public PlatformScaleBig(SerialPortModel _serialPortModel)
            : base(_serialPortModel)
        {
            try
            {
                // The base constructor has already tried to open the port, and any failure there
                // was logged. Polling starts anyway, and WriteR keeps trying to reopen a closed
                // port.
                ReadWeightData();
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        #region 方法
        /// <summary>
        /// 获取计量台的重量数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected override decimal GetScaleWeightData(string data)
        {
            decimal weight = 0;
            try
            {
                // An 11-character frame is read for 7 characters starting at index 2:
                // "ab0012.50cd" gives "0012.50", which is 12.50. Frames of other lengths, or
                // slices that fail to parse, give 0.
                if (data.Length == 11)
                {
                    decimal dweight = 0;
                    data = data.Substring(2, 7);
                    if (decimal.TryParse(data, out dweight))
                    {
                        weight = dweight;
                    }
                }
                else if (data.Length == 10)
                {
                    decimal dweight = 0;
                    //去掉乱七八糟字节的影响
                    data = data.Substring(2, 6);
                    if (decimal.TryParse(data, out dweight))
                    {
                        weight = dweight;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
            return weight;
        }
        /// <summary>
        /// 读数据
        /// </summary>
        private void ReadWeightData()
        {
            try
            {
                // The loop never ends. Each pass waits 300 ms after sending R, plus 400 ms more
                // when it zeroes, so polling runs at most about three times a second.
                Task task = new Task(() =>
                {
                    while (true)
                    {
                        //读取计量显示数据
                        WriteR();
                        System.Threading.Thread.Sleep(300);
                        //如果计量中且不是手扣状态且重量低于零点下限则自动置零扣重
                        if (!platformScaleModel.IsManualTare &&
                            ScaleMetering &&
                            (RealWeight - platformScaleModel.PreSumWeight) < platformScaleModel.ZeroLowerlimit)
                        {
                            // Zeroing and then taring repeats on every pass for as long as the net
                            // weight stays below ZeroLowerlimit during a weighing.
                            WriteZ();
                            System.Threading.Thread.Sleep(200);
                            WriteT();
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                });
                task.Start();
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 读取当前显示重量
        /// </summary>
        private void WriteR()
        {
            try
            {
                // When the port is closed, this pass sends nothing and tries to reopen it instead,
                // so a reconnect is tried about every 300 ms.
                if (this.scalePort != null && this.scalePort.IsOpen)
                    this.scalePort.SendData("R", false);
                else
                {
                    if (this.scalePort != null)
                        this.scalePort.Open();
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 扣重
        /// </summary>
        private void WriteT()
        {
            try
            {
                // T is sent only on an open port; unlike WriteR, this method never reopens the
                // port.
                if (this.scalePort != null && this.scalePort.IsOpen)
                    this.scalePort.SendData("T", false);
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 置零
        /// </summary>
        private void WriteZ()
        {
            try
            {
                // Z is sent only on an open port; the 200 ms pauses around it come from the
                // callers, not from here.
                if (this.scalePort != null && this.scalePort.IsOpen)
                    this.scalePort.SendData("Z", false);
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 任务确认或扣重时计量秤置零扣重
        /// </summary>
        public override void WeighingT()
        {
            try
            {
                // Nothing is sent under manual tare. Otherwise Z and T go out on a separate task,
                // so the caller returns before the commands are written.
                if (!platformScaleModel.IsManualTare)
                {
                    Task task = new Task(delegate()
                    {
                        WriteZ();
                        System.Threading.Thread.Sleep(200);
                        WriteT();
                        System.Threading.Thread.Sleep(200);
                    });
                    task.Start();
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        #endregion
    }
}
