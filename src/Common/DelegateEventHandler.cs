namespace PCManualScale.Common.DelegateEventHandler
{
    /// <summary>状态响应</summary>
    public delegate void StateArgs(bool state);
    /// <summary>重量响应(KG)</summary>
    public delegate void WeightArgs(decimal weight);
    /// <summary>串口收到一帧数据</summary>
    public delegate void DataReceivedArgs(object sender, string data);
}
