/*
 * Wraps the scale's serial port. Incoming ASCII is split into lines on CR or LF, DataReceived is
 * raised once per non-empty line, and a partial line is carried over to the next read. Writes go
 * out either as text or as bytes parsed from a hex string. Errors in the receive handler are
 * logged under the PlatformScale log name and are not rethrown.
 */
using System;
using System.IO.Ports;
using System.Text;
using PCManualScale.Common.DelegateEventHandler;
using PCManualScale.Model;

namespace PCManualScale.Common
{
    /// <summary>
    /// 计量串口类：收到的数据按行(CR/LF 结尾)逐帧上报
    /// </summary>
    public class ScalePort
    {
        #region 构造函数
        public ScalePort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            serialPort.Encoding = Encoding.ASCII;
            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
        }
        #endregion
        #region 事件
        /// <summary>收到一帧数据(不含 CR/LF)</summary>
        public event DataReceivedArgs DataReceived;
        #endregion
        #region 字段
        private SerialPort serialPort;
        /// <summary>未收完的一行</summary>
        private StringBuilder buffer = new StringBuilder();
        #endregion
        #region 方法
        public bool IsOpen
        {
            get { return serialPort.IsOpen; }
        }
        public void Open()
        {
            serialPort.Open();
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data">文本，isHex 时为十六进制字节对</param>
        /// <param name="isHex">是否十六进制</param>
        public void SendData(string data, bool isHex)
        {
            if (isHex)
            {
                // Spaces are removed first, so "52 0D" and "520D" send the same two bytes; an odd
                // digit count or a non-hex character throws FormatException.
                byte[] bytes = Convert.FromHexString(data.Replace(" ", ""));
                serialPort.Write(bytes, 0, bytes.Length);
            }
            else
            {
                serialPort.Write(data);
            }
        }
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                lock (buffer)
                {
                    buffer.Append(serialPort.ReadExisting());
                    // With "ST+0" buffered and "012.5kg\r\nST" read, the parts are "ST+0012.5kg",
                    // "" and "ST". The last part is kept as the unfinished line, and the empty
                    // part from the CR LF pair is skipped below.
                    string[] lines = buffer.ToString().Split('\r', '\n');
                    buffer.Clear().Append(lines[lines.Length - 1]);
                    for (int i = 0; i < lines.Length - 1; i++)
                    {
                        if (lines[i].Length > 0 && DataReceived != null)
                            DataReceived(this, lines[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error, TypeHelper.GetIns().GetDescription(LogTypeEnum.PlatformScaleLog));
            }
        }
        #endregion
    }
}
