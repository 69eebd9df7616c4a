/*
 * Log categories whose Description is the log file name prefix returned by TypeHelper.
 */
using System.ComponentModel;

namespace PCManualScale.Model
{
    /// <summary>
    /// 日志类别，Description 为日志名
    /// </summary>
    public enum LogTypeEnum
    {
        [Description("IOManualScale")]
        IOManualScaleLog,
        [Description("PlatformScale")]
        PlatformScaleLog
    }
}
