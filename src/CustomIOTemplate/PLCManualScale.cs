/*
 * Drives a manual scale's PLC over a serial link with the Fatek protocol. It polls one
 * weight-confirm input and writes indicator-light bits. The constructor loads the device groups
 * and serial settings, then starts a polling loop and a link watchdog on background tasks. Reads
 * and writes share the inherited flags isRSeries, isWSeriesComplete, isWMixedComplete and
 * isRMixedComplete, which gate when a read or a light write may be sent. Replies return through
 * two protocol events: read replies set WeightConfirmValue and mark the link live, and write
 * replies finish the light change or schedule the barcode light to turn off.
 */
using FatekRS232DeviceService;
using MBDeviceService.Operation.NetWork;
using PCManualScale.Common;
using PCManualScale.Common.DeviceService;
using PCManualScale.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PCManualScale.CustomIOTemplate
{
    public class PLCManualScale : ManualScale
    {
        /// <summary>
        /// The group named "RealTime", whose devices are matched to read-reply keys by IO_Address.
        /// It is null when no such group exists, and then GetRealTimeSignal starts no poll loop.
        /// </summary>
        private Group gRealTimeValue;

        /// <summary>
        /// The group named "WeighingLight". Its "RedLight" device gives the start address for every
        /// light write.
        /// </summary>
        private Group gWeighingLight;

        /// <summary>
        /// Holds the serial settings and station number passed with each read and write request.
        /// </summary>
        private NetServer netServer;

        private FatekRS232Protocol fatekRS232Protocol;
        /// <summary>
        /// 称量状态指示灯
        /// </summary>
        private WeighingLightSignalEnum _weighingLightSignal;

        /// <summary>
        /// The heartbeat: each non-empty read reply sets it, and the watchdog in TestPLCState
        /// clears it each cycle.
        /// </summary>
        private bool PLCLineState = false;

        public PLCManualScale(SystemSetting _systemSetting, DeviceService _deviceService)
            : base(_systemSetting, _deviceService)
        {
            // PLCInitLoad must run before the task starts, because both loops use the groups,
            // netServer and protocol objects it creates.
            try
            {
                PLCInitLoad();
                // The outer task only launches the poll loop and the watchdog; each of those
                // starts its own long-running task and returns.
                Task task = new Task(() =>
                {
                    GetRealTimeSignal();
                    TestPLCState();
                });
                task.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
            }
        }

        private void PLCInitLoad()
        {
            try
            {

                // FirstOrDefault leaves the field null when no group has this name.
                gRealTimeValue = deviceService.listGroups.Where(g => g.Name == "RealTime").FirstOrDefault();

                gWeighingLight = deviceService.listGroups.Where(g => g.Name == "WeighingLight").FirstOrDefault();

                netServer = new NetServer();
                netServer.PortName = systemSetting.PLCSerialPort.PortName;
                netServer.BaudRate = systemSetting.PLCSerialPort.BaudRate;
                netServer.Parity = systemSetting.PLCSerialPort.Parity;
                netServer.DataBits = systemSetting.PLCSerialPort.DataBits;
                netServer.StopBits = systemSetting.PLCSerialPort.StopBits;
                int stationNo = 1;
                // A StationNo that is null or not an integer falls back to station 1. The
                // reassignment is needed because TryParse sets stationNo to 0 on failure.
                if (!int.TryParse(deviceService.StationNo, out stationNo))
                    stationNo = 1;
                netServer.StationNo = stationNo;

                fatekRS232Protocol = new FatekRS232Protocol();
                // These subscriptions are the only path by which read and write results reach this
                // class.
                fatekRS232Protocol.ReadSeriesDataComplete += new FatekRS232DeviceService.NetWork.ReceiveEvent.PLCRespondHandler(fatekRS232Protocol_ReadSeriesDataComplete);
                fatekRS232Protocol.WriteSeriesDataComplete += new FatekRS232DeviceService.NetWork.ReceiveEvent.PLCRespondHandler(fatekRS232Protocol_WriteSeriesDataComplete);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
            }
        }

        /// <summary>
        /// 测试PLC状态
        /// </summary>
        private void TestPLCState()
        {
            try
            {
                Task task = new Task(() =>
                {
                    // This loop runs for the life of the process and does not watch WindowsClose.
                    while (true)
                    {
                        // Each cycle waits up to 5 seconds (50 steps of 100 ms) for a read reply
                        // to set PLCLineState, and leaves early once it is set.
                        for (int i = 0; i * 100 < 5000; i++)
                        {
                            if (PLCLineState)
                            {
                                break;
                            }
                            Thread.Sleep(100);
                        }
                        // A reply seen in the window is consumed by clearing the heartbeat, so the
                        // next cycle needs a fresh one. No reply within 5 seconds marks the PLC
                        // offline, and only the read handler sets PLCState back to true.
                        if (PLCLineState)
                            PLCLineState = false;
                        else
                            PLCState = false;
                        // With this pause, a PLC that keeps answering is checked roughly once a
                        // second.
                        Thread.Sleep(1000);
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
            }
        }

        /// <summary>
        /// 获得实时的信号
        /// </summary>
        private void GetRealTimeSignal()
        {
            try
            {
                // Without a RealTime group or its devices, no poll loop starts. No read reply then
                // arrives, and the watchdog reports the PLC offline after about 5 seconds.
                if (gRealTimeValue != null
                    && gRealTimeValue.listDevices.Count > 0)
                {
                    Task task = new Task(() =>
                    {
                        // If no device is titled "WeightConfirm", dWeightConfirm is null. Each
                        // poll then throws; the error is logged and the loop goes on.
                        Device dWeightConfirm = gRealTimeValue.listDevices.Where(t => t.Title == "WeightConfirm").FirstOrDefault();
                        while (!WindowsClose)
                        {
                            try
                            {
                                // A read is sent only while no write or mixed operation is
                                // outstanding. isRSeries is raised first, so
                                // WriteWeighingLightSignal holds its write until the read handler
                                // clears the flag.
                                if (isWSeriesComplete && isWMixedComplete && isRMixedComplete)
                                {
                                    isRSeries = true;
                                    // Requests Length points starting at the device's IO_Address;
                                    // the reply arrives in
                                    // fatekRS232Protocol_ReadSeriesDataComplete.
                                    fatekRS232Protocol.ReadSeriesData(netServer, CommandCode.RS, dWeightConfirm.IO_Address, dWeightConfirm.Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                            }
                            Thread.Sleep(500);
                        }
                    });
                    task.Start();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
            }
        }

        void fatekRS232Protocol_ReadSeriesDataComplete(object sender, Dictionary<string, string> pointValue)
        {
            try
            {
                // isRSeries is cleared on every reply, even an empty one, so a pending light write
                // is released.
                isRSeries = false;
                // An empty reply leaves the heartbeat and PLCState unchanged, so the watchdog
                // treats it like no reply.
                if (pointValue.Count > 0)
                {
                    PLCLineState = true;
                    PLCState = true;
                    // Each returned address is matched against every RealTime device, and only a
                    // device titled WeightConfirm updates state. For example, a value of "1" sets
                    // WeightConfirmValue true, while "0" or any other text sets it false.
                    foreach (string key in pointValue.Keys)
                    {
                        foreach (Device d in gRealTimeValue.listDevices)
                        {
                            if (key == d.IO_Address)
                            {
                                switch (d.Title)
                                {
                                    case "WeightConfirm":
                                        WeightConfirmValue = (pointValue[key] == "1");
                                        break;
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
            }
        }

        /// <summary>
        /// 更改称量状态指示灯
        /// </summary>
        /// <param name="weighingLightSignal">称量状态指示灯枚举</param>
        public override void WriteWeighingLightSignal(WeighingLightSignalEnum weighingLightSignal)
        {
            try
            {
                // Stored so the write handler knows which follow-up to run once the PLC
                // acknowledges the write.
                _weighingLightSignal = weighingLightSignal;
                arrLog.Clear();
                // The bits logged and written come from the inherited sLightSignalArr, not from
                // the argument.
                arrLog.Add(string.Format("写入称量状态指示灯-{0}", string.Join(",", sLightSignalArr)));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));

                // dLight is null if the group has no RedLight device; the write then throws inside
                // the task and is logged there.
                dLight = gWeighingLight.listDevices.Where(t => t.Title == "RedLight").FirstOrDefault();
                Task task = new Task(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Checks every 50 ms until no read is in flight and all other
                            // operations are complete. It then claims the write by clearing
                            // isWSeriesComplete, which also stops the poll loop from sending reads
                            // until the write is answered.
                            if (!isRSeries && isWMixedComplete && isRMixedComplete && isWSeriesComplete)
                            {
                                isWSeriesComplete = false;
                                // Writes sLightSignalArr starting at the RedLight device's
                                // IO_Address; the result arrives in
                                // fatekRS232Protocol_WriteSeriesDataComplete.
                                fatekRS232Protocol.WriteSeriesData(netServer, CommandCode.SC, dLight.IO_Address, sLightSignalArr);
                                break;
                            }
                            Thread.Sleep(50);
                        }

                        // Waits up to 2 seconds (20 steps of 100 ms) for the write handler to set
                        // isWSeriesComplete. Wait blocks only this worker task, not the caller.
                        using (Task waitTask = new Task(() =>
                        {
                            for (int i = 0; i * 100 < 2000; i++)
                            {
                                if (isWSeriesComplete)
                                {
                                    break;
                                }
                                Thread.Sleep(100);
                            }
                        }))
                        {
                            waitTask.Start();
                            waitTask.Wait();
                        }
                        if (!isWSeriesComplete)
                        {
                            // The unanswered write is given up, so the retry and the poll loop
                            // are not left waiting for it forever.
                            isWSeriesComplete = true;
                            // The retry runs on a BackgroundWorker that calls this method again
                            // with the same signal. It therefore re-logs and re-waits, and each
                            // further timeout starts another retry the same way.
                            using (BackgroundWorker bw = new BackgroundWorker())
                            {
                                bw.DoWork += new DoWorkEventHandler((object send, DoWorkEventArgs args) =>
                                {
                                    arrLog.Clear();
                                    arrLog.Add("写入超时再次写入");
                                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
                                    WriteWeighingLightSignal(weighingLightSignal);
                                });
                                bw.RunWorkerCompleted += delegate(object send, RunWorkerCompletedEventArgs args) { bw.Dispose(); };
                                bw.RunWorkerAsync();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
            }
        }

        void fatekRS232Protocol_WriteSeriesDataComplete(object sender, Dictionary<string, string> pointValue)
        {
            try
            {
                // The first key's value is the acknowledgement. "0" counts as success; anything
                // else is logged as a failure and leaves isWSeriesComplete false, so the 2-second
                // wait in WriteWeighingLightSignal times out and retries. On an empty reply the
                // key is null, so the lookup throws and only an error is logged.
                if (pointValue[pointValue.Keys.FirstOrDefault()] == "0")
                {
                    arrLog.Clear();
                    arrLog.Add(string.Format("写入称量状态指示灯-{0} 成功", string.Join(",", sLightSignalArr)));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
                    // Set before the follow-up so the waiting write task and the poll loop are
                    // released.
                    isWSeriesComplete = true;
                    // Colour and all-off signals finish with WriteWeighingLightSignalEnd. Barcode
                    // signals instead schedule a BarcodeLightOFF change 2 seconds later. Any other
                    // value, such as BarcodeLightOFF itself, gets no follow-up here.
                    switch (_weighingLightSignal)
                    {
                        case WeighingLightSignalEnum.RedLight:
                        case WeighingLightSignalEnum.GreenLight:
                        case WeighingLightSignalEnum.YellowLight:
                        case WeighingLightSignalEnum.AllLightOFF:
                            arrLog.Clear();
                            arrLog.Add(string.Format("写入称量状态指示灯-{0} 成功", string.Join(",", sLightSignalArr)));
                            Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
                            WriteWeighingLightSignalEnd();
                            break;
                        case WeighingLightSignalEnum.BarcodeError:
                        case WeighingLightSignalEnum.BarcodeSuc:
                            arrLog.Clear();
                            arrLog.Add(string.Format("写入称量状态指示灯-{0} 成功", string.Join(",", sLightSignalArr)));
                            Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
                            // The delay runs on its own task so that this event handler returns at
                            // once.
                            Task task = new Task(() =>
                            {
                                try
                                {
                                    Thread.Sleep(2000);
                                    ChangeWeighingLightSignal(WeighingLightSignalEnum.BarcodeLightOFF);

                                }
                                catch (Exception ex)
                                {
                                    Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                                }
                            });
                            task.Start();
                            break;
                    }
                }
                else
                {
                    arrLog.Clear();
                    arrLog.Add(string.Format("写入称量状态指示灯-{0} 失败", string.Join(",", sLightSignalArr)));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription<LogTypeEnum>(LogTypeEnum.IOManualScaleLog));
            }
        }
    }
}
