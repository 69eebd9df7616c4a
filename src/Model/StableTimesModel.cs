namespace PCManualScale.Model
{
    /// <summary>
    /// 稳定计时实体类
    /// </summary>
    public class StableTimesModel
    {
        /// <summary>计时到时要上报的标志</summary>
        public bool StableTimesFlag { get; set; }
        /// <summary>计时周期(毫秒)</summary>
        public int StableTimes { get; set; }
    }
}
