namespace PCManualScale.Model
{
    /// <summary>
    /// 系统配置(SystemSetting.xml)
    /// </summary>
    public class SystemSetting
    {
        /// <summary>IO模板：IOManualScale(Modbus TCP) 或 PLCManualScale(Fatek RS232)</summary>
        public string IOTemplate { get; set; }
        /// <summary>计量秤串口</summary>
        public SerialPortModel ScaleSerialPort { get; set; }
        /// <summary>PLC串口</summary>
        public SerialPortModel PLCSerialPort { get; set; }
        /// <summary>计量秤参数</summary>
        public PlatformScaleModel PlatformScaleModel { get; set; }
    }
}
