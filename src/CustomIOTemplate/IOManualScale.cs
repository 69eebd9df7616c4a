/*
 * Drives a manual scale through a Modbus PLC. A background loop reads the WeightConfirm input coil
 * every 500 ms, and the read-complete handler turns each reply into WeightConfirmValue and
 * PLCState. A watchdog task sets PLCState false when no reply arrives for about 20 seconds. Light
 * commands go out as a multi-coil write that first waits until no read is pending, then waits up
 * to 2 s for the write-complete handler and resends itself if no acknowledgement came. The
 * inherited flags isRSeries and isWSeriesComplete are the only coordination between reader and
 * writer: a read is issued only while isWSeriesComplete is true, and a write only while isRSeries
 * is false and isWSeriesComplete is true.
 */
using FatekRS232DeviceService;
using MBDeviceService;
using MBDeviceService.Operation;
using PCManualScale.Common;
using PCManualScale.Common.DeviceService;
using PCManualScale.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace PCManualScale.CustomIOTemplate
{
    /// <summary>
    /// Group and device lookups by name are done at construction, except RedLight, which is looked
    /// up on each write; the connection details (IP, port, station) are read from deviceService on
    /// every request.
    /// </summary>
    public class IOManualScale : ManualScale
    {
        /// <summary>
        /// Group named "RealTime"; its devices are matched by IO_Address against read replies. If
        /// the group is missing the field stays null, GetRealTimeSignal throws into its catch and
        /// no polling starts.
        /// </summary>
        private Group gRealTimeValue;
        /// <summary>
        /// Group named "WeighingLight"; its "RedLight" device supplies the start address of every
        /// light write.
        /// </summary>
        private Group gWeighingLight;
        /// <summary>
        /// One instance serves both the polling loop and the light writes; its two completion
        /// events drive the handlers below.
        /// </summary>
        private ModbusProtocol modbusProtocol;
        private Device dRealTimeSignal;
        /// <summary>
        /// Signal of the latest WriteWeighingLightSignal call, read by the write-complete handler
        /// to pick the follow-up; each call overwrites it.
        /// </summary>
        private WeighingLightSignalEnum _weighingLightSignal;

        /// <summary>
        /// Set by every non-empty read reply and cleared by the watchdog once it sees it, so each
        /// 20 s window needs a fresh reply to keep PLCState true.
        /// </summary>
        bool IOLineState = false;
        /// <summary>
        /// The order matters here. PLCInitLoad must resolve the groups and create modbusProtocol
        /// before GetRealTimeSignal looks up WeightConfirm and starts polling. An exception in any
        /// step is logged, and the later steps are skipped.
        /// </summary>
        public IOManualScale(SystemSetting _systemSetting, DeviceService _deviceService) : base(_systemSetting, _deviceService)
        {
            try
            {
                PLCInitLoad();
                GetRealTimeSignal();
                // Started after polling, so the watchdog's first window begins with reads already
                // being issued.
                TestPLCState();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
            }
        }


        private void PLCInitLoad()
        {
            try
            {
                // FirstOrDefault yields null when the name is missing; the later lookups on a null
                // group then throw into their own catch blocks.
                gRealTimeValue = deviceService.listGroups.Where(g => g.Name == "RealTime").FirstOrDefault();
                gWeighingLight = deviceService.listGroups.Where(g => g.Name == "WeighingLight").FirstOrDefault();

                modbusProtocol = new ModbusProtocol();
                // Handlers are attached here, before GetRealTimeSignal issues the first read.
                modbusProtocol.ReadSeriesDataComplete += modbusProtocol_ReadSeriesDataComplete;
                modbusProtocol.WriteSeriesDataComplete += modbusProtocol_WriteSeriesDataComplete;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
            }
        }

        /// <summary>
        /// 开启PLC连接状态检测线程
        /// </summary>
        private void TestPLCState()
        {
            try
            {
                // The task has no exit condition and runs for the life of the process; each pass
                // of the outer loop is one detection window.
                Task task = new Task(() =>
                {
                    while (true)
                    {
                        //20秒没有读取到，判断为无法读取
                        int i = 0;
                        // 200 checks of 100 ms give the 20 s window; the loop leaves early as soon
                        // as a reply has set IOLineState.
                        while (i * 100 < 20000)
                        {
                            if (IOLineState)
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(100);
                            i++;
                        }

                        // Clearing the flag makes the next window start from false. A window with
                        // no reply sets PLCState false, and only the next non-empty reply sets it
                        // true again. Example: replies every 500 ms set the flag within the first
                        // few checks, so PLCState stays true.
                        if (IOLineState)
                        {
                            IOLineState = false;
                        }
                        else
                        {
                            this.PLCState = false;
                        }

                        // With this pause, a window with no reply lasts about 21 s in total.
                        System.Threading.Thread.Sleep(1000);
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
            }
        }

        private void GetRealTimeSignal()
        {
            try
            {
                // If "WeightConfirm" is missing, dRealTimeSignal is null, and each poll throws and
                // is logged.
                dRealTimeSignal = gRealTimeValue.listDevices.Where(t => t.Title == "WeightConfirm").FirstOrDefault();

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(delegate (object send, DoWorkEventArgs args)
                {
                    // Each 500 ms a coil read is issued, but only if no light write is awaiting
                    // acknowledgement. isRSeries is set before the request so the writer in
                    // WriteWeighingLightSignal waits for the reply. A failed read is logged and
                    // the next one is issued as usual.
                    while (!WindowsClose)
                    {
                        try
                        {
                            if (isWSeriesComplete)
                            {
                                isRSeries = true;
                                modbusProtocol.ReadSeriesData(deviceService.IP, deviceService.Port, deviceService.StationNo, CommandCode.ReadInCoil, dRealTimeSignal.IO_Address, dRealTimeSignal.Length);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
                        }
                        System.Threading.Thread.Sleep(500);
                    }
                });
                bw.RunWorkerCompleted += delegate (object send, RunWorkerCompletedEventArgs args)
                {
                    // Reached only after WindowsClose becomes true and the polling loop ends.
                    bw.Dispose();
                };
                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
            }
        }

        private void modbusProtocol_ReadSeriesDataComplete(object sender, Dictionary<string, string> pointValue)
        {
            try
            {
                // Cleared first, even for an empty reply, so any reply releases a writer waiting
                // in WriteWeighingLightSignal.
                isRSeries = false;
                // An empty reply refreshes neither IOLineState nor PLCState, so the watchdog
                // treats it as no reply.
                if (pointValue.Count > 0)
                {
                    IOLineState = true;
                    PLCState = true;

                    // Each returned address is compared with every device in the RealTime group;
                    // only a device titled WeightConfirm changes state, and other titles are
                    // ignored. Example: a reply holding "1" at WeightConfirm's address sets
                    // WeightConfirmValue true, and any other value sets it false.
                    foreach (string keyName in pointValue.Keys)
                    {
                        foreach (Device device in this.gRealTimeValue.listDevices)
                        {
                            if (keyName == device.IO_Address)
                            {
                                switch (device.Title)
                                {
                                    case "WeightConfirm":
                                        WeightConfirmValue = pointValue[keyName] == "1";  //用当前值判断不可靠，值可能会被修改（极端情况下），读取时间很短时，程序运行时间会超过读取时间
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
            }
        }

        /// <summary>
        /// 写入称量信号灯
        /// </summary>
        /// <param name="weighingLightSignal"></param>
        public override void WriteWeighingLightSignal(WeighingLightSignalEnum weighingLightSignal)
        {
            try
            {
                // The parameter is not what gets written; the coil values sent come from
                // sLightSignalArr, and the parameter is kept only for the completion handler.
                _weighingLightSignal = weighingLightSignal;
                arrLog.Clear();
                arrLog.Add(string.Format("写入称量状态指示灯-{0}", string.Join(",",sLightSignalArr)));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
                // RedLight's IO_Address is the first coil of the multi-coil write that sends the
                // whole sLightSignalArr.
                dLight = gWeighingLight.listDevices.Where(t => t.Title == "RedLight").FirstOrDefault();
                Task task = new Task(() =>
                {
                    try
                    {
                        //避免多个进程同时读取或写入PLC
                        while (true)
                        {
                            // Checks every 50 ms until no read is in flight and no earlier write
                            // is pending. Clearing isWSeriesComplete before sending holds off both
                            // the reader and other writers until the acknowledgement arrives.
                            if (!isRSeries && isWSeriesComplete)
                            {
                                isWSeriesComplete = false;
                                modbusProtocol.WriteSeriesData(deviceService.IP, deviceService.Port, deviceService.StationNo, CommandCode.WriteOutMultiCoil, dLight.IO_Address, sLightSignalArr);
                                break;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(50);
                                continue;
                            }
                        }

                        //判断指令是否写入成功，调用写入进程不关心是否写入成功（避免动作卡顿），采用未收到数据再次写入
                        using (Task waitTask = new Task(() =>
                        {
                            int i = 0;
                            // 20 checks of 100 ms give the write-complete handler about 2 s to set
                            // isWSeriesComplete.
                            while (i * 100 < 2000)
                            {
                                if (isWSeriesComplete)
                                {
                                    break;
                                }
                                System.Threading.Thread.Sleep(100);
                                i++;
                            }
                        }))
                        {
                            waitTask.Start();
                            //task没有执行完毕时，阻塞主进程
                            waitTask.Wait();
                        }

                        //未收到数据再次写入
                        if (!isWSeriesComplete)
                        {
                            //放弃未应答的写入，释放读写标志，否则重写与读取都将永远等待
                            isWSeriesComplete = true;
                            // The resend runs on its own worker and calls this method again with
                            // the same signal, so it logs again, looks up dLight again and waits
                            // for the flags again. Resends repeat each time 2 s pass without
                            // success, including after a rejected write, because the handler's
                            // failure branch leaves the flag false.
                            using (BackgroundWorker bw = new BackgroundWorker())
                            {
                                bw.DoWork += new DoWorkEventHandler(delegate (object send, DoWorkEventArgs args)
                                {
                                    arrLog.Clear();
                                    arrLog.Add("写入超时再次写入");
                                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
                                    WriteWeighingLightSignal(weighingLightSignal);
                                });
                                bw.RunWorkerCompleted += delegate (object send, RunWorkerCompletedEventArgs args)
                                {
                                    bw.Dispose();
                                };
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
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
            }
        }

        private void modbusProtocol_WriteSeriesDataComplete(object sender, Dictionary<string, string> pointValue)
        {
            try
            {
                // A value of "0" in the first entry counts as success, and any other value as a
                // rejected write. An empty reply makes FirstOrDefault return null, so the indexer
                // throws and the catch logs it; isWSeriesComplete then stays false and the writer
                // resends after its timeout.
                if (pointValue[pointValue.Keys.FirstOrDefault()] == "0")
                {
                    arrLog.Clear();
                    arrLog.Add(string.Format("写入称量状态指示灯-{0} 成功", string.Join(",",sLightSignalArr)));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
                    // Setting the flag here ends the writer's 2 s wait early and lets polling and
                    // the next write go ahead.
                    isWSeriesComplete = true;
                    // BarcodeLightOFF, and any value not listed, matches no case, so nothing
                    // follows the write. This also ends the barcode switch-off chain after one
                    // step.
                    switch (_weighingLightSignal)
                    {
                        case WeighingLightSignalEnum.RedLight:
                        case WeighingLightSignalEnum.GreenLight:
                        case WeighingLightSignalEnum.YellowLight:
                        case WeighingLightSignalEnum.AllLightOFF:
                            arrLog.Clear();
                            arrLog.Add(string.Format("写入称量状态指示灯-{0} 成功", string.Join(",", sLightSignalArr)));
                            Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
                            WriteWeighingLightSignalEnd();
                            break;
                        case WeighingLightSignalEnum.BarcodeError:
                        case WeighingLightSignalEnum.BarcodeSuc:
                            arrLog.Clear();
                            arrLog.Add(string.Format("写入称量状态指示灯-{0} 成功", string.Join(",", sLightSignalArr)));
                            Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
                            // The 2 s delay runs on its own task, so this handler returns at once;
                            // an exception from the switch-off is logged without the IOManualScale
                            // log description.
                            Task task = new Task(() =>
                            {
                                try
                                {
                                    System.Threading.Thread.Sleep(2000);
                                    this.ChangeWeighingLightSignal(WeighingLightSignalEnum.BarcodeLightOFF);
                                }
                                catch(Exception ex)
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
                    // isWSeriesComplete stays false here, so the waiting writer times out after 2
                    // s and resends.
                    arrLog.Clear();
                    arrLog.Add(string.Format("写入称量状态指示灯-{0} 失败", string.Join(",", sLightSignalArr)));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Handshake, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
                    ////写入失败
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.IOManualScaleLog));
            }
        }
    }
}
