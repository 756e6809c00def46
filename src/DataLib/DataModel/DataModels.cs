/*
 * Plain data objects that modules exchange as JSON through KioskRemoting. Their property names, as
 * written, are the JSON field names, so renaming one changes what other programs and the tests
 * match.
 */
using System.Collections.Generic;
using KMSEntityLib.SystemEnum;

namespace DataLib.DataModel
{
    /// <summary>
    /// Module之間的請求
    /// </summary>
    public class ModuleRequestDataModel
    {
        public ModuleRequestCommand Command { get; set; }
        /// <summary>
        /// Text payload of the command: plain text such as a module name, or a JSON string such as
        /// a serialized KioskEntityLog or WorkManagerDataModel.
        /// </summary>
        public string Parmas { get; set; }
        public bool IsCallback { get; set; }
        public string ReviceMethordName { get; set; }
        public int JoBId { get; set; }
        public KioskStatus kioskStatus { get; set; }
        public List<DeviceStatusClass> deviceStatusClassAry { get; set; }
    }

    /// <summary>
    /// 對Device的工作
    /// </summary>
    public class WorkManagerDataModel
    {
        public string DeviceName { get; set; }
        public string Paremater { get; set; }
        public string Callback { get; set; }
        public string CallbackId { get; set; }
        public Module ReponseModule { get; set; }
        public WorkType Worktype { get; set; }
    }

    public class KioskStatus
    {
        /// <summary>
        /// All resource figures are kept as text.
        /// </summary>
        public string cpu { get; set; }
        public string memory { get; set; }
        public string totalDiskSize { get; set; }
        public string freeDiskSize { get; set; }
        public string macAddress { get; set; }
        public string ipAddress { get; set; }
    }

    public class DeviceStatusClass
    {
        public string deviceName { get; set; }
        public string statusCode { get; set; }
        public string statusMessage { get; set; }
        public string paramJsonString { get; set; }
    }

    /// <summary>
    /// Device的DeviceInfo回傳格式
    /// </summary>
    public class DeviceReponseData
    {
        /// <summary>
        /// Matches the fields of a device's DeviceInfo JSON.
        /// </summary>
        public string statusCode { get; set; }
        public string Error { get; set; }
        public string paramJsonString { get; set; }
    }
}
