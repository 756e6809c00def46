/*
 * Creates log4net loggers and builds log entries for Middleware. PrepareRemoteLog wraps a
 * KioskEntityLog as JSON in the Parmas of a request, and LogToRemoteByCommandModule posts that
 * request to Middleware without waiting.
 */
using System;
using Kiosk.Remoting;
using KMSEntityLib;
using KMSEntityLib.SystemEnum;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using DataLib.DataModel;

namespace DataLib.Common
{
    public static class LogHelper
    {
        static LogHelper()
        {
            //讀取程式設定檔中的log4net設定
            XmlConfigurator.Configure();
        }

        public static ILog GeneruteLogger(Type type, string name = "")
        {
            // With an empty or null name the logger is named after the type; otherwise it is the
            // logger of that name in the type's assembly repository.
            return string.IsNullOrEmpty(name) ? LogManager.GetLogger(type) : LogManager.GetLogger(type.Assembly, name);
        }

        /// <summary>
        /// 建立送往遠端的Log
        /// </summary>
        public static ModuleRequestDataModel PrepareRemoteLog(Module module, LogCategory category, string content, ModuleRequestCommand command, LogLevel logLevel = LogLevel.System, int jobId = 0)
        {
            var log = new KioskEntityLog { Module = module, LogCategory = category, LogContent = content, LogLevel = logLevel };
            // The entry is serialized with default settings, so its enums become numbers inside
            // Parmas, such as LogLevel Critical as 0 and LogCategory Device as 1, while the outer
            // request later goes out with enum names.
            return new ModuleRequestDataModel { Command = command, JoBId = jobId, Parmas = JsonConvert.SerializeObject(log) };
        }

        /// <summary>
        /// 將Log送往Middleware
        /// </summary>
        public static void LogToRemoteByCommandModule(KioskRemoting conn, Module module, LogCategory category, string content, ModuleRequestCommand type, LogLevel logLevel)
        {
            conn.PostMessage(Module.Middleware.ToString(), PrepareRemoteLog(module, category, content, type, logLevel));
        }
    }
}
