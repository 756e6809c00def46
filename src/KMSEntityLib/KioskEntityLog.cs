/*
 * Log entry that LogHelper serializes into the Parmas of a request posted to Middleware; its enums
 * travel as numbers.
 */
using KMSEntityLib.SystemEnum;

namespace KMSEntityLib
{
    /// <summary>
    /// 送往Middleware的Log
    /// </summary>
    public class KioskEntityLog
    {
        public Module Module { get; set; }
        public LogCategory LogCategory { get; set; }
        public string LogContent { get; set; }
        public LogLevel LogLevel { get; set; }
    }
}
