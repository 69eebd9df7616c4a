namespace PCManualScale.Model
{
    /// <summary>
    /// 计量秤实体类
    /// </summary>
    public class PlatformScaleModel
    {
        /// <summary>预置重量(KG)，计量区与零点都以它为基准</summary>
        public decimal PreSumWeight { get; set; }
        /// <summary>计量区下限(KG)</summary>
        public decimal OverproofDown { get; set; }
        /// <summary>计量区上限(KG)</summary>
        public decimal OverproofUp { get; set; }
        /// <summary>零点下限(KG)</summary>
        public decimal ZeroLowerlimit { get; set; }
        /// <summary>零点上限(KG)</summary>
        public decimal ZeroUpperlimit { get; set; }
        /// <summary>零点稳定时间(秒)，也是计量区判断的防抖时间</summary>
        public decimal ZeroStableTimes { get; set; }
        /// <summary>重量稳定自动确认时间(秒)</summary>
        public decimal WeightStableTimes { get; set; }
        /// <summary>手动扣重</summary>
        public bool IsManualTare { get; set; }
    }
}
