/*
 * Base for the IO template that talks to the PLC. It keeps the five light output values and turns
 * connection-state and confirm-button readings into events. The PLC write itself is left to a
 * subclass: ChangeWeighingLightSignal updates sLightSignalArr and then calls
 * WriteWeighingLightSignal. WriteWeighingLightSignalEnd reports which status light is on.
 */
using System;
using System.Collections;
using PCManualScale.Common.DelegateEventHandler;
using PCManualScale.Common.DeviceService;
using PCManualScale.Model;

namespace PCManualScale.CustomIOTemplate
{
    /// <summary>
    /// 手动称重 IO 模板基类：确认按钮与称量状态指示灯
    /// </summary>
    public abstract class ManualScale
    {
        #region 构造函数
        public ManualScale(SystemSetting _systemSetting, DeviceService _deviceService)
        {
            systemSetting = _systemSetting;
            deviceService = _deviceService;
        }
        #endregion
        #region 事件
        /// <summary>PLC 连接状态变化</summary>
        public event StateArgs EPLCState;
        /// <summary>重量确认按钮按下</summary>
        public event StateArgs EWeightConfirm;
        /// <summary>称量指示灯写入成功，参数为指示灯当前信号</summary>
        public event Action<WeighingLightSignalEnum> EWeighingLightSignalEnd;
        #endregion
        #region 字段
        protected SystemSetting systemSetting;
        protected DeviceService deviceService;
        /// <summary>日志</summary>
        protected ArrayList arrLog = new ArrayList();
        /// <summary>指示灯起始点位(RedLight)</summary>
        protected Device dLight;
        /// <summary>指示灯点位值：红、绿、黄、条码成功、条码失败</summary>
        protected string[] sLightSignalArr = new string[] { "0", "0", "0", "0", "0" };
        /// <summary>读取进行中</summary>
        protected bool isRSeries = false;
        /// <summary>写入完成</summary>
        protected bool isWSeriesComplete = true;
        protected bool isWMixedComplete = true;
        protected bool isRMixedComplete = true;
        /// <summary>程序关闭，结束轮询</summary>
        public bool WindowsClose = false;
        private bool _PLCState = false;
        private bool _WeightConfirmValue = false;
        #endregion
        #region 方法
        /// <summary>
        /// PLC 连接状态
        /// </summary>
        public bool PLCState
        {
            get { return _PLCState; }
            set
            {
                // EPLCState fires only on a real change, so repeated equal readings raise nothing;
                // since the field starts false, the first event needs a true.
                if (value != _PLCState)
                {
                    _PLCState = value;
                    if (EPLCState != null)
                        EPLCState(value);
                }
            }
        }
        /// <summary>
        /// 重量确认按钮值，由 0 变 1 时通知一次
        /// </summary>
        public bool WeightConfirmValue
        {
            get { return _WeightConfirmValue; }
            set
            {
                // Rising-edge detection: false to true raises EWeightConfirm(true) once, holding
                // true raises nothing more, and true to false only records the release.
                bool pressed = value && !_WeightConfirmValue;
                _WeightConfirmValue = value;
                if (pressed && EWeightConfirm != null)
                    EWeightConfirm(true);
            }
        }
        /// <summary>
        /// 更改称量状态指示灯
        /// </summary>
        public void ChangeWeighingLightSignal(WeighingLightSignalEnum weighingLightSignal)
        {
            switch (weighingLightSignal)
            {
                case WeighingLightSignalEnum.RedLight:
                case WeighingLightSignalEnum.GreenLight:
                case WeighingLightSignalEnum.YellowLight:
                    // The first three enum members match the array slots, so GreenLight (1) gives
                    // 0,1,0 and leaves the barcode slots 3 and 4 untouched.
                    for (int i = 0; i < 3; i++)
                        sLightSignalArr[i] = i == (int)weighingLightSignal ? "1" : "0";
                    break;
                case WeighingLightSignalEnum.AllLightOFF:
                    for (int i = 0; i < 5; i++)
                        sLightSignalArr[i] = "0";
                    break;
                case WeighingLightSignalEnum.BarcodeSuc:
                case WeighingLightSignalEnum.BarcodeError:
                case WeighingLightSignalEnum.BarcodeLightOFF:
                    // BarcodeSuc gives 1,0 in slots 3 and 4, BarcodeError gives 0,1 and
                    // BarcodeLightOFF gives 0,0; the status lights keep their values.
                    sLightSignalArr[3] = weighingLightSignal == WeighingLightSignalEnum.BarcodeSuc ? "1" : "0";
                    sLightSignalArr[4] = weighingLightSignal == WeighingLightSignalEnum.BarcodeError ? "1" : "0";
                    break;
            }
            // The write is requested for every value, including an undefined one that left the
            // array unchanged.
            WriteWeighingLightSignal(weighingLightSignal);
        }
        /// <summary>
        /// 写入称量信号灯
        /// </summary>
        public abstract void WriteWeighingLightSignal(WeighingLightSignalEnum weighingLightSignal);
        /// <summary>
        /// 称量指示灯写入成功后通知当前信号
        /// </summary>
        protected void WriteWeighingLightSignalEnd()
        {
            // Only slots 0 to 2 are searched. With 0,0,1 lit is 2 and YellowLight is reported, and
            // with none lit AllLightOFF is reported, so after a barcode change the status light
            // that is on gets reported.
            int lit = Array.IndexOf(sLightSignalArr, "1", 0, 3);
            if (EWeighingLightSignalEnd != null)
                EWeighingLightSignalEnd(lit < 0 ? WeighingLightSignalEnum.AllLightOFF : (WeighingLightSignalEnum)lit);
        }
        #endregion
    }
}
