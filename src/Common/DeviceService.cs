/*
 * Plain data classes that XmlSerializer fills from DeviceService.xml: one PLC endpoint holding
 * named groups of points, each point a start address and a point count.
 */
using System.Collections.Generic;

namespace PCManualScale.Common.DeviceService
{
    /// <summary>
    /// PLC 设备服务配置(DeviceService.xml)
    /// </summary>
    public class DeviceService
    {
        /// <summary>PLC 地址</summary>
        public string IP { get; set; }
        /// <summary>PLC 端口</summary>
        public int Port { get; set; }
        /// <summary>站号</summary>
        public string StationNo { get; set; }
        /// <summary>点位分组</summary>
        public List<Group> listGroups { get; set; } = new List<Group>();
    }
    /// <summary>
    /// 点位分组
    /// </summary>
    public class Group
    {
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty list, so a group whose XML has no devices keeps an empty list rather
        /// than null.
        /// </summary>
        public List<Device> listDevices { get; set; } = new List<Device>();
    }
    /// <summary>
    /// 点位
    /// </summary>
    public class Device
    {
        public string Title { get; set; }
        /// <summary>起始地址(十进制)</summary>
        public string IO_Address { get; set; }
        /// <summary>点数</summary>
        public int Length { get; set; }
    }
}
