namespace PCManualScale.Model
{
    /// <summary>
    /// 串口配置实体类
    /// </summary>
    public class SerialPortModel
    {
        /// <summary>串口名</summary>
        public string PortName { get; set; }
        /// <summary>波特率</summary>
        public int BaudRate { get; set; }
        /// <summary>校验位(System.IO.Ports.Parity 的值)</summary>
        public int Parity { get; set; }
        /// <summary>数据位</summary>
        public int DataBits { get; set; }
        /// <summary>停止位(System.IO.Ports.StopBits 的值)</summary>
        public int StopBits { get; set; }
    }
}
