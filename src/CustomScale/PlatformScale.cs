/*
 * Runs one weighing cycle on a serial-port platform scale and reports it through events. Each
 * incoming frame updates the shared RealWeight through the virtual GetScaleWeightData. Each frame
 * also resets an offline counter that a background task watches, and raises the live state and
 * weight events. WeighingStart waits on a background worker until the net weight (RealWeight minus
 * PreSumWeight) stays inside the zero limits. It then starts a 300 ms loop that sorts the net
 * weight into in range, over or under; each change to true starts the matching StableTimesClass
 * timer, whose completion raises the range event. The weight-stable timer, or a call to
 * WeighingStop, ends the cycle and raises the upload event with the last weight.
 */
using System;
using System.Collections;
using System.ComponentModel;
using PCManualScale.Model;
using PCManualScale.Common;
using System.Threading.Tasks;
using PCManualScale.Common.DelegateEventHandler;
using System.Threading;

namespace PCManualScale.CustomScale
{
    /// <summary>
    /// 计量电子秤基类,具体的秤重载该类
    /// </summary> 
    public class PlatformScale
    {
        #region 构造函数
        /// <summary>
        /// 电子秤类
        /// </summary>
        /// <param name="_serialPortModel">串口配置实体类</param> 
        public PlatformScale(SerialPortModel _serialPortModel)
        {
            // Any failure while building timers or opening the port is logged and swallowed, so
            // the object can exist with a closed or null port.
            try
            {
                // Reused buffer for handshake log lines; each writer clears it before adding, so
                // it holds one message at a time.
                arrLog = new System.Collections.ArrayList();
                this.platformScaleModel = new PlatformScaleModel();
                this.serialPortModel = _serialPortModel;

                // All four timers follow one pattern: a fresh model plus a completion handler. The
                // range setters start the three range timers, and WeighingStart starts this
                // weight-stable timer once zeroing is done.
                WeighStableTimes = new StableTimesClass();
                WeighStableTimes.stableTimesModel = new StableTimesModel();
                WeighStableTimes.StableTimesReadCompleted += new Action<object>(WeighStableTimes_StableTimesCompleted);

                WeightInRangeTimes = new StableTimesClass();
                WeightInRangeTimes.stableTimesModel = new StableTimesModel();
                WeightInRangeTimes.StableTimesReadCompleted += new Action<object>(WeightInRangeTimes_StableTimesCompleted);

                WeightOverRangeTimes = new StableTimesClass();
                WeightOverRangeTimes.stableTimesModel = new StableTimesModel();
                WeightOverRangeTimes.StableTimesReadCompleted += new Action<object>(WeightOverRangeTimes_StableTimesCompleted);

                WeightUnderRangeTimes = new StableTimesClass();
                WeightUnderRangeTimes.stableTimesModel = new StableTimesModel();
                WeightUnderRangeTimes.StableTimesReadCompleted += new Action<object>(WeightUnderRangeTimes_StableTimesCompleted);

                // The offline watcher starts before the port is built and opened, so a port that
                // cannot be opened is reported offline.
                TestScalePortState();
                // Parity and StopBits from the serial config are cast straight to the
                // System.IO.Ports enums, so their stored numeric values must match those enum
                // members.
                scalePort = new ScalePort(serialPortModel.PortName, serialPortModel.BaudRate, (System.IO.Ports.Parity)serialPortModel.Parity, serialPortModel.DataBits, (System.IO.Ports.StopBits)serialPortModel.StopBits);
                // The handler is attached before Open, so frames that arrive as soon as the port
                // opens reach scalePort_DataReceived.
                scalePort.DataReceived += new DataReceivedArgs(scalePort_DataReceived);
                scalePort.Open();
            }
            catch (System.Exception ex)
            {
                // A failure here leaves every member assigned before the failing step; for
                // example, a failed Open still leaves scalePort built and subscribed.
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        #endregion
        #region 事件
        /// <summary>
        /// 计量秤号实时状态响应事件
        /// </summary>
        public event StateArgs ERealState;
        /// <summary>
        /// 计量秤号实时重量响应事件
        /// </summary>
        public event WeightArgs ERealWeight;
        /// <summary>
        /// 计量秤零点重置完成响应事件
        /// </summary>
        public event StateArgs EZeroingCompleted;
        /// <summary>
        /// 计量秤称重完成响应事件（计量上传完成）
        /// </summary>
        public event WeightArgs EWeightUpLoadCompleted;
        /// <summary>
        /// 计量秤重量在计量区返回响应事件
        /// </summary>
        public event StateArgs EWeightInRange;
        /// <summary>
        /// 计量秤重量超重返回响应事件
        /// </summary>
        public event StateArgs EWeightOverRange;
        /// <summary>
        /// 计量秤重量低重响应事件
        /// </summary>
        public event StateArgs EWeightUnderRange;
        #endregion
        #region 字段
        /// <summary>日志</summary>
        private System.Collections.ArrayList arrLog;
        /// <summary>串口配置实体类</summary>
        private SerialPortModel serialPortModel;
        /// <summary>计量串口类</summary>
        protected ScalePort scalePort;
        /// <summary>计量秤实体类</summary>
        public PlatformScaleModel platformScaleModel;
        /// <summary>计量秤重量稳定确认时间</summary>
        public StableTimesClass WeighStableTimes;
        /// <summary>计量秤重量在计量区计时器</summary>
        public StableTimesClass WeightInRangeTimes;
        /// <summary>计量秤重量超重计时器</summary>
        public StableTimesClass WeightOverRangeTimes;
        /// <summary>计量秤重量低重计时器</summary>
        public StableTimesClass WeightUnderRangeTimes;
        /// <summary>计量秤号离线计时器(秒)</summary>
        private int ScaleOffLineTime = 0;
        /// <summary>计量秤实时重量(KG)</summary>
        protected decimal RealWeight = 0;
        /// <summary>计量重量为超重</summary>
        private bool _WeightOverRange = false;
        /// <summary>计量重量为低重</summary>
        private bool _WeightUnderRange = false;
        /// <summary>计量重量为可计量</summary>
        private bool _WeightInRange = false;
        /// <summary>重量单位</summary>
        protected string ScaleUnit = "kg";
        /// <summary>计量设备是否以及完成了零点重置  </summary>
        public bool IsZeroing = false;
        /// <summary>设备正在计量标志 </summary>
        public bool ScaleMetering = false;
        #endregion
        #region 方法
        /// <summary>
        /// 计量台状态响应事件
        /// </summary>
        protected void On_ERealState()
        {
            // Lets derived scales report the scale as online without a frame; a subscriber that
            // throws is logged instead of reaching the caller.
            try
            {
                if (ERealState != null)
                    ERealState(true);
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 串口接受到数据事件
        /// </summary>
        /// <param name="data"></param>
        private void scalePort_DataReceived(object sender, string data)
        {
            try
            {

                // Any frame resets the counter that TestScalePortState increments once per second,
                // even a frame that parses to zero.
                ScaleOffLineTime = 0;
                //计量台状态响应事件
                if (ERealState != null)
                    ERealState(true);
                //通知界面上的重量框-计量秤实时重量
                RealWeight = GetScaleWeightData(data);
                //通知界面上的重量框-计量秤实时重量
                if (ERealWeight != null)
                    ERealWeight(RealWeight);

                //数据有效时开始判断是否符合计时的条件
                if (ScaleMetering)
                {
                    // While a weighing runs, every frame copies the range flags into the timers'
                    // models. These are the flags as last set by the WeighingJudge loop, not a
                    // classification of the reading just parsed.
                    WeightInRangeTimes.stableTimesModel.StableTimesFlag = WeightInRange;
                    WeightOverRangeTimes.stableTimesModel.StableTimesFlag = WeightOverRange;
                    WeightUnderRangeTimes.stableTimesModel.StableTimesFlag = WeightUnderRange;
                    // The stable timer's flag is worked out from this reading: true when the net
                    // weight lies in [OverproofDown, OverproofUp] inclusive. Example: RealWeight
                    // 105, PreSumWeight 5, OverproofDown 98, OverproofUp 102 gives a net weight of
                    // 100, so the flag is true.
                    WeighStableTimes.stableTimesModel.StableTimesFlag = ((RealWeight - platformScaleModel.PreSumWeight) >= platformScaleModel.OverproofDown && (RealWeight - platformScaleModel.PreSumWeight) <= platformScaleModel.OverproofUp);
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 检测计量台离线计时器
        /// </summary>
        private void TestScalePortState()
        {
            try
            {
                // The watcher loops for the object's lifetime with no exit condition. Each second
                // it increments ScaleOffLineTime. Once the count exceeds 2 it raises
                // ERealState(false), which takes about three seconds with no frame because each
                // frame sets the count back to 0. After that it raises ERealState(false) again
                // every second until data returns.
                Task task = new Task(() =>
                {
                    //只要计量台有数据信息(零点，重量,等等）
                    while (true)
                    {
                        //如果连续2*1000毫秒没有接收到计量台的数据返回，通知计量台离线
                        if ((++ScaleOffLineTime) > 2)
                        {
                            if (ERealState != null)
                                ERealState(false);
                        }
                        Thread.Sleep(1000);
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
        /// 开始计量
        /// 1、监视数据
        /// </summary>
        public void WeighingStart()
        {
            try
            {
                // Order matters: both flags must be set before the worker starts, because
                // WeightZeroing loops only while ScaleMetering is true and IsZeroing is false.
                ScaleMetering = true;
                IsZeroing = false;
                // Clearing the backing fields makes the first pass of WeighingJudge count as a
                // change, so a range timer starts for the new cycle.
                WeightRangeInit();
                using (BackgroundWorker worker = new BackgroundWorker())
                {
                    // WeightZeroing runs off the calling thread. If it throws, BackgroundWorker
                    // passes the exception to RunWorkerCompleted, IsZeroing stays false and the
                    // handler below raises nothing.
                    worker.DoWork += new DoWorkEventHandler(WeightZeroing);
                    // The zero wait ends either with a stable zero or with ScaleMetering cleared
                    // by WeighingStop, and IsZeroing ends true in both cases. Checking
                    // ScaleMetering as well means a cancelled wait raises no event and starts no
                    // judging or timer.
                    worker.RunWorkerCompleted += delegate(object send, RunWorkerCompletedEventArgs args)
                    {
                        //零点稳定通知
                        if (ScaleMetering && IsZeroing)
                        {
                            if (EZeroingCompleted != null) EZeroingCompleted(true);
                            //判断可否称重
                            WeighingJudge();
                            //启动称重稳定计时器
                            if (ScaleMetering && platformScaleModel.WeightStableTimes > 0)
                            {
                                WeighStableTimes.Stop();
                                // WeightStableTimes is in seconds and the timer model is in
                                // milliseconds; the int cast truncates, so 2.5 becomes 2 and the
                                // duration 2000.
                                WeighStableTimes.stableTimesModel.StableTimes = (int)platformScaleModel.WeightStableTimes * 1000;
                                WeighStableTimes.Start();
                            }
                        }
                        worker.Dispose();
                    };
                    worker.RunWorkerAsync();  // start the background worker
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 计量重量是否在计量区判断
        /// </summary>
        private void WeighingJudge()
        {
            try
            {
                using (BackgroundWorker worker = new BackgroundWorker())
                {
                    worker.DoWork += new DoWorkEventHandler(delegate(object send, DoWorkEventArgs args)
                    {
                      // The loop ends when WeighingStop clears ScaleMetering, or when a new
                      // WeighingStart resets IsZeroing to false.
                      while (ScaleMetering && IsZeroing)
                      {
                          //重量介于零计量上限和下限之间
                          if ((RealWeight - platformScaleModel.PreSumWeight) >= platformScaleModel.OverproofDown && (RealWeight - platformScaleModel.PreSumWeight) <= platformScaleModel.OverproofUp)
                          {
                              // Each pass sets exactly one flag true, because the three branches
                              // cover every value: a value that is neither in range nor above
                              // OverproofUp is below OverproofDown. Only the assignment of true
                              // can start a timer; the assignments of false just record the state.
                              WeightInRange = true;
                              WeightOverRange = false;
                              WeightUnderRange = false;
                          }
                          //超重判断
                          else if ((RealWeight - platformScaleModel.PreSumWeight) > platformScaleModel.OverproofUp)
                          {
                              WeightInRange = false;
                              WeightOverRange = true;
                              WeightUnderRange = false;
                          }
                          //低重判断
                          else if ((RealWeight - platformScaleModel.PreSumWeight) < platformScaleModel.OverproofDown)
                          {
                              WeightInRange = false;
                              WeightOverRange = false;
                              WeightUnderRange = true;
                          }
                          // Passes are 300 ms apart, so a change in weight is noticed within about
                          // that time.
                          Thread.Sleep(300);
                      }
                    });
                    worker.RunWorkerCompleted += delegate(object send, RunWorkerCompletedEventArgs args)
                    {
                        worker.Dispose();
                    };
                    worker.RunWorkerAsync();  // start the background worker
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 计量重量超重
        /// </summary>
        public bool WeightOverRange
        {
            get { return _WeightOverRange; }
            set
            {
                // The setter acts only on a change, so the judging loop's repeated assignment of
                // the same value does not restart the countdown every 300 ms.
                if (value != this._WeightOverRange)
                {
                    _WeightOverRange = value;
                    // A change to false leaves any running timer alone; when that timer completes,
                    // its handler sees the flag false and raises nothing.
                    if (value == true)
                    {
                        //重要停止 否则计时不存
                        WeightInRangeTimes.Stop();
                        WeightUnderRangeTimes.Stop();
                        WeightOverRangeTimes.Stop();
                        // The over-range countdown uses ZeroStableTimes, truncated to whole
                        // seconds and converted to milliseconds; for example, 3 gives 3000.
                        WeightOverRangeTimes.stableTimesModel.StableTimes = (((int)platformScaleModel.ZeroStableTimes) * 1000);
                        WeightOverRangeTimes.Start();
                    }
                }
            }
        }
        /// <summary>
        /// 计量重量低重
        /// </summary>
        public bool WeightUnderRange
        {
            get { return _WeightUnderRange; }
            set
            {
                // Same pattern as WeightOverRange: nothing happens unless the value changes, and
                // only a change to true restarts timers.
                if (value != _WeightUnderRange)
                {
                    _WeightUnderRange = value;
                    if (value == true)
                    {
                        //重要停止 否则计时不存
                        WeightInRangeTimes.Stop();
                        WeightUnderRangeTimes.Stop();
                        WeightOverRangeTimes.Stop();
                        // All three range timers use the same length, derived from
                        // ZeroStableTimes.
                        WeightUnderRangeTimes.stableTimesModel.StableTimes = (((int)platformScaleModel.ZeroStableTimes) * 1000);
                        WeightUnderRangeTimes.Start();
                    }
                }
            }
        }
        /// <summary>
        /// 计量重量在计量区
        /// </summary>
        public bool WeightInRange
        {
            get { return _WeightInRange; }
            set
            {
                // Same change-only pattern: entering the range stops the over and under countdowns
                // before this one starts.
                if (value != this._WeightInRange)
                {
                    _WeightInRange = value;
                    if (value == true)
                    {
                        //重要停止 否则计时不存
                        WeightInRangeTimes.Stop();
                        WeightUnderRangeTimes.Stop();
                        WeightOverRangeTimes.Stop();
                        // For example, ZeroStableTimes 2 makes the in-range event fire about 2000
                        // ms after the weight enters the range, if it is still there then.
                        WeightInRangeTimes.stableTimesModel.StableTimes = (((int)platformScaleModel.ZeroStableTimes) * 1000);
                        WeightInRangeTimes.Start();
                    }
                }
            }
        }
        /// <summary>
        /// 计量重量重量稳定计时时间到
        /// </summary>
        /// <param name="StableTimesFlag"></param>
        private void WeighStableTimes_StableTimesCompleted(object StableTimesFlag)
        {
            try
            {
                // The argument is cast to bool, so the timer must pass a boxed bool. A false
                // argument, or a weighing that has already stopped, ends nothing.
                if ((bool)StableTimesFlag)
                {
                    //判断是否停止知会称重
                    if (this.ScaleMetering)
                    {
                        arrLog.Clear();
                        // The logged number is WeightStableTimes truncated to whole seconds, the
                        // same value used for the countdown.
                        arrLog.Add(string.Format("重量稳定{0}秒后自动确认", (int)platformScaleModel.WeightStableTimes));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
                        //称重结束
                        WeighingStop();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 计量重量重量在计量区计时时间到
        /// </summary>
        /// <param name="StableTimesFlag"></param>
        private void WeightInRangeTimes_StableTimesCompleted(object StableTimesFlag)
        {
            try
            {
                WeightInRangeTimes.Stop();
                // The event fires only if the weight is still in range when time runs out, which
                // filters out a timer left running after the flag went false.
                if (WeightInRange)
                {
                    if (EWeightInRange != null)
                        EWeightInRange(WeightInRange);
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 计量重量重量低重计时时间到
        /// </summary>
        /// <param name="StableTimesFlag"></param>
        private void WeightUnderRangeTimes_StableTimesCompleted(object StableTimesFlag)
        {
            try
            {
                WeightUnderRangeTimes.Stop();
                // Raised only if the weight is still below range at expiry; otherwise the expiry
                // is silently dropped.
                if (WeightUnderRange)
                {
                    if (EWeightUnderRange != null)
                        EWeightUnderRange(WeightUnderRange);
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 计量重量重量超重计时时间到
        /// </summary>
        /// <param name="StableTimesFlag"></param>
        private void WeightOverRangeTimes_StableTimesCompleted(object StableTimesFlag)
        {
            try
            {
                WeightOverRangeTimes.Stop();
                // Raised only if the weight is still over range at expiry; otherwise the expiry is
                // silently dropped.
                if (WeightOverRange)
                {
                    if (EWeightOverRange != null)
                        EWeightOverRange(WeightOverRange);
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 停止表头计量
        /// </summary>
        public void WeighingStop()
        {
            try
            {
                // After the zero wait, stopping confirms the weighing, and the weighing-completed
                // event is raised at most once per weighing; during the wait it cancels the
                // weighing without a result.
                if (ScaleMetering && IsZeroing)
                {
                    // Clearing ScaleMetering also ends the WeighingJudge loop and stops the
                    // automatic zeroing in PlatformScaleBig. WeightRangeInit then clears the flags
                    // without touching the range timers.
                    ScaleMetering = false;
                    IsZeroing = false;
                    WeightRangeInit();
                    // The upload event below reports RealWeight as it stands at this moment, so a
                    // later frame does not change the reported value.
                    WeighStableTimes.Stop();
                    //通知上位机验证返回
                    if (EWeightUpLoadCompleted != null) EWeightUpLoadCompleted(RealWeight);
                }
                else
                {
                    //零点等待中停止：结束等待，取消本次计量
                    ScaleMetering = false;
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        /// <summary>
        /// 获取计量台的重量数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected virtual decimal GetScaleWeightData(string data)
        {
            // The base class cannot parse frames, so every reading is zero unless a derived scale
            // overrides this.
            //使用不同秤时，在实体计量秤类中重载
            return 0;
        }
        /// <summary>
        /// 手动扣重
        /// </summary>
        public virtual void WeighingT()
        {
        }
        /// <summary>
        /// 重量各种参数初始化
        /// </summary>
        public void WeightRangeInit()
        {
            // Writes the backing fields directly, bypassing the setters, so no timer starts or
            // stops here; the next assignment of true then counts as a change.
            this._WeightOverRange = false;
            this._WeightUnderRange = false;
            this._WeightInRange = false;
        }
        /// <summary>
        /// 电子秤零点重置
        /// </summary>
        private void WeightZeroing(object send, DoWorkEventArgs args)
        {
            try
            {
                arrLog.Clear();
                arrLog.Add(string.Format("计量开始,零点上下限[{0}-{1}]，判断", platformScaleModel.ZeroUpperlimit, platformScaleModel.ZeroLowerlimit));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
                //零点稳定计数
                decimal zerodTimes = 0;
                // Samples every 100 ms. zerodTimes counts consecutive in-range samples and drops
                // back to 0 on any sample out of range.
                while (!IsZeroing && ScaleMetering)
                {
                    //当前重量大于零点下限但小于零点上限，使步计数加1。（下限和上限为负，判断逻辑必须变更）
                    if ((RealWeight - platformScaleModel.PreSumWeight) >= platformScaleModel.ZeroLowerlimit && (RealWeight - platformScaleModel.PreSumWeight) <= platformScaleModel.ZeroUpperlimit)
                    {
                        zerodTimes++;
                    }
                    else
                    {
                        zerodTimes = 0;
                    }
                    //按1秒10次记数的方式判断是否计数1秒者稳定，故取配置文件值后将其除以10
                    if (zerodTimes / 10 > platformScaleModel.ZeroStableTimes)
                    {
                        // At ten samples per second, zerodTimes / 10 approximates seconds.
                        // Example: ZeroStableTimes 2 needs zerodTimes 21 (2.1 > 2), about 2.1 s of
                        // steady zero; 20 gives exactly 2, which is not enough.
                        break;
                    }
                    Thread.Sleep(100);
                }
                // IsZeroing is also set when the loop ends because ScaleMetering went false; the
                // completion handler in WeighingStart tells the two cases apart by checking
                // ScaleMetering.
                IsZeroing = true;  //当零点等待完成后，将计量标识置为true开始计量
            }
            catch
            {
                // Rethrown so that the BackgroundWorker reports the error; IsZeroing is then left
                // false and no zeroing event is raised.
                throw;
            }
        }
        #endregion

    }
}
