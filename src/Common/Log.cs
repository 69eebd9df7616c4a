/*
 * Appends timestamped text lines to daily log files in a Log folder beside the program, one file
 * per log name, category and day. Both public writers turn their input into an object array and
 * hand it to one private writer. That writer holds a lock while it creates the folder and appends
 * each item, and it swallows any failure.
 */
using System;
using System.Collections;
using System.IO;

namespace PCManualScale.Common
{
    /// <summary>
    /// 日志类：每个日志名、每种日志类别每天一个文本文件，放在程序目录下的 Log 文件夹
    /// </summary>
    public class Log
    {
        #region 字段
        private static readonly Log ins = new Log();
        private readonly object fileLock = new object();
        #endregion
        #region 枚举
        /// <summary>日志类别</summary>
        public enum LogType
        {
            Error,
            Handshake
        }
        #endregion
        #region 方法
        /// <summary>
        /// 获取日志实例
        /// </summary>
        public static Log GetIns()
        {
            return ins;
        }
        /// <summary>
        /// 写异常日志
        /// </summary>
        public void WriteErrorLog(Exception ex, LogType logType, string logName = "System")
        {
            Write(new object[] { ex.ToString() }, logType, logName);
        }
        /// <summary>
        /// 写流程日志，每项一行
        /// </summary>
        public void WriteReadmeLog(ArrayList lines, LogType logType, string logName)
        {
            Write(lines.ToArray(), logType, logName);
        }
        /// <summary>
        /// 带时间戳追加写入日志文件
        /// </summary>
        private void Write(object[] lines, LogType logType, string logName)
        {
            try
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "Log");
                // With logName "PlatformScale" and LogType.Error the file is
                // PlatformScale_Error_yyyyMMdd.log; the name is built once, before the loop.
                string file = Path.Combine(dir, string.Format("{0}_{1}_{2:yyyyMMdd}.log", logName, logType, DateTime.Now));
                // The lock is per instance, so only callers that share the instance from GetIns
                // keep their batches from interleaving.
                lock (fileLock)
                {
                    Directory.CreateDirectory(dir);
                    foreach (object line in lines)
                    {
                        // Each line gets its own timestamp and its own open-append-close, but all
                        // lines of one call go to the same file even if midnight passes.
                        File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, line, Environment.NewLine));
                    }
                }
            }
            catch
            {
                //日志本身写入失败时不再抛出
            }
        }
        #endregion
    }
}
