/*
 * Enums shared by all programs. Values travel between them as names through KioskRemoting and the
 * registry, and as numbers inside serialized log entries, so reordering members changes the
 * numbers and renaming one breaks stored or sent names.
 */
using System;

namespace KMSEntityLib.SystemEnum
{
    /// <summary>
    /// Kiosk上的各個程式
    /// </summary>
    public enum Module
    {
        Monitor,
        Middleware,
        KioskUI,
        UI,
        KioskCommand,
        MonitorModule,
        KioskMonitor,
    }

    public enum ModuleStatusEnum
    {
        Started,
        Stoped,
        OK,
        Rebooting,
        Unknow,
        Crash,
    }

    public enum ModuleRequestCommand
    {
        PostLog,
        UICallback,
        IsAlive,
        Reboot,
        WorkItemStateChange,
        ModuleStatus,
        RemoteLogAdd,
        DeviceStatus,
    }

    public enum LogCategory
    {
        Module,
        Device,
        Kiosk,
    }

    public enum LogLevel
    {
        Critical,
        System,
    }

    public enum WorkType
    {
        ExeCommand,
        ExeResponseCommand,
        ExeTask,
        ResponseStatus,
    }

    public enum WorkItemStatus
    {
        Accepted,
        Exception,
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// 顯示用的名稱
        /// </summary>
        public static string GetDisplayName(this Enum value)
        {
            // The member name; an undefined value gives its number as text.
            return value.ToString();
        }
    }
}
