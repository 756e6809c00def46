/*
 * Stores each module's program path, status and other named values as strings under a per-module
 * key in the current user's registry. GetValue and SetValue serialize access with an in-process
 * lock and a one-byte lock on a shared temp file, so that separate programs do not overwrite each
 * other's writes. JobRegistry reads and writes job keys below a module's key directly.
 */
using System;
using System.IO;
using System.Threading;
using KMSEntityLib.SystemEnum;
using Microsoft.Win32;

namespace DataLib.Common
{
    /// <summary>
    /// 各Module的路徑與狀態記錄在 HKCU\Software\Kiosk\{Module}；每次讀寫都重新開啟機碼，其他程式的寫入才看得到
    /// </summary>
    public static class RegistryHelper
    {
        private const string Root = @"Software\Kiosk\";

        /// <summary>
        /// 記錄執行中程式的exe
        /// </summary>
        public static void SetModulPath(Module module)
        {
            SetValue(module, "Path", System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        public static string GetModulPath(Module module)
        {
            return GetValue(module, "Path");
        }

        public static void SetModulStatus(Module module, ModuleStatusEnum status)
        {
            SetValue(module, "Status", status.ToString());
        }

        /// <summary>
        /// Serializes threads of one process; the file lock only orders access between processes.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Mono將每個機碼存成一個整檔改寫的檔案，幾個程式同時寫入會互相蓋掉；讀寫前先鎖住同一個檔案，最多等5秒
        /// </summary>
        private static FileStream FileLock()
        {
            // FileShare.ReadWrite lets every process open the file at once; the one-byte Lock
            // decides who proceeds.
            var fs = new FileStream(Path.Combine(Path.GetTempPath(), "Kiosk.registry.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // 500 tries, 10 ms apart; disposing the returned stream releases the lock.
            for (int i = 0; i < 500; i++)
            {
                try { fs.Lock(0, 1); break; }
                catch (IOException) { Thread.Sleep(10); }
            }
            return fs;
        }

        internal static string GetValue(Module module, string name)
        {
            // Returns null when the key is missing or the value is not a string.
            lock (Gate)
            using (FileLock())
            using (var key = Registry.CurrentUser.OpenSubKey(Root + module))
                return key?.GetValue(name) as string;
        }

        internal static void SetValue(Module module, string name, string value)
        {
            // CreateSubKey opens the key or creates it, so the first write for a module also
            // creates its key.
            lock (Gate)
            using (FileLock())
            using (var key = Registry.CurrentUser.CreateSubKey(Root + module))
                key.SetValue(name, value);
        }

        /// <summary>
        /// 工作記錄 HKCU\Software\Kiosk\{Module}\Job\{jobId}
        /// </summary>
        public class JobRegistry
        {
            private readonly string keyPath;

            private JobRegistry(string keyPath)
            {
                this.keyPath = keyPath;
            }

            /// <summary>
            /// 沒有此工作的記錄時傳回null
            /// </summary>
            public static JobRegistry GetJobRegistry(int jobId, Module module = Module.Monitor)
            {
                // Module.Monitor with job 7 gives Software\Kiosk\Monitor\Job\7.
                var path = Root + module + @"\Job\" + jobId;
                using (var key = Registry.CurrentUser.OpenSubKey(path))
                    return key == null ? null : new JobRegistry(path);
            }

            public bool ChagneStatus(WorkItemStatus status, ref string info)
            {
                try
                {
                    // CreateSubKey recreates the key if it was removed after GetJobRegistry; any
                    // exception is reported through info and a false result instead of being
                    // thrown.
                    using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                        key.SetValue("Status", status.ToString());
                    return true;
                }
                catch (Exception e)
                {
                    info = e.Message;
                    return false;
                }
            }
        }
    }
}
