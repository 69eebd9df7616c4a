// Replaces an outside PLC library that no package serves. Written from its callers (PLCManualScale).
namespace MBDeviceService.Operation.NetWork
{
    /// <summary>
    /// PLC 串口连接参数
    /// </summary>
    public class NetServer
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        /// <summary>System.IO.Ports.Parity 的值</summary>
        public int Parity { get; set; }
        public int DataBits { get; set; }
        /// <summary>System.IO.Ports.StopBits 的值</summary>
        public int StopBits { get; set; }
        public int StationNo { get; set; }
    }

    /// <summary>
    /// Fatek 指令
    /// </summary>
    public enum CommandCode
    {
        /// <summary>44 读连续离散点(X)</summary>
        RS,
        /// <summary>45 写连续离散点(Y)</summary>
        SC
    }
}
