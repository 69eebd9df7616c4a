/*
 * Order matters: the first three values index ManualScale's light array.
 */
namespace PCManualScale.Model
{
    /// <summary>
    /// 称量状态指示灯信号
    /// </summary>
    public enum WeighingLightSignalEnum
    {
        RedLight,
        GreenLight,
        YellowLight,
        AllLightOFF,
        BarcodeSuc,
        BarcodeError,
        BarcodeLightOFF
    }
}
