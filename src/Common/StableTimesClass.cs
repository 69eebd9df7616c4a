/*
 * Raises an event carrying stableTimesModel.StableTimesFlag every StableTimes milliseconds on a
 * thread-pool timer until Stop is called. stableTimesModel must be set before Start, which
 * replaces any running timer.
 */
using System;
using System.Threading;
using PCManualScale.Model;

namespace PCManualScale.Common
{
    /// <summary>
    /// 稳定计时类：Start 后每 StableTimes 毫秒上报一次当时的 StableTimesFlag，直到 Stop
    /// </summary>
    public class StableTimesClass
    {
        #region 事件
        /// <summary>计时到，参数为当时的 StableTimesFlag</summary>
        public event Action<object> StableTimesReadCompleted;
        #endregion
        #region 字段
        /// <summary>计时实体类</summary>
        public StableTimesModel stableTimesModel;
        private Timer timer;
        private readonly object timerLock = new object();
        #endregion
        #region 方法
        /// <summary>
        /// 开始计时(周期为 0 时立即上报一次)
        /// </summary>
        public void Start()
        {
            lock (timerLock)
            {
                Stop();
                // Due time and period are both StableTimes: 0 fires once at once and never
                // repeats, because a zero period disables repeats; a negative value other than -1
                // makes the constructor throw.
                timer = new Timer(Tick, null, stableTimesModel.StableTimes, stableTimesModel.StableTimes);
            }
        }
        /// <summary>
        /// 停止计时
        /// </summary>
        public void Stop()
        {
            lock (timerLock)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }
        private void Tick(object state)
        {
            // The flag is read at each tick, so a change made while running is reported from the
            // next tick on.
            if (StableTimesReadCompleted != null)
                StableTimesReadCompleted(stableTimesModel.StableTimesFlag);
        }
        #endregion
    }
}
