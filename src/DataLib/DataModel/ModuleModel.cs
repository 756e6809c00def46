/*
 * Exposes one module's registry values as properties. Nothing is cached, so each read of Status,
 * StartReboot or ProcessName opens the registry again and sees values written by other programs.
 */
using System;
using System.Globalization;
using System.IO;
using DataLib.Common;
using KMSEntityLib.SystemEnum;

namespace DataLib.DataModel
{
    /// <summary>
    /// 一個Module；Status與StartReboot每次都由Registry讀取
    /// </summary>
    public class ModuleModel
    {
        public ModuleModel(Module module)
        {
            Module = module;
        }

        public Module Module { get; private set; }

        public ModuleStatusEnum Status
        {
            get
            {
                var s = RegistryHelper.GetValue(Module, "Status");
                // A missing value reads as Unknow; a stored string that names no ModuleStatusEnum
                // member makes Enum.Parse throw.
                return s == null ? ModuleStatusEnum.Unknow : (ModuleStatusEnum)Enum.Parse(typeof(ModuleStatusEnum), s);
            }
        }

        public DateTime? StartReboot
        {
            get
            {
                var s = RegistryHelper.GetValue(Module, "StartReboot");
                return string.IsNullOrEmpty(s) ? (DateTime?)null : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            set
            {
                // Written in the round-trip "o" format and parsed back with RoundtripKind, so the
                // DateTimeKind survives; null is stored as an empty string, which reads back as
                // null.
                RegistryHelper.SetValue(Module, "StartReboot", value?.ToString("o") ?? "");
            }
        }

        /// <summary>
        /// 記錄的exe名稱(無副檔名)，未記錄時為Module名稱
        /// </summary>
        public string ProcessName
        {
            get
            {
                var path = RegistryHelper.GetModulPath(Module);
                // A recorded path ending in UI.exe gives UI.
                return string.IsNullOrEmpty(path) ? Module.ToString() : Path.GetFileNameWithoutExtension(path);
            }
        }

        public override string ToString()
        {
            return Module.ToString();
        }
    }
}
