/*
 * Contract for a device: callers pass it text parameters and get the reply directly, through a
 * callback, or not at all, read its status as JSON through DeviceInfo, and receive its warnings
 * through Alert.
 */
using System;

namespace MonitorModuleLib
{
    /// <summary>
    /// 硬體裝置元件，由DeviceManager依DeviceSetting以反射載入
    /// </summary>
    public interface IDeviceComponent
    {
        /// <summary>
        /// 裝置有警示時呼叫
        /// </summary>
        Action<string> Alert { get; set; }

        /// <summary>
        /// 裝置狀態(JSON，含statusCode)
        /// </summary>
        string DeviceInfo { get; }

        void CreateInstance();

        string SendAction(string parameter);

        void PostAction(string parameter);

        void PostActionWithCallback(string parameter, Action<string> callback);
    }
}
